/*
 * Moves a calendar card to a new time inside the caller's transaction: one path handles an event
 * disposition (EVA_ATTIVITA), the other a promemoria or memo (DIS_PROMEMORIA). Each path runs in
 * the same order. It reads the row, authorises the caller, checks the card's etag against the
 * stored values, passes the row's facts and the request to the move rules, then writes the new
 * times. It then resyncs notifications and returns the owner, module kord and target id.
 */
using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Calendar;

/// <summary>
/// The move of the event dispositions and of the promemoria/memo rows (DIS_PROMEMORIA).
/// </summary>
public sealed partial class CalendarMoveRepository {
    /// <summary>
    /// Re-dates and re-times an EVA_ATTIVITA row; the event's date and linear workflow feed the
    /// rules, and an already sent e-mail alert of the disposition is queued again.
    /// </summary>
    private MoveOutcome MoveDisposizione(IDbConnection conn, IDbTransaction tx, long id,
                                         MoveRequest req, string? etag, int userId,
                                         Func<int?, int, bool> mayWrite)
    {
        // The row carries the event columns used below: DATA_EVENTO, WORKFLOW_TYPE and ID_EVENTO.
        var a = Row(conn, tx, DisposizioneRowSql, id);
        var owner = Cols.Integer(a, "OWNER");
        // A function's disposition has a card for each holder in the event's company; any of them counts.
        Authorise(owner, 14, (o, kord) => mayWrite(o, kord) || conn.Query<int>("""
            SELECT VUD.ID_UTENTE FROM EVA_ATTIVITA EA
            INNER JOIN EVA_TESTATA_EVENTO ETE ON ETE.ID_EVENTO = EA.ID_EVENTO
            INNER JOIN MSQ_PERS_FUNZIONI MPF ON MPF.ID_FUNZIONE = EA.ID_RESP_ATTIVITA
                                            AND (MPF.PROF_ID = ETE.PROF_ID OR ETE.PROF_ID IS NULL)
            INNER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = MPF.ID_DIPENDENTE
            WHERE EA.ID_ATTIVITA = @id AND EA.IS_FUNCTION = 'Y' AND VUD.ID_UTENTE IS NOT NULL
            """, new { id }, tx).Any(holder => mayWrite(holder, kord)));
        // The etag is built from the same four columns as EventiDisposizioniSource.Map, so it
        // matches only while the row is unchanged since the card was read.
        RequireEtag(etag, ImpegnoEtags.EventiDisp(
            Cols.Dt(a, "DATA_PREVISTA"), Cols.Dbl(a, "ORA_PREVISTA"),
            Cols.Dbl(a, "ORARIO_FINE"), Cols.Dt(a, "DATA_EFFETTIVA")));
        // A disposition can't be moved before its event's date, and it counts as closed once
        // DATA_EFFETTIVA is set; a WORKFLOW_TYPE such as " l " still counts as linear after the
        // trim and the case-insensitive compare.
        Apply(req, new MoveFacts(
            Closed: Cols.Dt(a, "DATA_EFFETTIVA") is not null,
            Recurring: false, Programmata: true, PhaseOpen: true,
            NotBefore: Cols.Dt(a, "DATA_EVENTO"),
            LinearWorkflow: string.Equals(Cols.Str(a, "WORKFLOW_TYPE")?.Trim(), "L", StringComparison.OrdinalIgnoreCase),
            MaxOre: null));
        // DATA_PREVISTA keeps only the day, while the start and end times go into their own
        // columns through TimeUtil.FractionOfDay.
        conn.Execute("""
            UPDATE EVA_ATTIVITA
               SET DATA_PREVISTA = @date, ORA_PREVISTA = @start, ORARIO_FINE = @end
             WHERE ID_ATTIVITA = @id
            """, new
        {
            id, date = req.Start.Date,
            start = TimeUtil.FractionOfDay(req.Start),
            end = TimeUtil.FractionOfDay(req.End),
        }, tx);
        // A row without ID_EVENTO yields 0, which is then used both for the resync and for the
        // outcome's target.
        var evento = Cols.IntOr(a, "ID_EVENTO", 0);
        conn.Execute(NtfResync, new { kord = 14, mainId = evento, detailId = id }, tx);
        // Dispositions always report kord 14, whatever the row holds.
        return new MoveOutcome(owner, 14, evento);
    }

