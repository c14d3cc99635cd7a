using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace Syrilio.Calendar;

/// <summary>
/// Identificativo dell'applicazione di cui si apre il calendario:
/// GUID dell'applicazione, IdApplicazione e StyleId dell'etichetta.
/// Record immutabile: deconstruction per destructuring.
/// </summary>
public sealed record CalendarQappTarget(
    string Guid, int IdApplicazione, string StyleId);

/// <summary>
/// Identificativo di un impegno di ottimizzazione apribile dall'Agenda:
/// cespite + (programma | intervento). Record immutabile;
/// ActionsEnabled/Advanced/SentToTag non vengono serializzati.
/// </summary>
public sealed record CalendarInterventoTarget(
    int CespiteId, int? InterventoId, int? ProgrammaId)
{
    /// <summary>
    /// Excluded from JSON, so these flags never reach the client, and a target read back from JSON
    /// always has them false. Record equality still compares them.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool ActionsEnabled { get; init; }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool Advanced { get; init; }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool SentToTag { get; init; }
}
