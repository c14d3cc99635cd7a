namespace Syrilio.Opzioni;

/// <summary>
/// Custom-data definition tables: deleting a section or a field (CDATA_SECTIONS, CDATA_FIELDS,
/// EVA_REFERENCE_CDATA) also removes the values stored for it, so their delete is weighed by
/// OpzioniController's delete-impact first.
/// </summary>
public static class CustomDataDeleteCascade
{
    private static readonly HashSet<string> Tables = new(StringComparer.OrdinalIgnoreCase)
    {
        "CDATA_SECTIONS", "CDATA_FIELDS", "EVA_REFERENCE_CDATA",
    };

    public static bool HasImpact(string table) => Tables.Contains(table);
}

/// <summary>What deleting custom-data definitions takes with it: the fields and the stored values.</summary>
public sealed record CustomDataDeleteImpact(int Fields, int Values);
