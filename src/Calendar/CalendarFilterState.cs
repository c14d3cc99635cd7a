namespace Syrilio.Calendar
{
    /// <summary>
    /// Filtro sidebar Calendario: nome del filtro da salvare e badge del filtro corrente.
    /// </summary>
    public sealed record CalendarFilterNameForm(string? Nome);
    /// <summary>
    /// Id is null when the current filter matches no saved one; Modificato flags unsaved edits.
    /// </summary>
    public sealed record CalendarFilterBadge(int? Id, string Nome, bool Modificato);

    /// <summary>
    /// Helper puro del filtro sidebar.
    /// Normalizza la parte di `CalendarOptions` che viene serializzata nel confronto del
    /// filtro e calcola <see cref="IsDirty"/>. Il filtro salvato corrente (FiltroId) non
    /// rappresenta stato del filtro, quindi viene ignorato in ogni confronto.
    /// </summary>
    public static class CalendarFilterState
    {
        /// <summary>
        /// Restituisce vero quando i campi filtrabili differiscono dallo snapshot salvato.
        /// Senza snapshot il filtro non è dichiarato "modificato".
        /// </summary>
        public static bool IsDirty(CalendarOptions live, CalendarOptions snapshot)
        {
            // A missing snapshot means nothing saved to differ from, so a live filter alone never
            // shows as modified.
            if (snapshot is null) return false;
            // Both sides go through Normalize, so a change of the selected saved filter alone
            // never makes the filter dirty.
            var l = Normalize(live).ToJson();
            var s = Normalize(snapshot).ToJson();
            // Comparison is on the serialized text, so any field that serializes differently
            // counts as a change.
            return l != s;
        }

        /// <summary>
        /// Forma canonica con FiltroId fuori scope: serve a confrontare in modo stabile solo
        /// i campi filtrabili.
        /// </summary>
        public static CalendarOptions Normalize(CalendarOptions o) => o with { FiltroId = null };
    }
}
