namespace Syrilio.Progetti;

/// <summary>Esito della duplicazione massiva.</summary>
public sealed record MassDuplicateResult(int Created, string Message);
