/*
 * Checks a workflow's nodes and edges and returns readable error messages instead of throwing on
 * bad input. Nodes are indexed by key, so edges are resolved through that map. Three passes
 * follow: per-step checks on action nodes, per-edge checks on outgoing results and successors, and
 * a check for duplicate results on each step. When public info is enabled, the edge leaving the
 * start node is checked as well.
 */
namespace Syrilio.Evento;

/// <summary>
/// Regole di validazione dei campi del workflow (F-3-1): da applicare in modo
/// identico all'editor e alla pagina di creazione dello step.
/// </summary>
public static class WorkflowFieldRules
{
    private const string Start = "S";
    private const string Action = "A";
    private const string RifPersonale = "P";

    // Lunghezza massima della descrizione dello step.
    private const int StepDescriptionMax = 200;

    /// <summary>
    /// A null block type counts as an action, and the value is trimmed and upper-cased, so " a "
    /// also matches Action.
    /// </summary>
    private static string Bt(WfNodeForm n) => (n.BlockType ?? Action).Trim().ToUpperInvariant();
    /// <summary>
    /// A blank executor type falls back to "M", which the successor check below treats as manual.
    /// </summary>
    private static string Exec(WfNodeForm n) => string.IsNullOrWhiteSpace(n.ExecutorType) ? "M" : n.ExecutorType!.Trim().ToUpperInvariant();
    private static string Label(WfNodeForm n) => string.IsNullOrWhiteSpace(n.Description) ? "(senza nome)" : n.Description!.Trim();

    /// <summary>
    /// Others counts as a recipient only when it is non-blank and is not "N" in any letter case.
    /// </summary>
    private static bool HasRecipient(WfNotify? n) => n != null && (n.Responsible || n.Executor || n.InsUser
        || n.PerReference
        || n.CliforReference
        || (!string.IsNullOrWhiteSpace(n.Others) && !string.Equals(n.Others!.Trim(), "N", StringComparison.OrdinalIgnoreCase)));

    private static bool HasType(WfNotify? n) => n != null && (n.OnExecution || n.OnClose || n.InAdvance || n.Delays || n.DelaysContinue);

