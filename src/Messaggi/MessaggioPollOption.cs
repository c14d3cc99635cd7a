using System.Collections.Generic;

namespace Syrilio.Messaggi;
/// <summary>
/// Opzione di scelta di una votazione
/// </summary>
/// <param name="IdPoll">Identificativo riga votazione</param>
/// <param name="Descrizione">Descrizione opzione</param>
/// <param name="Totale">Numero di voti già ricevuti</param>
/// <param name="Selezionato">TRUE se l'utente attuale ha già espresso il suo voto su questa opzione</param>
/// <param name="Votanti">Lista votanti</param>
public sealed record MessaggioPollOption(int IdPoll, string Descrizione, int Totale, bool Selezionato, IReadOnlyList<MessaggioPollVoter> Votanti);
