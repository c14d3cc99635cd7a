namespace Syrilio.Evento;

/// <summary>
/// La tab disposizioni del wizard è visibile solo se classe abilitata, token lo permette,
/// login non anonimo e contesto workflow (C).
/// </summary>
public static class WizardDisposizioniGate
{
    /// <summary>
    /// All four conditions must hold; any one of them hides the tab.
    /// </summary>
    public static bool ShowTab(
        bool isWorkflow,
        bool hideDisposizioni,
        bool anonymousLogin,
        bool classeShowsDisposizioni) =>
        classeShowsDisposizioni && !hideDisposizioni && !anonymousLogin && isWorkflow;
}
