namespace Syrilio.Funzioni;

/// <summary>
/// Detail completo di una funzione aziendale, con i campi di <c>MSQ_FUNZIONI</c>
/// e i due flag <see cref="IsFromTemplate"/> e <see cref="HasCollegamenti"/>.
/// </summary>
public sealed record FunzioneDetail(
    int    Id,
    string Cod,
    string Descr,
    bool   Attiva,
    int    Colore,
    int    Forma,
    int    Team,
    bool   VisualizzaMembri,
    string? Note,
    string? SnapshotHash,
    bool   IsFromTemplate,
    bool   HasCollegamenti);
