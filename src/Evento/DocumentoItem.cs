/*
 * Maps one database row, keyed by column name, onto an immutable record describing a library
 * document offered for selection.
 */
using Syrilio.Common;
using System.Collections.Generic;

namespace Syrilio.Evento;

/// <summary>
/// DocumentoItem.cs — one library document, as offered for selection.
/// </summary>
public sealed record DocumentoItem(
    int Id,
    string? Cod,
    string? Descr,
    string? TipoDocumento,
    int? NroRevisione,
    string? StatoDoc,
    string? DataApprovazione,
    string? Estensione,
    string? Ubicazione)
{
    /// <summary>
    /// Arguments follow the record's parameter order, and some column names differ from property
    /// names: for example, ESTENSIONE_FILE fills Estensione and DESCR_UBICAZIONE fills Ubicazione.
    /// </summary>
    public static DocumentoItem FromRow(IDictionary<string, object?> r) => new(
        Cols.IntOr(r, "ID_DOCUMENTO"), Cols.Str(r, "COD_DOCUMENTO"), Cols.Str(r, "DESCR_DOCUMENTO"),
        Cols.Str(r, "DESCR_TIPO_DOCUMENTO"), Cols.Integer(r, "NRO_REVISIONE"),
        Cols.Str(r, "STATO_DOC"), Cols.Str(r, "DATA_APPROVAZIONE"),
        Cols.Str(r, "ESTENSIONE_FILE"), Cols.Str(r, "DESCR_UBICAZIONE"));
}
