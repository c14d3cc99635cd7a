namespace Syrilio.Evento.Duplica;

/// <summary>
/// Riferimento di un tipo preparato per il nuovo evento da duplica,
/// con uno o più valori.
/// </summary>
public sealed record DuplicaDraftRiferimento(
    /// <summary>Solo informativo (provenienza).</summary>
    int? SourceIdEvaReferences,
    /// <summary>Tipo riferimento.</summary>
    int IdReferenceType,
    /// <summary>Record di destinazione.</summary>
    int IdDestRecord,
    /// <summary>FK contatto.</summary>
    int? IdContatto = default,
    /// <summary>Valori del riferimento.</summary>
    IReadOnlyList<Syrilio.Riferimenti.RefValueIn>? Values = null);
