using Dapper;

namespace Syrilio.Calendar;

// Preview of an event: its title, references and the contacts linked to them.
public sealed record EventoPreview(string Titolo, string Refs, int RefCount, IReadOnlyList<PreviewContact> Contacts);

/// <summary>
/// HasContact and ContactFound are separate flags.
/// </summary>
public sealed record PreviewContact(string RefName, string RefValue, string Cognome, string Nome,
    bool HasContact, bool ContactFound, string Indirizzo, string Comune, string Telefono, string Cellulare, string Email);
