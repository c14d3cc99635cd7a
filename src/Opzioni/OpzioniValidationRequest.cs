/*
 * Immutable record wrapping a read-only, ordered list of validation operations to check.
 */
namespace Syrilio.Opzioni;

public sealed record OpzioniValidationRequest(
    IReadOnlyList<OpzioniValidationOperation> Operations
);
