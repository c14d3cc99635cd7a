namespace Syrilio.Cdata;

/// <summary>
/// Confronto dati custom prima/in ingresso, nello stesso canone in cui la scheda li legge e li scrive:
/// un valore equivalente dopo la canonicalizzazione non è una modifica.
/// </summary>
public static class CdataChange
{
    /// <summary>
    /// Only incoming fields are checked. A field absent from priorCanon compares as null, so a null
    /// canonical value for it is no change.
    /// </summary>
    public static bool HasChanges(
        IReadOnlyDictionary<int, string?> priorCanon,
        IReadOnlyList<(int FieldId, CdataType Type, string? Value)> incoming)
    {
        foreach (var (fieldId, type, value) in incoming)
        {
            // Only incoming is canonicalized; priorCanon must already be canonical.
            string? canon = CdataValueCanon.FromInput(type, value);
            priorCanon.TryGetValue(fieldId, out var prior);
            if (!string.Equals(prior, canon, StringComparison.Ordinal)) return true;
        }
        return false;
    }
}
