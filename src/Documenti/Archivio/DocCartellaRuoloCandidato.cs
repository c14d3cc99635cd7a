namespace Syrilio.Documenti.Archivio;

/// <summary>
/// Candidato a ricevere una specifica su un nodo.
/// </summary>
public sealed record DocCartellaRuoloCandidato(
    int IdUtente,
    string Reparto,
    string Utente,
    bool Attivo);
