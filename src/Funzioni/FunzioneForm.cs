/*
 * Immutable input record for creating or updating a funzione; properties left unset keep the
 * defaults shown here, and the write repository stores the two booleans as 'Y'/'N'.
 */
namespace Syrilio.Funzioni;

/// <summary>API write form. <see cref="SnapshotHash"/>/<see cref="Loaded"/> carry the state read before the edit.</summary>
public sealed record FunzioneForm
{
    public string?  Cod                { get; init; }
    public string?  Descr              { get; init; }
    public bool     Attiva             { get; init; } = true;
    /// <summary>
    /// The write repository's Update also copies this value to the MSQ_ORG_FUNZIONI rows of the
    /// same funzione.
    /// </summary>
    public int      Colore             { get; init; } = 0xFFFFFF;
    public int      Forma              { get; init; } = 0;
    public int      Team               { get; init; } = 1;
    public bool     VisualizzaMembri   { get; init; } = true;
    public string?  Note               { get; init; }
    public string?  SnapshotHash       { get; init; }
    public FunzioneForm? Loaded        { get; init; }
}
