namespace Syrilio.Evento;

/// <summary>
/// Regole di validità di un diagramma di stato: Start/Stop/step
/// collegati in un grafo. Funzioni pure,
/// indipendenti dal database e dal framework.
/// </summary>
public static class WorkflowRules
{
    /// <summary>
    /// Validate and Label compare BlockType against these codes, so any other code counts as
    /// neither Start, Stop nor step.
    /// </summary>
    public const string Start = "S";
    public const string Stop = "E";
    public const string Action = "A";

    public sealed record Node(string Key, string BlockType, bool Multiple, string? Descr = null);

    public sealed record Edge(string FromKey, string ToKey);

    /// <summary>Etichetta leggibile di un nodo, con segnaposto per gli step senza descrizione.</summary>
    private static string Label(Node n)
    {
        // Start and Stop always get a fixed label, even when Descr is set; only steps use their
        // trimmed description.
        return n.BlockType == Start ? "Start" : n.BlockType == Stop ? "Stop"
            : !string.IsNullOrWhiteSpace(n.Descr) ? n.Descr.Trim() : "(step senza nome)";
    }

    /// <summary>Un collegamento ha Start come punto di partenza.</summary>
    public static bool IsStart(Edge e, IReadOnlyDictionary<string, Node> byKey)
        => byKey.TryGetValue(e.FromKey, out var f) && f.BlockType == Start;

    /// <summary>Un collegamento arriva a Stop.</summary>
    public static bool IsStop(Edge e, IReadOnlyDictionary<string, Node> byKey)
        => byKey.TryGetValue(e.ToKey, out var t) && t.BlockType == Stop;

    /// <summary>
    /// Verifica il diagramma. Errori che rendono la versione non pubblicabile.
    /// </summary>
    public static IReadOnlyList<string> Validate(IReadOnlyList<Node> nodes, IReadOnlyList<Edge> edges)
    {
        var errors = new List<string>();
        var byKey = new Dictionary<string, Node>();
        // A repeated key overwrites the earlier node here, so links resolve to the last one, yet
        // the counts below still see every copy.
        foreach (var n in nodes) byKey[n.Key] = n;

        int starts = nodes.Count(n => n.BlockType == Start);
        int stops = nodes.Count(n => n.BlockType == Stop);
        int actions = nodes.Count(n => n.BlockType == Action);

        if (starts == 0) errors.Add("Manca il nodo di Start");
        if (stops == 0) errors.Add("Manca il nodo di Stop");
        if (actions == 0) errors.Add("Serve almeno uno step");
        if (starts > 1) errors.Add("Può esserci un solo nodo di Start");
        if (stops > 1) errors.Add("Può esserci un solo nodo di Stop");

        var outDeg = new Dictionary<string, int>();
        var inDeg = new Dictionary<string, int>();
        foreach (var n in nodes) { outDeg[n.Key] = 0; inDeg[n.Key] = 0; }

        bool startOut = false, stopIn = false;
        foreach (var e in edges)
        {
            byKey.TryGetValue(e.FromKey, out var f);
            byKey.TryGetValue(e.ToKey, out var t);
            // A link with a missing end is reported and skipped, so it never raises a degree or
            // sets startOut or stopIn.
            if (f == null || t == null) { errors.Add("Collegamento con un estremo inesistente"); continue; }

            // Every key was seeded to zero above, so this only adds one to a known node.
            outDeg[e.FromKey] = outDeg.GetValueOrDefault(e.FromKey) + 1;
            inDeg[e.ToKey] = inDeg.GetValueOrDefault(e.ToKey) + 1;

            if (f.BlockType == Stop) errors.Add("Un collegamento non può partire da uno Stop");
            if (t.BlockType == Start) errors.Add("Un collegamento non può puntare a uno Start");
            if (f.BlockType == Start && t.BlockType == Stop)
                errors.Add("Start non può collegarsi direttamente a Stop");

            // Multipli non collegabili fra loro, né a Start/Stop
            if (f.Multiple && t.Multiple)
                errors.Add($"Gli step Multiplo «{Label(f)}» e «{Label(t)}» non possono essere collegati");
            // Multiple is read from the node itself, so a Start or Stop flagged Multiple also
            // trips the rule on two linked Multiple steps.
            if (f.BlockType == Start && t.Multiple)
                errors.Add($"Il primo step dopo lo Start («{Label(t)}») non può essere Multiplo");
            if (t.BlockType == Stop && f.Multiple)
                errors.Add($"L'ultimo step prima dello Stop («{Label(f)}») non può essere Multiplo");

            // Only resolved links reach this point, so a link from Start to an unknown key leaves
            // startOut false.
            if (f.BlockType == Start) startOut = true;
            if (t.BlockType == Stop) stopIn = true;
        }

        // Start ha un solo collegamento in uscita
        foreach (var n in nodes.Where(n => n.BlockType == Start))
            if (outDeg.GetValueOrDefault(n.Key) > 1)
                errors.Add("Lo Start può avere un solo collegamento in uscita");

        // un step isolato è incompleto
        foreach (var n in nodes.Where(n => n.BlockType == Action))
        {
            // A self-loop counts as both an incoming and an outgoing link, so a step linked only
            // to itself passes both checks.
            if (inDeg.GetValueOrDefault(n.Key) == 0)
                errors.Add($"Lo step «{Label(n)}» non ha collegamenti in entrata");
            if (outDeg.GetValueOrDefault(n.Key) == 0)
                errors.Add($"Lo step «{Label(n)}» non ha collegamenti in uscita");
        }

        // il flusso deve partire dallo Start e chiudere su uno Stop
        if (starts > 0 && !startOut)
            errors.Add("Lo Start deve avere un collegamento in uscita");
        // Checked only when a Stop exists, so a missing Stop yields one error rather than two.
        if (stops > 0 && !stopIn)
            errors.Add("Deve esistere un collegamento che chiude su uno Stop");

        // A repeated fault, such as several links to a Start, produces the same text each time and
        // is kept once, in order of first appearance.
        return errors.Distinct().ToList();
    }
}
