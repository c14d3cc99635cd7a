namespace Syrilio.Interventi;

/// <summary>
/// Testata di un Intervento (tr28): il cespite e lo stato dell'intervento.
/// </summary>
public sealed record InterventoHead(int CespiteId, string Stato);
