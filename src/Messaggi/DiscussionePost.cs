using System;

namespace Syrilio.Messaggi;

/// <summary>
/// Record del post di una discussione
/// </summary>
/// <param name="IdDiscussion">Identificativo discussione</param>
/// <param name="IdUtente">Identificativo utente</param>
/// <param name="Autore">Descrizione utente</param>
/// <param name="Testo">Testo del post</param>
/// <param name="UpdatedOn">Data ultima modifica</param>
public sealed record DiscussionePost(
    int IdDiscussion,
    int IdUtente,
    string Autore,
    string Testo,
    DateTime UpdatedOn);
