namespace Syrilio.Messaggi;
/// <summary>
/// Un singolo votante di una option di messaggi tipo votazione
/// </summary>
/// <param name="IdUtente">Identificativo utente</param>
/// <param name="DescrUtente">Descrizione</param>
public sealed record MessaggioPollVoter(int IdUtente, string? DescrUtente);
