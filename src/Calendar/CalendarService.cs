using System;
using System.Collections.Generic;
using System.Linq;

namespace Syrilio.Calendar
{
    /// <summary>
    /// Filtro del Gantt: utenti, periodo e testi di ricerca già in forma LIKE.
    /// </summary>
    public sealed record CalendarGanttFilter(int[] UserIds, DateTime? From, DateTime? To, string? Testo = null, string? Tipo = null)
    {
        /// <summary>
        /// Blank text yields null, meaning no search; otherwise the trimmed text is wrapped as
        /// %text%.
        /// </summary>
        public static string? Like(string? s) => string.IsNullOrWhiteSpace(s) ? null : "%" + s.Trim() + "%";

        /// <summary>
        /// I range invertiti vengono scambiati silenziosamente; senza utenti si usa l'utente corrente.
        /// </summary>
        public static CalendarGanttFilter Resolve(IEnumerable<int> userIds, int me, DateOnly? from, DateOnly? to, string? testo = null, string? tipo = null)
        {
            // Duplicates are dropped, and an empty or null list falls back to the current user.
            var ids = (userIds ?? Enumerable.Empty<int>()).Distinct().ToArray();
            if (ids.Length == 0) ids = new[] { me };
            // Reversed bounds are swapped, so 10 May to 3 May becomes 3 May to 10 May; a single
            // bound is kept as is.
            if (from is { } f && to is { } t && t < f) (from, to) = (to, from);
            // The end bound is 23:59:59 so the whole last day is included; fractions of a second
            // after it are not.
            return new CalendarGanttFilter(ids, from?.ToDateTime(TimeOnly.MinValue), to?.ToDateTime(new TimeOnly(23, 59, 59)), Like(testo), Like(tipo));
        }
    }

    public sealed record CalendarGanttFase(int IdFase, string Fase, int IdProgetto, string Progetto, string? DataInizioPrev, string? DataFinePrev, int PercAvanzamento, string Responsabile, int? IdResponsabileProgetto, string? ResponsabileProgetto, string? ProgettoInizioPrev, string? ProgettoFinePrev, string Tipo, string TipoProgetto);
}
