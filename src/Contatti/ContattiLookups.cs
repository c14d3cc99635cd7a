using System.Collections.Generic;

namespace Syrilio.Contatti;

/// <summary>
/// Indirizzo selezionabile per un contatto, con i suoi telefoni e l'e-mail.
/// </summary>
public sealed record IndirizzoLookup(
    int Id, string Descr, string Telefono, string Cellulare, string Fax, string Email);

/// <summary>
/// Valori per i combo dei contatti: ruoli, titoli, indirizzi,
/// piu' telefoni ed e-mail dell'account.
/// </summary>
public sealed record ContattiLookups(
    List<string> Ruoli,
    List<string> Titoli,
    List<IndirizzoLookup> Indirizzi,
    string AccountTelefono,
    string AccountCellulare,
    string AccountFax,
    string AccountEmail);
