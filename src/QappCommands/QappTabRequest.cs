namespace Syrilio.QappCommands;

// ---------------------------------------------------------------------
// Fundamental QApp context — Kord (what kind) + RecordId (which one).
// ---------------------------------------------------------------------
public sealed record QappTabRequest(int Kord, int RecordId)
{
    /// <summary>
    /// Arguments are positional, so their order must match QappContext's constructor.
    /// </summary>
    public QappContext ToContext() => new(Kord, RecordId);
}
