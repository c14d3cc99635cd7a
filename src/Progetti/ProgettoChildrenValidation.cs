using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace Syrilio.Progetti
{
    // One constraint breach, addressed to the row and field it concerns.
    // Section = which of the four lists the breach is in; Id = that row's
    // primary key in the list (0 = an unsaved row).
    public sealed record ProgettoChildIssue(
        string Section, int Id, string Field, string Message);

    /// <summary>
    /// Depends only on IProgettoChildrenFacts for database facts, so every rule here runs the same
    /// against any implementation.
    /// </summary>
    public static class ProgettoChildrenValidator
    {
        /// <summary>
        /// These strings are the Section values carried by each ProgettoChildIssue.
        /// </summary>
        public const string Requisiti = "requisiti";
        public const string Attivita = "attivita";
        public const string Costi = "costi";
        public const string Ricavi = "ricavi";

        // Label for a row with no saved id yet, carrying its 1-based position
        // when one is known.
        public static string NewRowLabel(int pos) => pos > 0 ? $"— (riga {pos})" : "—";

        // Runs the per-section rules on every staged row, plus the attività
        // count and per-day ore limits, and collects every issue found.
        public static List<ProgettoChildIssue> Validate(
            ProgettoChildrenStaged staged,
            IProgettoChildrenFacts facts)
        {
            var issues = new List<ProgettoChildIssue>();

            // Requisiti are labelled by Sequenza rather than by Id or Pos.
            foreach (var r in staged.Requisiti ?? new List<StagedRequisitoRow>())
                Add(issues, Requisiti, r.Id,
                    ProgettoRequisitiRules.Collect(r.Form, r.Sequenza.ToString(CultureInfo.InvariantCulture)));

            ValidateAttivita(issues, staged.Attivita ?? new List<StagedChildRow<ProgettoAttivitaForm>>(),
                staged.AttivitaDeleted ?? new List<int>(), facts);

            // the tipo's articolo requirement is read once per tipo
            var costoTipo = new Dictionary<int, bool>();
            foreach (var (r, label) in Labelled(staged.Costi))
            {
                // A null or 0 tipo never triggers a lookup and counts as not requiring an
                // articolo.
                bool needsArticolo = r.Form.IdTipoCosto is int t && t != 0
                    && Cached(costoTipo, t, facts.CostoTipoRequiresArticolo);
                Add(issues, Costi, r.Id, ProgettoCostiRules.Collect(r.Form, needsArticolo, label));
            }

            var ricavoTipo = new Dictionary<int, bool>();
            foreach (var (r, label) in Labelled(staged.Ricavi))
            {
                bool needsArticolo = r.Form.IdTipoRicavo is int t && t != 0
                    && Cached(ricavoTipo, t, facts.RicavoTipoRequiresArticolo);
                Add(issues, Ricavi, r.Id, ProgettoRicaviRules.Collect(r.Form, needsArticolo, label));
            }

            return issues;
        }

        private static void ValidateAttivita(
            List<ProgettoChildIssue> issues,
            List<StagedChildRow<ProgettoAttivitaForm>> rows,
            List<int> deleted,
            IProgettoChildrenFacts facts)
        {
            // the parameters are read only for a non-empty staged set
            if (rows.Count == 0) return;
            // Either limit may be null; a null maxOre switches off the per-day check.
            var (maxAttivita, maxOre) = facts.AttivitaParams();

            // Each dipendente's state is read at most once per run.
            var dipCache = new Dictionary<int, (string Attivo, string Display)>();
            // previously checked staged Attività rows
            var earlier = new List<StagedChildRow<ProgettoAttivitaForm>>();
            foreach (var (r, label) in Labelled(rows))
            {
                var issue = ProgettoAttivitaRules.Collect(r.Form, label);

                var ore = AttivitaWriteService.OreOverMax(r.Form.Ore, maxAttivita, label);
                if (ore != null) issue.Add(("ore", ore));

                // Rows without a dipendente, with dipendente 0 or without a date skip the per-day
                // check.
                if (maxOre is int maxOreDay
                    && r.Form.IdDipendente is int dip && dip != 0
                    && r.Form.Data is DateTime dt)
                {
                    // only active ('1') dipendenti are checked
                    var stato = dipCache.TryGetValue(dip, out var cached)
                        ? cached
                        : dipCache[dip] = facts.Dipendente(dip);
                    // Any other value, including null, skips the check.
                    if (stato.Attivo == "1")
                    {
                        // the projected day total = Σ ORE of the persisted rows of
                        // this dip on this day, excluding the deleted ids, the
                        // earlier staged rows' ids and this row's id, plus the
                        // earlier staged rows of the same dip and day and this row
                        var day = dt.Date;
                        // Persisted rows already counted at their staged values must drop their
                        // stored ore, or they count twice. Example: stored rows 5 (3h) and 6 (2h);
                        // row 5 staged at 4h gives 2 + 4 = 6.
                        var exclude = deleted.Concat(earlier.Where(x => x.Id > 0).Select(x => x.Id))
                            .Concat(r.Id > 0 ? new[] { r.Id } : Array.Empty<int>()).Distinct().ToList();
                        decimal ore2 = facts.SumOreForDipOnDate(dip, day, exclude)
                            + earlier.Where(x => SameDipDay(x.Form, dip, day)).Sum(x => x.Form.Ore)
                            + r.Form.Ore;
                        // Strictly greater, so a total equal to the limit passes.
                        if (ore2 > maxOreDay)
                            issue.Add(("ore", AttivitaWriteService.OrePerDayOverMax(stato.Display, day, ore2, maxOreDay)));
                    }
                }

                Add(issues, Attivita, r.Id, issue);
                // Added only after its own check, so each row is measured against the rows before
                // it. The issue lands on the row that first pushes the total over.
                earlier.Add(r);
            }
        }

        private static bool SameDipDay(ProgettoAttivitaForm f, int dip, DateTime day)
            => f.IdDipendente == dip && f.Data is DateTime d && d.Date == day;

        private static IEnumerable<(StagedChildRow<T> Row, string Label)> Labelled<T>(List<StagedChildRow<T>> rows)
        {
            // Persisted rows are labelled by id, unsaved rows by position; a null list yields
            // nothing.
            foreach (var r in rows ?? new List<StagedChildRow<T>>())
                yield return (r, r.Id > 0 ? r.Id.ToString(CultureInfo.InvariantCulture) : NewRowLabel(r.Pos));
        }

        private static void Add(
            List<ProgettoChildIssue> issues,
            string section,
            int id,
            List<(string field, string message)> errors)
        {
            foreach (var (field, msg) in errors)
                issues.Add(new ProgettoChildIssue(section, id, field, msg));
        }

        /// <summary>
        /// False is cached too, so read runs at most once per key.
        /// </summary>
        private static bool Cached(Dictionary<int, bool> cache, int key, Func<int, bool> read)
            => cache.TryGetValue(key, out var v) ? v : cache[key] = read(key);
    }
}
