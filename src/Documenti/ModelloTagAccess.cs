namespace Syrilio.Documenti;

/// <summary>
/// Lenti di accesso dichiarate dal contratto, per kordApp; l'implementazione è fornita
/// da chi esegue il binding. Il default <see cref="All"/> consente tutto.
/// </summary>
public sealed record ModelloTagAccess(Func<int, bool> CanRead, Func<int, bool> HasDatiP)
{
    public static ModelloTagAccess All { get; } = new(_ => true, _ => true);
}
