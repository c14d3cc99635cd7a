/*
 * Carries the result of resolving a new event's source reference type as the status "ok", "error"
 * or "choose". It holds the chosen id, the error message or the options to pick from. It also
 * holds the Italian user messages for these cases.
 */
namespace Syrilio.Evento.Creation;

public sealed record SourceRefOption(int IdReferenceType, string RefName, string RefDescription);

public sealed record SourceRefResolution(
    string Status,
    int IdReferenceType,
    string? Message,
    IReadOnlyList<SourceRefOption> Options)
{
    /// <summary>
    /// Only Ok sets a real id; Error and Choose leave it at 0.
    /// </summary>
    public static SourceRefResolution Ok(int id) =>
        new("ok", id, null, Array.Empty<SourceRefOption>());

    public static SourceRefResolution Error(string message) =>
        new("error", 0, message, Array.Empty<SourceRefOption>());

    /// <summary>
    /// Only this factory sets options, and the list is kept as passed.
    /// </summary>
    public static SourceRefResolution Choose(IReadOnlyList<SourceRefOption> options) =>
        new("choose", 0, null, options);
}

/// <summary>
/// Messaggi per la risoluzione del riferimento sorgente di un nuovo evento.
/// </summary>
public static class SourceRefMessages
{
    public const string ChooseRefType = "Selezionare il tipo di riferimento da usare.";

    /// <summary>
    /// The module name is placed inside single quotes.
    /// </summary>
    public static string NoRefDefined(string moduleName) =>
        "Attenzione, il modello evento selezionato non prevede il collegamento di un riferimento '"
        + moduleName + "', selezionare un altro modello oppure modificare il modello desiderato.";

    /// <summary>
    /// A CRLF splits the message into two lines.
    /// </summary>
    public static string WrongSourceType(string referenceDescr, string moduleName, string tipoDescr) =>
        $"Il tipo di riferimento \"{referenceDescr}\" non prevede il collegamento di \"{moduleName}/{tipoDescr}\".\r\n"
        + "Selezionare un altro modello o modificare le impostazioni in opzioni eventi.";
}
