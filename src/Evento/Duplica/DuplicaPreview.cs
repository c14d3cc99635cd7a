namespace Syrilio.Evento.Duplica;

/// <summary>
/// Snapshot read-only per mostrare quanto è disponibile sull'evento
/// sorgente. Self-contained: campi dell'evento sorgente come valori
/// primitivi (no record annidati).
/// </summary>
public sealed record DuplicaPreview(
    int SourceId,
    string? SourceTitolo,
    string? SourceNro,
    string? WorkflowType,
    /// <summary>Titolo proposto per il nuovo evento.</summary>
    string NewTitolo,
    int NDisposizioni,
    int NChecklist,
    int NCosti,
    int NRighe,
    int NRiferimenti,
    int NDocumenti,
    decimal CostoFisso,
    /// <summary>Lista compatta delle disposizioni dell'evento sorgente.</summary>
    IReadOnlyList<DuplicaDispPreview> Disposizioni,
    /// <summary>Lista compatta dei costi dell'evento sorgente.</summary>
    IReadOnlyList<DuplicaCostoPreview> Costi);
