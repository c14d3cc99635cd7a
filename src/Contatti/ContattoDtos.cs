namespace Syrilio.Contatti;

/// <summary>
/// Anagrafica, padre e presenza di collaboratori di un contatto, usati dalle verifiche
/// di ContattiWriteService.
/// </summary>
public sealed record ContattoMeta(int IdConto, int? IdPadre, bool HasChildren);

/// <summary>
/// Form Maschera Contatto, validato da ContattiRules.
/// </summary>
public sealed record ContattoForm(
    int? IdPadre, string? Nome, string? Cognome, string? Titolo, string? Ruolo,
    string? Telefono, string? Cellulare, string? Email, string? Note,
    bool Attivo, bool Assistente, int? IdIndirizzo, string? Fax = null, string? TelAbitazione = null);

/// <summary>
/// Form con il solo contatto responsabile (id padre).
/// </summary>
public sealed record ContattoParentForm(int? IdPadre);
