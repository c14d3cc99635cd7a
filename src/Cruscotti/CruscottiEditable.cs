namespace Syrilio.Cruscotti;

/// <summary>
/// Campi della gestione visuale (“web-cruscotti-edit.php”): quelli che l’update scrive.
/// È il confronto ottimistico del PUT: la loro stabilità decide se il cruscotto è cambiato.
/// </summary>
public static class CruscottiEditable
{
    /// <summary>
    /// These are the fields the update writes; a column added to the update but not here escapes
    /// the change check.
    /// </summary>
    public static readonly string[] Columns =
    [
        "TITOLO_QUERY", "DESCR_QUERY", "DESCR_GRUPPO", "CODICE_QUERY",
        "TIPO_TYPE", "IS_COMP_DASH_BOARD", "HIDDEN", "ID_QAPP_COMMAND",
    ];

    /// <summary>
    /// Snapshot (colonna → valore) della riga per il confronto ottimistico del PUT,
    /// limitato a <see cref="Columns"/>: valori grezzi, non normalizzati; le colonne
    /// assenti valgono null.
    /// </summary>
    public static Dictionary<string, object?> SnapshotOf(IDictionary<string, object?> row)
    {
        // Ordinal comparison, so keys must match the column names exactly, including case.
        var snapshot = new Dictionary<string, object?>(Columns.Length, StringComparer.Ordinal);
        foreach (var column in Columns)
            snapshot[column] = row.TryGetValue(column, out var value) ? value : null;
        return snapshot;
    }
}
