namespace Syrilio.Consultazioni;

/// <summary>
/// Blocco "Riferimenti" della ricerca: il chiamante passa solo i campi VALORIZZATI (da UI).
/// </summary>
/// <param name="Show">La spunta "mostra colonna Riferimenti".</param>
/// <param name="TipoId">Tipo riferimento (<c>tdati.id</c>).</param>
/// <param name="Valore">Valore riferimento.</param>
/// <param name="Contatto">Referente.</param>
public sealed record RiferimentiRequest(bool Show, int? TipoId, string? Valore, string? Contatto);
