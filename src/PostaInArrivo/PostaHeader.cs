namespace Syrilio.PostaInArrivo;

/// <summary>
/// La riga dell'elenco: solo header e flag — niente testo, niente allegati.
/// </summary>
public sealed record PostaHeader(uint Uid, DateTimeOffset Data, string Mittente, string MittenteEmail,
	string Oggetto, bool Letta, bool Allegati, string Chiave);

/// <summary>Una pagina della lista — con la uidValidity della casella</summary>
public sealed record PostaPagina(uint UidValidity, int Totale, IReadOnlyList<PostaHeader> Messaggi);
