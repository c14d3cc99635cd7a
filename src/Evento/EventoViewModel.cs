using System.Collections.Generic;
using Syrilio.Common;

namespace Syrilio.Evento;

// ─────────────────────────────────────────────────────────────────────────────
// CHECKLIST view model
// ─────────────────────────────────────────────────────────────────────────────
//
// The checklist rows and the result-type options are combined into one
// strongly-typed view model which JSON-serialises cleanly.

/// <summary>One templated question on an Evento's checklist.</summary>
/// <remarks>
/// Shape mirrors one row of the <c>items</c> recordset: the question's
/// identity, position, display text, result-type, and whether it is mandatory.
/// The child columns (ID_EVENTO_CHILD, CHILD_NRO, RIFERIMENTI) are carried
/// through as well.
/// </remarks>
public sealed record ChecklistDomanda(
    int Id,
    int NroRiga,
    string Descr,
    int IdResultType,
    string Note,
    bool Mandatory,
    int IdEventoChild,
    string ChildNro,
    string Riferimenti,
    string? Version = null)
{
    /// <summary>
    /// Maps one checklist row by fixed column names. Version is never set here, so it always stays
    /// null on rows built this way. A row without the child columns is still mapped through the
    /// same Cols helpers as every other field, so those three columns need no special handling.
    /// </summary>
    public static ChecklistDomanda FromRow(IDictionary<string, object?> r) =>
        new(
            Id: Cols.IntOr(r, "ID_DOMANDA"),
            NroRiga: Cols.IntOr(r, "NRO_RIGA"),
            Descr: Cols.Str(r, "DESCR_DOMANDA"),
            IdResultType: Cols.IntOr(r, "ID_EVA_RESULTS_TYPE"),
            Note: Cols.Str(r, "NOTE"),
            Mandatory: Cols.IsY(r, "MANDATORY"),
            IdEventoChild: Cols.IntOr(r, "ID_EVENTO_CHILD"),
            ChildNro: Cols.Str(r, "CHILD_NRO"),
            Riferimenti: Cols.Str(r, "RIFERIMENTI"));
}

/// <summary>One entry on the result selector of a checklist question.</summary>
/// <remarks>
/// This view model carries typed bool fields so the client binds straight
/// off the JSON without re-parsing. The underlying SQL keeps the "Y"/"N"
/// storage convention; the conversion happens at the API boundary.
/// </remarks>
public sealed record ResultTypeOption(
    int Id,
    string Descr,
    bool CreaEvento,
    bool Osservazioni,
    bool ModelloNonDisponibile = false)
{
    /// <summary>
    /// Each flag is true only when Cols.IsY accepts its stored column value, so any other stored
    /// value, including a missing column, leaves the flag false. ModelloNonDisponibile is read from
    /// its column here even though the constructor defaults it to false, so rows built through
    /// FromRow carry the stored value.
    /// </summary>
    public static ResultTypeOption FromRow(IDictionary<string, object?> r) =>
        new(
            Id: Cols.IntOr(r, "ID"),
            Descr: Cols.Str(r, "DESCR"),
            CreaEvento: Cols.IsY(r, "CREA_EVENTO"),
            Osservazioni: Cols.IsY(r, "OSSERVAZIONI"),
            ModelloNonDisponibile: Cols.IsY(r, "MODELLO_NON_DISPONIBILE"));
}

/// <summary>Combined checklist payload — the questions together with the
/// result-type options.</summary>
public sealed record ChecklistView(
    List<ChecklistDomanda> Domande,
    List<ResultTypeOption> Options);

/// <summary>
/// One row of the "missing child" guard list.
/// </summary>
/// <remarks>
/// Each row carries the identifying fields of the question, the model and
/// the result description.
/// </remarks>
public sealed record PendingChildEvento(
    int DomandaId,
    int ModelloId,
    string DomandaDescr,
    string EsitoDescr);
