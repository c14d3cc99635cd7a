using System.Globalization;

namespace Syrilio.Common;

/// <summary>What makes a record linked. The one table EVA_REFERENCES keys
/// every module by its application kord; the custom-data field types that may
/// point at the record differ per module.</summary>
public sealed record RecordLinkSpec(int Kord, IReadOnlyList<int> CdataTypes, bool WithContatti = false)
{
}

/// <summary>
/// HasHiddenLinks implies HasLinks, since each hidden test is the visible test with one more AND
/// condition.
/// </summary>
public readonly record struct RecordLinkState(bool HasLinks, bool HasHiddenLinks);

/// <summary>One set-based statement derives the whole state.</summary>
public static class RecordLinks
{
    /// <summary>
    /// Kord values match the ModuleVisibility constants. An empty CdataTypes, as for Funzione,
    /// leaves EVA_REFERENCES as the only source of links.
    /// </summary>
    public static readonly RecordLinkSpec Articolo = new(4, [8]);
    public static readonly RecordLinkSpec Clifor = new(5, [9, 10], WithContatti: true);
    public static readonly RecordLinkSpec Funzione = new(6, []);
    public static readonly RecordLinkSpec Personale = new(7, [13]);

    public static string Sql(RecordLinkSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        string refs = References(spec, hidden: false);
        string hiddenRefs = References(spec, hidden: true);
        string? cdata = Cdata(spec, hidden: false);
        string? hiddenCdata = Cdata(spec, hidden: true);
        // No FROM clause, so the statement always returns exactly one row. The caller must bind
        // @id.
        return $"SELECT CAST(CASE WHEN {refs}{(cdata == null ? "" : $" OR {cdata}")} THEN 1 ELSE 0 END AS bit) AS HasLinks,\n"
             + $" CAST(CASE WHEN {hiddenRefs}{(hiddenCdata == null ? "" : $" OR {hiddenCdata}")} THEN 1 ELSE 0 END AS bit) AS HasHiddenLinks";
    }

    /// <summary>
    /// Rows whose trimmed IS_MODELLO is anything but 'N' are not links. A NULL IS_MODELLO counts as
    /// 'N'.
    /// </summary>
    private static string References(RecordLinkSpec spec, bool hidden)
        => $"EXISTS (SELECT 1 FROM EVA_REFERENCES ER JOIN EVA_REFERENCE_TYPES ERT ON ERT.ID_EVA_REFERENCE_TYPES=ER.ID_EVA_REFERENCE_TYPES WHERE ER.ID_FOR_ALL=@id AND RTRIM(ISNULL(ER.IS_MODELLO,'N'))='N' AND ERT.KORD_APP={Int(spec.Kord)}{(hidden ? " AND " + Evento.Domain.DeleteBlockMessage.HiddenReferenceOwner("ER", "ERT") : "")})";

    private static string? Cdata(RecordLinkSpec spec, bool hidden)
    {
        if (spec.CdataTypes.Count == 0) return null;
        // With WithContatti, a contact-type (10) field holding the id of any contact of this conto
        // also links the conto; the other fields must hold the conto's own id.
        string holds = spec.WithContatti
            ? "((CF.CDATA_TYPE<>10 AND CMV.VALUE=@id) OR (CF.CDATA_TYPE=10 AND CMV.VALUE IN (SELECT ID_CONTATTO FROM GCF_CONTATTI WHERE ID_CONTO=@id)))"
            : "CMV.VALUE=@id";
        // A stored value whose field or section is no longer active does not count.
        return $"EXISTS (SELECT 1 FROM CDATA_MODULE_VALUES CMV JOIN CDATA_FIELDS CF ON CF.ID_CDATA_FLD=CMV.ID_CDATA_FLD JOIN CDATA_SECTIONS CS ON CS.ID_CDATA_SEC=CF.ID_CDATA_SEC WHERE CS.ATTIVO='Y' AND CF.ATTIVO='Y' AND {holds} AND CF.CDATA_TYPE IN ({string.Join(",", spec.CdataTypes.Select(Int))}){(hidden ? " AND " + Evento.Domain.DeleteBlockMessage.HiddenCdataOwner("CMV", "CS") : "")})";
    }

    /// <summary>
    /// Only integers reach the SQL text, and the invariant culture keeps their form fixed,
    /// including the minus sign.
    /// </summary>
    private static string Int(int value) => value.ToString(CultureInfo.InvariantCulture);
}
