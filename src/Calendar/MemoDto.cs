/*
 * Two immutable positional records carry memo data as plain values, with only the equality,
 * deconstruction and with-copying that records supply.
 */
using System;
using System.Collections.Generic;

namespace Syrilio.Calendar;

/// <summary>
/// Record equality compares Destinatari by the list's own Equals, so two details holding equal but
/// separate lists are not equal.
/// </summary>
public sealed record MemoDetail(
    long                    Id,
    string?                 Titolo,
    string?                 Luogo,
    string?                 Note,
    DateTime?               Inizio,
    DateTime?               Fine,
    bool                    TuttoIlGiorno,
    int?                    Colore,
    string?                 RecurrenceRule,
    IReadOnlyList<int>      Destinatari,
    int?                    Proprietario,
    string?                 Etag,
    DateTime?               DataIns,
    string?                 UtenteIns,
    DateTime?               DataUltimaMod,
    string?                 UtenteUltMod);

/// <summary>
/// Id is a non-nullable int, while Descrizione may be null.
/// </summary>
public sealed record MemoRecipient(int Id, string? Descrizione);
