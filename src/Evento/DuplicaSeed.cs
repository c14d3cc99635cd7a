using Syrilio.Cdata;
using Syrilio.Evento.Duplica;
using Syrilio.Riferimenti;

namespace Syrilio.Evento;

/// <summary>
/// Payload monolitico (Punto 1) assemblato dall'endpoint seed: l'evento origine + una snapshot
/// del nuovo evento (testata/disposizioni/costi pre-riempiti), il riepilogo per il tab Duplica
/// (conteggi + riferimenti) e i Cdata di partenza. Tutto in una chiamata, così il client non
/// aggrega più endpoint.
/// </summary>
public sealed record DuplicaSeed(
    int SourceId,
    string? SourceNro,
    string? SourceTitolo,
    EventoDetail Testata,
    IReadOnlyList<EventoDisposizione> Disposizioni,
    IReadOnlyList<EventoCostoRiga> Costi,
    int NChecklist,
    int NRiferimenti,
    int NDocumenti,
    RiferimentiView? Riferimenti,
    IReadOnlyList<CdataSection> Cdata);
