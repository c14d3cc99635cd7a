/*
 * Copies the overdue-grid columns from a query row onto an evaluation entry, returning a new copy
 * through a record with-expression rather than changing the original. Text columns pass through
 * Label, so a missing or empty value comes back as null instead of an empty string.
 */
using System.Collections.Generic;
using Syrilio.Common;

namespace Syrilio.Calendar;

/// <summary>
/// Copia nell'impegno le colonne della griglia degli scaduti lette dalla riga.
/// </summary>
internal static class ScadutiColumns
{
    /// <summary>
    /// Map calls this last, so these columns are laid over the fields already set by the
    /// constructor and the initializer.
    /// </summary>
    public static Impegno WithScadutiColumns(this Impegno i, IDictionary<string, object?> r) => i with
    {
        Reference = Label(r, "RIF"),
        ReferenceNumber = Label(r, "RIF_NRO"),
        ItemType = Label(r, "TIPO_ITEM"),
        ItemState = Label(r, "STATO_ITEM"),
        ItemDescription = Label(r, "DESCR_ITEM"),
        Executor = Label(r, "DESCR_ESECUTORE"),
        Responsible = Label(r, "DESCR_RESPONSABILE"),
        ProposedBy = Label(r, "PROPOSEDBY"),
        RowType = Label(r, "DESCR_TIPO_PROMEMORIA"),
        RowState = Label(r, "DESCR_STATO_PROMEMORIA"),
        ClosedAt = r.Dt("GRID_CHIUSURA"),
        PlainDescription = Label(r, "GRID_DESCR"),
    };

    // Valore assente o vuoto: null.
    private static string? Label(IDictionary<string, object?> r, string key)
    {
        var v = r.Str(key);
        return string.IsNullOrEmpty(v) ? null : v;   // N'' in SQL → null sul JSON
    }
}
