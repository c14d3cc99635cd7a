namespace Syrilio.Documenti;

/// <summary>
/// Coppia id-file + estensione.
/// </summary>
public sealed record DocFileRef(int IdFile, string Estensione);
