/*
 * Immutable record describing one message, with its sender, HTML and plain-text bodies, flags,
 * document ids, and related lists.
 */
using System;
using System.Collections.Generic;

namespace Syrilio.Messaggi;

/// <summary>
/// No parameter is declared nullable, so builders should pass empty lists instead of null.
/// </summary>
public sealed record MessaggioDetail(
    int IdMessaggio,
    int IdMittente,
    string Mittente,
    string Oggetto,
    string BodyHtml,
    string BodyText,
    DateTime DataMessaggio,
    bool RichiediConferma,
    bool IsDiscussion,
    bool IsClosedDiscussion,
    int IdFileDoc,
    int IdOrigineDoc,
    int IdRevisioneDoc,
    IReadOnlyList<MessaggioDestinatario> Destinatari,
    IReadOnlyList<MessaggioLink> Links,
    IReadOnlyList<MessaggioAllegato> Allegati,
    IReadOnlyList<DiscussionePost> Posts,
    IReadOnlyList<MessaggioPollOption> Poll,
    DiscussionActions DiscussionActions);
