namespace Syrilio.AltreAnagrafiche;

/// <summary>Voce di lookup di un attore (persona o funzione).</summary>
public sealed record ProgrammaActorLookup(string Key, int Id, string Descr, bool IsFunction);

/// <summary>Una combinazione destinatario → valore, restituita con i dettagli sui
/// recipients (nome, email).</summary>
public sealed record ProgrammaRecipient(int Id, string Type, int RecValue,
                                        string Rvalue, string? Email);

/// <summary>Risultato della ricerca anagrafica dei destinatari.</summary>
public sealed record ProgrammaRecipientSearch(int Id, string Descr, string? Email);
