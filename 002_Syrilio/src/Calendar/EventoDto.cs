/*
 * Shapes returned by an event preview and by its contact list.
 */
namespace Syrilio.Calendar;

/// <summary>
/// Preview of an event: title, references line and count, contacts, event number and class.
/// </summary>
public sealed record EventoPreview(string? Titolo, string? Refs, int RefCount,
    IReadOnlyList<PreviewContact> Contacts, string? NroEvento, string? Classe);

public sealed record PreviewContact(string Name, string? Kind, string? Role, string? Email)
{
    /// <summary>
    /// Only a Kind of exactly "U" counts as an operator; null or any other value does not.
    /// </summary>
    public bool IsOperator => Kind == "U";
}
