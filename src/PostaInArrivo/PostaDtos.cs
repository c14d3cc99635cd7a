/*
 * The answers of api/posta as PostaService builds them (written from its calls): the list page,
 * the rows newer than a cursor, the unread count, and the parts of the chosen mails.
 */
namespace Syrilio.PostaInArrivo;

/// <summary>A row of the list: the header, plus whether the mail is already archived in Syrilio.</summary>
public sealed record PostaRigaDto(uint Uid, DateTimeOffset Data, string Mittente, string MittenteEmail,
    string Oggetto, bool Letta, bool Allegati, bool Archiviata);

/// <summary>A page of the inbox under its UIDVALIDITY.</summary>
public sealed record PostaPaginaDto(uint UidValidity, int Totale, IReadOnlyList<PostaRigaDto> Messaggi);

/// <summary>Mails newer than the cursor; Ricarica when the UIDVALIDITY changed and the list must be read again.</summary>
public sealed record PostaNuoviDto(bool Ricarica, IReadOnlyList<PostaRigaDto> Messaggi);

/// <summary>The unread count, or the error that kept it from being read.</summary>
public sealed record PostaNonLetteDto(int? NonLette, string? Errore);

/// <summary>One downloaded mail with its parts.</summary>
public sealed record PostaMessaggioDto(uint Uid, string Oggetto, string Mittente, DateTime Ricevuta,
    IReadOnlyList<PostaPart> Parti);

/// <summary>The chosen mails with the form defaults (group and revision note).</summary>
public sealed record PostaPartiDto(IReadOnlyList<PostaMessaggioDto> Messaggi, string Gruppo, string NoteRevisione);
