/*
 * Immutable records for signing hints and lookup rows; each FromRow factory builds a record from a
 * row dictionary keyed by upper-case column names, read through Cols helpers.
 */
using System;
using System.Collections.Generic;
using Syrilio.Common;

namespace Syrilio.Evento;

/// <summary>
/// Defaults for a single signing step; FirmaNextInfo carries one in its Single field.
/// </summary>
public sealed record FirmaSingleDefault(
    DateTime? DataPrevista,
    double?   OraInizio,
    double?   OrarioFine,
    int?      IdResp,
    bool      IsFunction,
    bool      DateEditable,
    bool      ExecutorEditable);

/// <summary>Risposta di /Firma/next-info: UI hints per il firmatario.</summary>
public sealed record FirmaNextInfo(
    string        Mode,            // "multi" | "single" | "fixed"
    string        NextDescr,
    string        CloseMessage,
    FirmaSingleDefault Single,     // sempre valorizzato; per multi è "single" = current
    DateTime?     EventoData     = null,
    int           PublicStatusSelectionType = 0,   // 0=FIXED, 1=FROM_USERS, 2=FROM_WORKFLOW
    int?          PublicStatusId = null,
    string?       PublicStatusDescr = null);

public sealed record LookupItem(int Id, string Descr, bool Disabled = false)
{
    /// <summary>
    /// Disabled is true only when DISABLED reads as exactly 1, so a value of 2 gives false.
    /// </summary>
    public static LookupItem FromRow(IDictionary<string, object?> r) => new(
        Cols.IntOr(r, "ID", 0),
        Cols.Str(r, "DESCR"),
        Cols.IntOr(r, "DISABLED", 0) == 1);
}

public sealed record ModelloTipologiaItem(int Id, string Descr, decimal CostoFisso,
    int? IdResponsabile, string? DescrResponsabile)
{
    /// <summary>
    /// The double read from COSTO_FISSO is cast to decimal; when it is null, CostoFisso becomes 0m.
    /// </summary>
    public static ModelloTipologiaItem FromRow(IDictionary<string, object?> r) => new(
        Cols.IntOr(r, "ID", 0),
        Cols.Str(r, "DESCR"),
        (decimal?)Cols.Dbl(r, "COSTO_FISSO") ?? 0m,
        Cols.Integer(r, "ID_RESPONSABILE"),
        Cols.Str(r, "DESCR_RESPONSABILE"));
}
