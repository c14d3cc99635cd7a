#nullable enable annotations
#pragma warning disable CS8632
using System.Collections.Generic;
using System;
using Dapper;

using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Calendar;

/// One row of DIS_PARAMETRI: the Windows-colour (Delphi TColor) for each event
/// type, plus the drawable time window. Distilled from
/// src/disparametri/ClsParametri.pas (Open) — the original loads them inside a
/// paramCalendario case block; here all 10 are read up front in one SELECT.
///
/// Column → kord_app mapping (the kord_app lookup is the map built in FromRow).
/// Unknown future kord_app values fall back to "#9aa0a6" at paint time —
/// see ColorForKord.
public sealed class CalendarPalette
{
    /// <summary>
    /// Whole hours in 0–24, rounded from the stored day fraction; 0.29166 × 24 = 6.99984, rounded
    /// to 7.
    /// </summary>
    public int StartHour { get; }
    public int EndHour   { get; }

    /// <summary>
    /// Holds only the kinds whose column was non-null in the row, so an absent entry means grey at
    /// paint time.
    /// </summary>
    private readonly Dictionary<int, string> _byKord;

    private CalendarPalette(Dictionary<int, string> byKord, int startHour, int endHour)
    {
        _byKord    = byKord;
        StartHour  = startHour;
        EndHour    = endHour;
    }

    /// The colour to paint an event of (possibly null) type kord. ClsParametri
    /// initialises every kordApp colour to 0 (black) and only overrides those
    /// present in DIS_PARAMETRI; we default to "#9aa0a6" (Material grey-500)
    /// only when kord isn't one of the 10 mapped values — keeps every event
    /// visible even if a future DIS_PARAMETRI column gets added.
    public string ColorForKord(int kordApp) =>
        _byKord.TryGetValue(kordApp, out var c) ? c : "#9aa0a6";

    /// <summary>
    /// Takes any one row with no ORDER BY, so with several rows the choice is left to the database.
    /// </summary>
    private const string Sql = "SELECT TOP 1 * FROM DIS_PARAMETRI";

    /// Build a palette directly from one DIS_PARAMETRI row — used by
    /// DisparametriService.Get so the Preferenze UI renders against the same
    /// data the calendar reads. Missing or NULL columns produce no entry in
    /// the map (ColorForKord falls back to grey 0x9aa0a6), so the slider/
    /// colour-picker default to a sensible 07:00–20:00 / per-kord grey when
    /// the parameter row is empty.
    public static CalendarPalette FromRow(IDictionary<string, object?> row)
    {
        // (kord_app → DIS_PARAMETRI column) — ClsParametri.Open's case block.
        (int Kord, string Col)[] map = new[]
        {
            (5,  "COLORE_ANACLIFOR"),    // clienti / fornitori
            (46, "COLORE_PRIVATI"),      // privati
            (4,  "COLORE_ANAARTICOLI"),  // articoli
            (22, "COLORE_ANAIS"),        // impegni
            (38, "COLORE_PROGETTI"),     // progetti
            (7,  "COLORE_ANAPERSONALE"), // dipendenti
            (6,  "COLORE_ANAFUNZIONI"),  // funzioni
            (8,  "COLORE_ORGANIGRAMMI"), // organigramma
            (33, "COLORE_OIT"),          // oggetti in inventario (cespiti)
            (25, "COLORE_VALCONTI"),     // contratti
        };

        // Built fresh for every row and never changed after construction.
        var byKord = new Dictionary<int, string>();
        foreach (var (kord, col) in map)
        {
            // A null or absent column leaves no entry for that kind rather than storing a colour.
            int? c = row.Integer(col);
            // The stored value is a Delphi colour integer; ColorUtil turns it into the hex string
            // the UI paints.
            if (c is not null) byKord[kord] = Syrilio.Common.ColorUtil.DelphiIntToHex(c.Value);
        }

        // ClsParametri.Open reads ORARIO_INIZIO/ORARIO_FINE as DaysFloat. They
        // are times-of-day stored as a fraction (0.29166 = 07:00, 0.83333 =
        // 20:00) and we expose them to the UI as integer hours — same shape the
        // SlotSlider Hour field expects. Default is the 07–20 window when the
        // columns haven't been populated.
        int startHour = (int)Math.Round((row.Dbl("ORARIO_INIZIO") ?? 0.29166) * 24);
        // 0.83333 × 24 = 19.99992, rounded to 20; nothing checks that the end stays after the
        // start.
        int endHour   = (int)Math.Round((row.Dbl("ORARIO_FINE")   ?? 0.83333) * 24);

        return new CalendarPalette(byKord, startHour, endHour);
    }

    /// <summary>
    /// Opens and disposes its own connection for each call, so every call re-reads the table.
    /// </summary>
    public static CalendarPalette Load(IDbConnectionFactory db)
    {
        using var conn = db.Create();
        // SELECT TOP 1 * — DIS_PARAMETRI normally has one row keyed by id.
        var row = conn.QueryFirstOrDefault(Sql);
        // An empty dictionary takes every default in FromRow: grey for each kind and hours 7 to
        // 20.
        if (row is null)
        {
            // With no DIS_PARAMETRI row, ClsParametri.Open leaves StrToInt('0')=0
            // (black) in every field, which makes the whole calendar unreadable.
            // Keep the sensible grey-500 fallback (ColorForKord) so events stay
            // visible until the parameter row exists.
            return FromRow(new Dictionary<string, object?>());
        }

        // Same case-insensitive FromRow(IDictionary<string,object?>) the
        // Disparametri service uses — keeps Calendar and Preferenze UI in sync.
        return FromRow(((IDictionary<string, object>)row).AsDict());
    }
}
