/*
 * Recomputes the computed fields of a checklist after an edit, without database access. ScopeOf
 * parses every computed field's formula once, finds the formulas the changed fields reach in
 * cascade, and collects the fields those formulas read. Recompute then evaluates the reached
 * formulas in passes over a working copy of the values, so each result feeds later formulas, until
 * a pass changes nothing or 50 passes have run. Operands are normalised per field type by
 * OperandOf, and results are limited and rounded by Stored. The parsed formulas reach Recompute
 * only through the Scope built by ScopeOf.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Syrilio.Cdata;

namespace Syrilio.Interventi;

/// <summary>
/// Ricalcolo LIVE delle formule CDATA di una scheda checklist.
///
/// Eseguito ad ogni modifica di un campo, così il valore dei campi calcolati
/// traccia in tempo reale le modifiche sui campi elementari.
///
/// Contratto:
///  - formula = la parte CDATA del cmbValue, interpretata da CdataFormula.Parse;
///  - [idx] = id di un campo della MEDESIMA scheda. Il valore è il campo elementare
///    NORMALIZZATO, per tipo:
///      number/progress         -> valore numerico
///      date                    -> giorni dalla "serial zero" (DateOnly(1899,12,30))
///      combo con dipendenza    -> il valore dell'opzione selezionata, risolta
///                                 sul campo genitore
///  - un riferimento che non punta ad un campo valorizzato risolve a null.
///
/// Il loop di convergenza è limitato a 50 iterazioni.
///
/// E' PURO (nessun accesso DB): ricava campi e CMB dalla configurazione già caricata.
/// </summary>
public static class ChecklistCdataCalc
{
    /// <summary>
    /// Captures the digits between square brackets, so "[12]+[7]" yields the references 12 and 7.
    /// </summary>
    private static readonly Regex RefRx = new(@"\[(\d+)\]", RegexOptions.Compiled);

    /// <summary>Serial zero delle date: i giorni sono contati a partire da questa data.</summary>
    private static readonly DateOnly SerialZero = new(1899, 12, 30);

    /// <summary>
    /// Un risultato pari o superiore a questo valore assoluto è considerato inutilizzabile.
    /// </summary>
    private const decimal StoredLimit = 1_000_000_000_000_000m;

    /// <summary>
    /// Risultato del calcolo: i campi calcolati che CAMBIANO (chiave = FieldId, valore =
    /// nuovo numerico, null se inutilizzabile). I campi la cui stringa non cambia vengono
    /// omessi.
    /// </summary>
    public static IReadOnlyDictionary<int, decimal?> Recompute(
        IReadOnlyList<CdataFieldDef> fields,
        IReadOnlyDictionary<int, string> values,
        IReadOnlyCollection<int> changed)
        => Recompute(fields, values, ScopeOf(fields, changed));

    /// <summary>
    /// Restringe il ricalcolo ad un sottinsieme delle formule.
    ///  - <c>Affected</c> = le formule RAGGIUNGIBILI dai campi <c>changed</c>, a cascata,
    ///    nell'ordine in cui vengono raggiunte.
    ///  - <c>Reads</c> = le formule <c>Affected</c>, le celle che esse citano e, per ogni
    ///    combo citata con dipendenza, il suo campo genitore.
    /// </summary>
    public static Scope ScopeOf(
        IReadOnlyList<CdataFieldDef> fields, IReadOnlyCollection<int> changed)
    {
        // ToDictionary throws if two computed fields share a FieldId, and the same holds for byId
        // below.
        var formulas = fields.Where(f => f.Def.Computed)
            .ToDictionary(f => f.Def.FieldId, f => CdataFormula.Parse(f.CmbValue));
        // The changed ids only seed the search; a changed field enters the result only when it is
        // a formula reached through another reached formula.
        var reached = Affected(changed, formulas);

        var byId = fields.ToDictionary(f => f.Def.FieldId);
        var reads = new HashSet<int>(reached);
        foreach (var fid in reached)
        {
            // Every reached id is a key of formulas, because Affected only walks that dictionary.
            foreach (var r in References(formulas[fid].Expr))
            {
                reads.Add(r);
                // The parent of a dependent combo is read as well, since OperandOf needs the
                // parent's selected label to pick the child's option.
                if (byId.TryGetValue(r, out var f) && f.Def.Type == CdataType.Combo
                    && ComboSpec.Parse(f.CmbValue).DependsOn is { } parent)
                    reads.Add(parent);
            }
        }

        // Formulas is handed over through init so that Recompute reuses this parse instead of
        // parsing again.
        return new Scope(reached, reads) { Formulas = formulas };
    }

    /// <summary>Ricalcolo delle formule raggiunte dallo scope.</summary>
    public static IReadOnlyDictionary<int, decimal?> Recompute(
        IReadOnlyList<CdataFieldDef> fields,
        IReadOnlyDictionary<int, string> values,
        Scope scope)
    {
        var byId = fields.ToDictionary(f => f.Def.FieldId);
        var formulas = scope.Formulas;
        var affected = scope.Affected;

        // The caller's values stay untouched; results written here are visible to formulas
        // evaluated later in the same pass.
        var current = new Dictionary<int, string?>(values);
        var results = new Dictionary<int, decimal?>();

        // Convergenza: si continua a girare finché almeno un valore cambia,
        // per massimo 50 iterazioni.
        for (var pass = 0; pass < 50; pass++)
        {
            var changed = false;
            foreach (var fid in affected)
            {
                // The third tuple item (DependsOn) is not used when evaluating.
                var (expr, negate, _) = formulas[fid];
                // Distinct in References keeps the keys unique; an id that is not a known field
                // becomes a null operand.
                var operands = References(expr).ToDictionary(r => r, r =>
                    byId.TryGetValue(r, out var f) ? OperandOf(f, byId, current) : null);
                var r = Stored(CdataFormula.Evaluate(expr, negate, operands));
                // The comparison below is on text: a stored 2.5 is written "2.5", so a sheet value
                // "2.50" counts as different.
                var str = r is { } v
                    ? v.ToString("0.############", CultureInfo.InvariantCulture)
                    : null;
                // A null result for a field that has no value is not a change, because both sides
                // are null.
                if (str != current.GetValueOrDefault(fid))
                {
                    current[fid] = str;
                    results[fid] = r;
                    changed = true;
                }
            }

            // With no convergence, the loop stops after 50 passes and results holds each field's
            // last value.
            if (!changed) break;
        }

        // Non rimandare mai indietro un valore uguale a quello in scheda.
        foreach (var fid in results.Keys.ToList())
        {
            // A field may change and then return to its original text, for example "4" to "5" and
            // back to "4"; it is dropped here because it matches the sheet.
            values.TryGetValue(fid, out var original);
            if (current[fid] == original) results.Remove(fid);
        }

        return results;
    }

    /// <summary>
    /// Fronte del cambiamento: la formula di una cella è raggiungibile se uno dei suoi
    /// riferimenti è una cella appena modificata o un risultato già raggiunto
    /// (propagazione a valle fino a che non si raggiunge più nulla).
    /// </summary>
    private static IReadOnlyList<int> Affected(
        IReadOnlyCollection<int> changed,
        IReadOnlyDictionary<int, (string Expr, bool Negate, int? DependsOn)> formulas)
    {
        // Example: changed {3}, formula 5 = [3] and formula 4 = [5]. The first scan by id skips 4
        // and reaches 5; the second scan reaches 4, so the order is [5, 4].
        var reached = new HashSet<int>(changed);
        var order = new List<int>();
        var grew = true;
        while (grew)
        {
            grew = false;
            foreach (var (fid, f) in formulas.OrderBy(kv => kv.Key))
            {
                if (!reached.Contains(fid) && References(f.Expr).Any(reached.Contains))
                {
                    order.Add(fid);
                    reached.Add(fid);
                    grew = true;
                }
            }
        }
        return order;
    }

    private static IEnumerable<int> References(string expr)
        => RefRx.Matches(expr).Select(m => int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).Distinct();

    /// <summary>
    /// Operando di un riferimento: il campo elementare normalizzato per tipo, sul valore
    /// CORRENTE della scheda. Combo con dipendenza: il valore dell'opzione selezionata,
    /// risolta sul campo genitore.
    /// </summary>
    private static double? OperandOf(
        CdataFieldDef f,
        IReadOnlyDictionary<int, CdataFieldDef> byId,
        IReadOnlyDictionary<int, string> values)
    {
        // A field with no value, or an empty one, gives a null operand.
        if (!values.TryGetValue(f.Def.FieldId, out var raw) || raw is null or "") return null;
        switch (f.Def.Type)
        {
            case CdataType.Integer:
            case CdataType.Float:
                // A comma is read as the decimal point, so "3,5" becomes 3.5.
                return double.TryParse(raw.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var n)
                    ? n : null;
            case CdataType.Date:
            {
                // Only the first ten characters are parsed, so any suffix after the date is
                // ignored; serial zero gives 0 and the following day gives 1.
                var key = raw.Length >= 10 ? raw[..10] : raw;
                return DateOnly.TryParseExact(key, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var date)
                    ? date.DayNumber - SerialZero.DayNumber : null;
            }
            case CdataType.Combo:
            {
                var spec = ComboSpec.Parse(f.CmbValue);
                // parentIndex stays null when there is no dependency, and then the first option
                // with the matching label is used.
                int? parentIndex = null;
                if (spec.DependsOn is { } pidx)
                {
                    values.TryGetValue(pidx, out var parentValue);
                    // The index is that of the parent's selected label among the parent's options:
                    // -1 when the label is not among them, -2 when the parent field is unknown.
                    // Only options whose ParentIndex equals the index then match.
                    parentIndex = byId.TryGetValue(pidx, out var parent)
                        ? ComboSpec.Parse(parent.CmbValue).Options.ToList()
                            .FindIndex(o => o.Label == parentValue)
                        : -2;
                }
                // When no option matches, the operand is null.
                return spec.Options.FirstOrDefault(o => o.Label == raw
                    && (parentIndex is null || o.ParentIndex == parentIndex))?.Value;
            }
            default:
                // Any other field type gives a null operand.
                return null;
        }
    }

    /// <summary>
    /// Null se il risultato manca, non è finito o vale almeno <c>StoredLimit</c> in valore
    /// assoluto; altrimenti il valore arrotondato a 4 decimali.
    /// </summary>
    private static decimal? Stored(double? r)
        => r is { } v && !double.IsNaN(v) && !double.IsInfinity(v) && Math.Abs(v) < (double)StoredLimit
            ? Math.Round((decimal)v, 4, MidpointRounding.AwayFromZero)
            : null;

    /// <summary>Formule raggiunte (in ordine di raggiungimento) e celle lette dal ricalcolo.</summary>
    public sealed record Scope(IReadOnlyList<int> Affected, IReadOnlySet<int> Reads)
    {
        /// <summary>
        /// Defaults to an empty map; only ScopeOf fills it, and Recompute looks up each affected
        /// formula here.
        /// </summary>
        internal IReadOnlyDictionary<int, (string Expr, bool Negate, int? DependsOn)> Formulas { get; init; }
            = new Dictionary<int, (string Expr, bool Negate, int? DependsOn)>();
    }
}
