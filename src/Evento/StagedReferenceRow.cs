namespace Syrilio.Evento;

/// <summary>
/// One row for an E72 replace: reference id, destination, contact.
/// DestinationId / ContactId are nullable because an empty select is a
/// valid reference -- it clears that relation.
/// </summary>
public sealed record StagedReferenceRow(
    int Id, int TypeId, int? DestinationId, int? ContactId);
