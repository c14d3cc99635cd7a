using System;
using System.Collections.Generic;

namespace Syrilio.QappCommands;

/// <summary>
/// Sotto-record che attraversa i filtri di scope di QappCommandPipeline.
/// </summary>
public sealed record QappContext(
    int Kord,
    int RecordId,
    int? CalendarUserId = null,
    DateTime? CalendarSlot = null,
    IReadOnlyList<string>? Guids = null,
    string? Hook = null,
    int? DisposizioneId = null,
    IReadOnlyList<long>? AttivitaIds = null,
    int? HookSubId = null)
{
    /// <summary>Kord=43 → calendario.</summary>
    public bool IsCalendar => Kord == 43;

    /// <summary>Cliente apre nuovo record di un kord CRUD classico (id&lt;=0).</summary>
    public bool IsNewRecord => !IsCalendar && RecordId <= 0;
}
