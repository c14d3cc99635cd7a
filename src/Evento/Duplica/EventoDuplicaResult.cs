namespace Syrilio.Evento.Duplica;

/// <summary>Esito della duplicazione di un evento.</summary>
/// <param name="NewEventoId">Id dell'evento appena creato.</param>
/// <param name="Nro">Numero pratica generato.</param>
public sealed record EventoDuplicaResult(int NewEventoId, string? Nro);
