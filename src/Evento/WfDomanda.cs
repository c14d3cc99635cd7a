namespace Syrilio.Evento
{
    /// <summary>
    /// Risposta di WfDomanda della procedura di Workflow.
    /// </summary>
    public sealed record WfDomanda(
        int Id,
        string Descr,
        string Riferimenti,
        bool Mandatory,
        string Note);
}
