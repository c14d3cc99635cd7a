/*
 * Shape returned by an event preview; its contacts are the PreviewContact rows of EventoPreviewRepository.
 */
namespace Syrilio.Calendar;

/// <summary>
/// Preview of an event: title, references line and count, contacts, event number and class.
/// </summary>
public sealed record EventoPreview(string? Titolo, string? Refs, int RefCount,
    IReadOnlyList<PreviewContact> Contacts, string? NroEvento, string? Classe);
