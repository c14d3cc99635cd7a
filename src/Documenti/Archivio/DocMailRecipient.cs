namespace Syrilio.Documenti.Archivio;

/// <param name="Tipo">"D" dipendente · "E" esterno · "C" ufficio gruppo</param>
/// <param name="Valore">IdDipendente o IdRelazione</param>
/// <param name="Email">email del destinatario</param>
/// <param name="Note">note da inserire nella mail</param>
/// <param name="Descrizione">desc leggibile (es. nome e cognome)</param>
public sealed record DocMailRecipient(
    string Tipo,
    string Valore,
    string Email,
    string? Note,
    string? Descrizione);
