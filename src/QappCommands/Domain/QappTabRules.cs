namespace Syrilio.QappCommands.Domain;

/// <summary>
/// Stato della scheda PT ("plugin tab"): decisione pura, separata dal form.
/// Una QApp spenta non deve mostrare una scheda che non funziona: la scheda
/// chiede al server e decide.
/// </summary>
public sealed record QappTabProbe(bool Show, string? State, string? ErrorMessage, string? Notice);

/// <summary>
/// Regole della scheda PT, pure e senza effetti collaterali così testabili
/// fuori dall'host.
/// </summary>
public static class QappTabRules
{
    /// <summary>Stati esposti al client: vocabolario del contratto.</summary>
    public static class States
    {
        /// <summary>La QApp risponde e accetta la richiesta: il client mostra l'iframe.</summary>
        public const string Ready = "ready";

        /// <summary>La QApp non risponde: il client mostra un avviso e nessun iframe.</summary>
        public const string Unavailable = "unavailable";
    }

    /// <summary>
    /// Elemento host di questi KORD riceve la scheda PT (una scheda per tipo
    /// di gestione).
    /// </summary>
    private static readonly HashSet<int> HostKordSet = new() { 4, 5, 6, 7, 14, 22, 38, 46 };

    /// <summary>
    /// This set has no 23, unlike QappRcRules.IsHostKord, so kord 23 is a host for RC but not for
    /// tabs.
    /// </summary>
    public static bool IsHostKord(int kord) => HostKordSet.Contains(kord);

    /// <summary>Comando PT: <c>destination=PT</c>.</summary>
    public static bool IsPtCommand(CmdParams parameters) => parameters is not null && parameters.Destination == "PT";

    /// <summary>Avviso mostrato quando la QApp non risponde.</summary>
    public static string UnavailableMessage(string qappName, string? detail)
    {
        var message = $"La QApp «{qappName}» non è disponibile, contattare un amministratore.";
        return string.IsNullOrWhiteSpace(detail) ? message : $"{message} Dettagli: {detail}";
    }

    /// <summary>
    /// Decide lo stato della scheda dall'esito della sonda e, se richiesta,
    /// dalla risposta alla domanda PT.
    /// </summary>
    /// <param name="qappName">Nome da usare negli avvisi.</param>
    /// <param name="ping">Esito della sonda di raggiungibilità.</param>
    /// <param name="askRequired">Il comando chiede una conferma esplicita.</param>
    /// <param name="ask">Esito grezzo della domanda PT, se richiesta.</param>
    public static QappTabProbe Decide(string qappName, QappPing ping, bool askRequired, QappAnswer? ask)
    {
        // An unreachable QApp still shows the tab (Show true) so the unavailable notice appears in
        // place of the iframe.
        if (!ping.Ok)
            return new QappTabProbe(true, States.Unavailable, UnavailableMessage(qappName, ping.ErrorMessage), null);

        // Without a required question, a successful ping alone is enough for ready.
        if (!askRequired)
            return new QappTabProbe(true, States.Ready, null, null);

        // A missing answer or an unknown decision hides the tab silently; only Stop may carry a
        // notice.
        return ask?.Decision switch
        {
            QappDecision.Proceed => new QappTabProbe(true, States.Ready, null, null),
            QappDecision.Stop => new QappTabProbe(false, null, null,
                string.IsNullOrEmpty(ask.Message) ? null : ask.Message),
            _ => new QappTabProbe(false, null, null, null)
        };
    }
}
