using Syrilio.Common;
using System.Collections.Generic;

namespace Syrilio.Evento;

/// <summary>DocCollegato.cs — one document attached to a disposizione. Carries both
/// ids: the row's own collegamento id (<c>Id</c>) and the library document's id
/// (<c>IdDocumento</c>).</summary>
public sealed record DocCollegato(
    int Id,
    int IdDocumento,
    string? Cod,
    string? Descr,
    string? Note,
    string? TipoDocumento,
    int? NroRevisione,
    string? StatoDoc,
    string? DataApprovazione,
    string? Estensione,
    string? Ubicazione)
{
    /// <summary>
    /// Id comes from ID_EVA_TEMPL_DOCUMENTI, the collegamento row, not the document; saving or
    /// deleting must use the right one of the two ids.
    /// </summary>
    public static DocCollegato FromRow(IDictionary<string, object?> r) => new(
        Cols.IntOr(r, "ID_EVA_TEMPL_DOCUMENTI"),
        Cols.IntOr(r, "ID_DOCUMENTO"),
        Cols.Str(r, "COD_DOCUMENTO"),
        Cols.Str(r, "DESCR_DOCUMENTO"),
        Cols.Str(r, "NOTE"),
        Cols.Str(r, "DESCR_TIPO_DOCUMENTO"),
        Cols.Integer(r, "NRO_REVISIONE"),
        Cols.Str(r, "STATO_DOC"),
        Cols.Str(r, "DATA_APPROVAZIONE"),
        Cols.Str(r, "ESTENSIONE_FILE"),
        Cols.Str(r, "DESCR_UBICAZIONE"));
}
