/*
 * Holds one validation problem as an immutable pair of field name and message.
 */
namespace Syrilio.Opzioni;

/// <summary>
/// Being a record struct, two issues compare equal when both strings match.
/// </summary>
public readonly record struct OpzioniValidationIssue(
    string Field,
    string Message);