    public static IReadOnlyList<string> Validate(IReadOnlyList<WfNodeForm> nodes, IReadOnlyList<WfEdgeForm> edges,
        bool supportPublicInfo = false)
    {
        var errors = new List<string>();
        // ToDictionary throws on a repeated Key, so node keys must be unique before validation.
        var byKey = nodes.ToDictionary(n => n.Key);

        // starter = step collegato dal nodo di inizio: su di lui non si
        // applica il controllo "rif. personale"
        var targets = edges.Where(e => byKey.TryGetValue(e.FromKey, out var s) && Bt(s) == Start)
                           .Select(e => e.ToKey).ToHashSet();

        foreach (var n in nodes.Where(n => Bt(n) == Action))
        {
            var label = Label(n);

            // Multiple steps may have an empty description. This message has no label, so repeats
            // of it collapse into one at the end.
            if (!n.Multiple && string.IsNullOrWhiteSpace(n.Description))
                errors.Add("La descrizione dello step non può essere vuota");
            if ((n.Description?.Length ?? 0) > StepDescriptionMax)
                errors.Add($"Step \"{label}\": la descrizione non può superare {StepDescriptionMax} caratteri");

            // The "is not > 0" pattern also rejects a null id, not just zero or negative values.
            if (n.IdTipoAttivita is not > 0)
                errors.Add($"Step \"{label}\": è necessario impostare un tipo di disposizione");

            // The check runs only when both times are set, and equal times are rejected: for
            // example, 9.0 to 9.0 fails.
            if (n.OrarioInizio is double ohi && n.OrarioFine is double ohf && ohi >= ohf)
                errors.Add($"Step \"{label}\": l'ora di fine deve essere maggiore dell'ora di inizio");

            if (targets.Contains(n.Key) && Exec(n) == RifPersonale)
                errors.Add($"Step \"{label}\": il primo step del workflow non può avere esecutore \"Rif. personale\"");

            // Recipients and notification types must be given together; setting either one without
            // the other is an error.
            if (HasRecipient(n.Notify) && !HasType(n.Notify))
                errors.Add($"Step \"{label}\": sono stati specificati il destinatari delle notifiche ma non un tipo di notifica");
            if (!HasRecipient(n.Notify) && HasType(n.Notify))
                errors.Add($"Step \"{label}\": è stato specificato almeno un tipo di notifica ma non sono stati specificati il destinatari");

            // Step Multiplo (F-10)
            if (n.Multiple)
            {
                if (Exec(n) == RifPersonale)
                    errors.Add($"Step \"{label}\": l'esecutore \"Rif. personale\" non è ammesso in uno step Multiplo");

                if ((n.Results?.Count ?? 0) > 1)
                    errors.Add($"Step \"{label}\": uno step Multiplo può avere un solo esito");

                // The counter goes up before the checks, so messages number each disposizione from
                // 1 in list order.
                int ports = 0;
                foreach (var disp in n.Disposizioni ?? new List<WfDisposizioneForm>())
                {
                    ports++;
                    if (string.IsNullOrWhiteSpace(disp.Description))
                        errors.Add($"Step \"{label}\", disposizione n.{ports}: è obbligatoria una descrizione");

                    if (disp.StartTime is double dsh && disp.EndTime is double dsf && dsh >= dsf)
                        errors.Add($"Step \"{label}\", disposizione n.{ports}: l'ora di fine deve essere maggiore dell'ora di inizio");
                }
            }
        }

        // Esiti (regole per lo step successivo)
        foreach (var e in edges)
        {
            // An edge whose source key is unknown leaves from null, so it gets the generic label
            // and skips the source-based checks.
            byKey.TryGetValue(e.FromKey, out var from);
            var label = from != null ? Label(from) : "(step)";

            if (from != null && Bt(from) == Action && string.IsNullOrWhiteSpace(e.ResultKey))
                errors.Add($"Step \"{label}\": ogni collegamento in uscita deve avere un esito");

            // il successivo di uno step Multiplo non può avere esecutore
            // "Manuale" senza un esecutore impostato
            WfNodeForm? succ = null;
            // TryGetValue fills succ only when the source step is Multiple; short-circuiting means
            // Label(succ!) runs only after a successful lookup.
            bool succBad = from != null && from.Multiple && byKey.TryGetValue(e.ToKey, out succ)
                           && Bt(succ) == Action && Exec(succ) == "M" && succ.ExecutorId is not > 0;
            if (succBad)
                errors.Add($"Step \"{Label(succ!)}\": lo step successivo a uno step Multiplo non può avere esecutore \"Manuale\" senza un esecutore impostato");
        }

        foreach (var grp in edges.Where(e => byKey.TryGetValue(e.FromKey, out var s) && Bt(s) == Action
                                              && !string.IsNullOrWhiteSpace(e.ResultKey)).GroupBy(e => e.FromKey))
        {
            // Results are compared after trimming and are case-sensitive, so "OK" and "OK " clash
            // but "ok" and "OK" do not.
            if (grp.GroupBy(e => e.ResultKey!.Trim()).Any(g => g.Count() > 1))
                errors.Add($"Step \"{Label(byKey[grp.Key])}\": lo stesso esito non può essere usato su più collegamenti in uscita");
        }

        // Stato pubblico del primo step: se il collegamento di inizio esiste,
        // deve avere il tipo 1 = "Imposta specifico" con uno stato impostato.
        if (supportPublicInfo)
        {
            // Only the first start node and its first outgoing edge are checked; if no such edge
            // exists, no error is added.
            var start = nodes.FirstOrDefault(n => Bt(n) == Start);
            var startEdge = start == null ? null : edges.FirstOrDefault(e => e.FromKey == start.Key);
            if (startEdge != null
                && (startEdge.PublicStatusSelectionType != 1
                    || startEdge.IdEvaPublicStatus is not > 0))
            {
                errors.Add("Il primo step del workflow deve avere uno stato pubblico specifico (\"Imposta specifico\" con un valore).");
            }
        }

        // Distinct removes repeated messages, such as one successor reached from two Multiple
        // steps.
        return errors.Distinct().ToList();
    }
}
