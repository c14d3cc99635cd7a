/*
 * Request bodies for moving an item, confirming activities by id, and pasting a memo.
 */
using Syrilio.Evento.Domain;

namespace Syrilio.Calendar;

public sealed record MoveInput(
    DateTime Start, int DurationMinutes, string? Etag, bool ConfirmLinearWorkflow = false);

public sealed record ConfermaAttivitaInput(List<long> Ids);

public sealed record MemoPasteInput(int ResourceId, DateTime Start);