    /// <summary>
    /// Re-dates a promemoria (start/end and their day fractions) or a memo (start/end only; a
    /// recurring memo is refused by the rules).
    /// </summary>
    private MoveOutcome MovePromemoria(IDbConnection conn, IDbTransaction tx, long id,
                                       MoveRequest req, string? etag, int userId,
                                       Func<int?, int, bool> mayWrite,
                                       Func<IReadOnlyCollection<int>, bool> mayWriteMemo, bool memo)
    {
        var p = Row(conn, tx, PromemoriaRowSql, id);
        var owner = Cols.Integer(p, "OWNER");
        // A missing KORD_APP becomes 0, which then drives authorisation, the resync and the
        // outcome.
        var kord = Cols.IntOr(p, "KORD_APP", 0);
        // A memo is gated on all its recipients (MEM_RESOURCES), as its card is.
        Authorise(owner, kord, memo ? (_, _) => mayWriteMemo(conn.Query<int>(
            "SELECT ID_UTENTE FROM MEM_RESOURCES WHERE ID_PROMEMORIA = @id", new { id }, tx).ToList()) : mayWrite);
        // The blob is null when the column is absent or isn't a byte array; only a non-empty blob
        // marks the row as recurring.
        var blob = p.TryGetValue("RECCURENCE_INFO", out var b) ? b as byte[] : null;
        // A memo's etag also covers OPTIONS_DISP and the recurrence rule; a promemoria's etag uses
        // the same columns as PromemoriaSource.Map.
        RequireEtag(etag, memo
            ? ImpegnoEtags.Memo(Cols.Dt(p, "DATA_INIZIO_PROMEMORIA"), Cols.Dt(p, "DATA_FINE_PROMEMORIA"),
                Cols.Integer(p, "OPTIONS_DISP"), RecurrenceBlob.ToRRule(blob))
            : ImpegnoEtags.Promemoria(Cols.Dt(p, "DATA_INIZIO_PROMEMORIA"), Cols.Dt(p, "DATA_FINE_PROMEMORIA"),
                Cols.Dbl(p, "ORARIO_INIZIO"), Cols.Dbl(p, "ORARIO_FINE"), Cols.Dt(p, "DATA_CHIUSURA")));
        Apply(req, new MoveFacts(
            Closed: Cols.Dt(p, "DATA_CHIUSURA") is not null,
            Recurring: blob is { Length: > 0 },
            Programmata: true, PhaseOpen: true, NotBefore: null, LinearWorkflow: false, MaxOre: null));
        // Both updates store the full start and end date-times and stamp the last-modified user;
        // only the promemoria update also rewrites ORARIO_INIZIO and ORARIO_FINE.
        conn.Execute(memo
            ? """
              UPDATE DIS_PROMEMORIA
                 SET DATA_INIZIO_PROMEMORIA = @start, DATA_FINE_PROMEMORIA = @end,
                     DATA_ULTIMA_MOD = GETDATE(), ID_UTENTE_ULT_MOD = @userId
               WHERE ID_PROMEMORIA = @id
              """
            : """
              UPDATE DIS_PROMEMORIA
                 SET DATA_INIZIO_PROMEMORIA = @start, DATA_FINE_PROMEMORIA = @end,
                     ORARIO_INIZIO = @oraInizio, ORARIO_FINE = @oraFine,
                     DATA_ULTIMA_MOD = GETDATE(), ID_UTENTE_ULT_MOD = @userId
               WHERE ID_PROMEMORIA = @id
              """, new
        {
            id, start = req.Start, end = req.End,
            oraInizio = TimeUtil.FractionOfDay(req.Start), oraFine = TimeUtil.FractionOfDay(req.End), userId,
        }, tx);
        // A missing ID_ITEM falls back to 0.
        var item = Cols.IntOr(p, "ID_ITEM", 0);
        // Memos skip the notification resync; promemoria resync under their own kord and linked
        // item.
        if (!memo) conn.Execute(NtfResync, new { kord, mainId = item, detailId = id }, tx);
        return new MoveOutcome(owner, kord, item);
    }
}
