/*
 * Maps one query row, keyed by upper-case column names, onto the dashboard edit record through the
 * row helper extensions.
 */
using System.Collections.Generic;
using Syrilio.Common;

namespace Syrilio.Cruscotti;

public sealed record CruscottoEditDto(int Id, string? Titolo, string? Descr,
                                     string? Gruppo, int Tipo,
                                     bool IsCompDashboard, bool Hidden,
                                     int? IdQappCommand, string? CodiceQuery,
                                     string? SnapshotHash, string? ChartDiagram)
{
    /// <summary>
    /// SnapshotHash is always null here; CHART_VIEW reaches CruscottoChartDiagram.Read only when
    /// present and a byte array, otherwise Read gets null.
    /// </summary>
    public static CruscottoEditDto FromRow(IDictionary<string, object> r) => new(
        r.IntOr("ID_QUERY", 0),
        r.Str("TITOLO_QUERY"),
        r.Str("DESCR_QUERY"),
        r.Str("DESCR_GRUPPO"),
        r.IntOr("TIPO_TYPE", 0),
        r.IsY("IS_COMP_DASH_BOARD"),
        r.IsY("HIDDEN"),
        r.Integer("ID_QAPP_COMMAND"),
        r.Str("CODICE_QUERY"),
        null,
        CruscottoChartDiagram.Read(r.TryGetValue("CHART_VIEW", out var cv) ? cv as byte[] : null));
}
