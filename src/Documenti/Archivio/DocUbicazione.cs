namespace Syrilio.Documenti.Archivio;

/// <summary>Voce di lookup di ubicazione documento.</summary>
public sealed record DocUbicazione(int Id, string Descrizione);
