/*
 * Immutable record for the inputs of a compose request; its text and list fields are nullable, and
 * its last five parameters have defaults.
 */
using System.Collections.Generic;

namespace Syrilio.Messaggi;

/// <summary>
/// As a record it compares by value, but its list fields compare by reference.
/// </summary>
public sealed record ComposeRequest(
    string? Oggetto,
    string? Testo,
    IReadOnlyList<int>? Destinatari,
    bool RichiediConferma,
    bool IsDiscussion,
    IReadOnlyList<MessaggioLinkRequest>? Links,
    IReadOnlyList<MessaggioAllegatoRequest>? Allegati = null,
    IReadOnlyList<string>? OpzioniSondaggio = null,
    int? MessaggioOrigineId = null,
    bool IncludiAllegatiOrigine = false,
    int? RevisioneDocumentoId = null);
