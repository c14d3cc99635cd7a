/*
 * Turns a row keyed by column name into a CDATA field record, reading each column through the Cols
 * helpers.
 */
using Syrilio.Common;

namespace Syrilio.Evento;

/// <summary>Campo CDATA con la sezione di appartenenza.</summary>
public sealed record CdataFieldItem(int Id, string Name, string Section, int IdCdataSec, int Type)
{
    /// <summary>
    /// Integer columns pass 0 as the IntOr fallback, and the SECTION_ID column fills IdCdataSec.
    /// </summary>
    public static CdataFieldItem FromRow(System.Collections.Generic.IDictionary<string, object?> r) => new(
        Cols.IntOr(r, "ID", 0), Cols.Str(r, "NAME"), Cols.Str(r, "SECTION"),
        Cols.IntOr(r, "SECTION_ID", 0), Cols.IntOr(r, "TYPE", 0));
}
