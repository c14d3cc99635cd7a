using System.Data;
using System.Net;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Evento.Domain;

namespace Syrilio.Calendar;

/// <summary>
/// The outcome of the repository-side facts that only become known
/// INSIDE the move transaction: which user OWNS the impegno (for the
/// personal-calendar / own-tasks gate) and the impegno identity to probe
/// the notification queue with.
/// </summary>
public sealed record MoveOutcome(int? Owner, int? TargetKord, long? TargetId);

/// <summary>
/// The move path of the agenda: re-dated / re-timed assignments of the
/// task-agenda kinds.
/// </summary>
public sealed partial class CalendarMoveRepository {
    private readonly IDbConnectionFactory _db;

    public CalendarMoveRepository(IDbConnectionFactory db) => _db = db;

    /// <summary>
    /// Re-queues an already-SENT e-mail alert of a moved impegno.
    /// </summary>
    private const string NtfResync = """
        UPDATE NTF_STATUS SET STATUS = 4
        WHERE NOTIFICATION_TYPE = 'E' AND ID_RECIPIENT IN
              (SELECT ID_RECIPIENT FROM NTF_RECIPIENTS
               WHERE KORD_APP = @kord AND MAIN_ID = @mainId AND DETAIL_ID = @detailId)
        """;

    /// <summary>
    /// The MOVE path: re-dates / re-times a task-agenda impegno inside one
    /// transaction, committed only when the move succeeds. The delta and
    /// re-auth rules live in the PURE <see cref="ImpegnoMoveRules"/> —
    /// only the stateful reads and the write stay here.
    /// </summary>
    public MoveOutcome Move(string kind, long id, MoveRequest req,
                            string? etag, int userId,
                            Func<int?, int, bool> mayWrite,
                            Func<IReadOnlyCollection<int>, bool> mayWriteMemo, bool allProjectActivities)
    {
        // The connection is opened by hand before BeginTransaction, because Dapper opens it only
        // per call and a transaction needs an open connection.
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // Every branch may throw before Commit; disposing the uncommitted transaction then rolls
        // back any write, so a rejected move changes nothing.
        var outcome = kind switch
        {
            "eventi-disp" => MoveDisposizione(conn, tx, id, req, etag, userId, mayWrite),
            "promemoria"  => MovePromemoria(conn, tx, id, req, etag, userId, mayWrite, mayWriteMemo, memo: false),
            "memo"        => MovePromemoria(conn, tx, id, req, etag, userId, mayWrite, mayWriteMemo, memo: true),
            "prg-attivita" => MoveAttivita(conn, tx, id, req, etag, userId, mayWrite, allProjectActivities),
            _ => throw ApiException.Validation("kind",
                "Questo tipo di impegno non si sposta dal calendario."),
        };
        // Commit is reached only after the chosen branch has returned without throwing.
        tx.Commit();
        return outcome;
    }

    /// <summary>
    /// The task-agenda PRG_ATTIVITA move (a project activity): re-dates
    /// and re-times the row and recomputes its hours.
    /// </summary>
    private MoveOutcome MoveAttivita(IDbConnection conn, IDbTransaction tx, long id,
                                     MoveRequest req, string? etag, int userId,
                                     Func<int?, int, bool> mayWrite, bool all)
    {
        // Passing the transaction here makes the read of owner, times and limits part of the same
        // transaction as the later UPDATE.
        var a = Row(conn, tx, """
            SELECT PA.ID_PROGETTO, PA.DATA_ATTIVITA, PA.ORA_INIZIO, PA.ORA_FINE, PA.PROGRAMMATA,
                   VUD.ID_UTENTE AS OWNER,
                   CASE WHEN PF.ID_FASE IS NULL THEN 1
                        WHEN PF.DATA_FINE IS NULL THEN 1 ELSE 0 END AS FASE_APERTA,
                   (SELECT TOP 1 ATTIVITA_MAX_ORE FROM PRG_PARAMETRI) AS MAX_ORE
            FROM PRG_ATTIVITA PA
            LEFT JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = PA.ID_DIPENDENTE
            LEFT JOIN PRG_FASI PF ON PF.ID_FASE = PA.ID_FASE
            WHERE PA.ID_ATTIVITA = @id
            """, id);
        var owner = Cols.Integer(a, "OWNER");
        // The order is permission, then ETag, then rules: a forbidden caller gets 403 even when
        // its snapshot is stale. The right on all project activities passes any of them, and the
        // project's responsible counts as an owner.
        if (!all) Authorise(owner, 38, (o, kord) => mayWrite(o, kord) || (mayWrite(userId, kord)
            && conn.QueryFirstOrDefault<int?>("SELECT ID_RESPONSABILE FROM PRG_PROGETTI WHERE ID_PROGETTO = @progetto",
                new { progetto = Cols.Integer(a, "ID_PROGETTO") }, tx) == userId));
        RequireEtag(etag, ImpegnoEtags.PrgAttivita(
            Cols.Dt(a, "DATA_ATTIVITA"), Cols.Dbl(a, "ORA_INIZIO"),
            Cols.Dbl(a, "ORA_FINE"), Cols.Str(a, "PROGRAMMATA")));
        var max = Cols.Dbl(a, "MAX_ORE");
        // A limit of zero or less, or a null one, is passed as null, so in that case no hour cap
        // is given to the rules.
        Apply(req, new MoveFacts(
            Closed: false,
            Recurring: false,
            Programmata: string.Equals(Cols.Str(a, "PROGRAMMATA")?.Trim(), "Y",
                StringComparison.OrdinalIgnoreCase),
            PhaseOpen: Cols.IntOr(a, "FASE_APERTA", 1) == 1,
            NotBefore: null, LinearWorkflow: false,
            MaxOre: max > 0 ? max : null));
        // Date and times are written as separate columns; start and end are stored as fractions of
        // a day, and ORE as the rounded span.
        conn.Execute("""
            UPDATE PRG_ATTIVITA
               SET DATA_ATTIVITA = @date, ORA_INIZIO = @start, ORA_FINE = @end, ORE = @ore,
                   DATA_ULTIMA_MOD = GETDATE(), ID_UTENTE_ULT_MOD = @userId
             WHERE ID_ATTIVITA = @id
            """, new
        {
            id, date = req.Start.Date,
            start = TimeUtil.FractionOfDay(req.Start),
            end = TimeUtil.FractionOfDay(req.End),
            ore = Hours(req), userId,
        }, tx);
        // The activity's project id is returned as TargetId, with kind code 38, and these are used
        // to probe notifications.
        return new MoveOutcome(owner, 38, Cols.IntOr(a, "ID_PROGETTO", 0));
    }

    private static IDictionary<string, object?> Row(IDbConnection conn, IDbTransaction tx,
                                                    string sql, long id)
    {
        // Zero rows gives 404; when there are several rows only the first is used.
        object row = conn.Query(sql, new { id }, tx).FirstOrDefault()
                  ?? throw ApiException.NotFound(
                      "Impegno inesistente o non più disponibile.");
        return ((IDictionary<string, object?>)row).AsDict();
    }

    /// <summary>
    /// The method's own gate: a caller who may not write the impegno →
    /// Forbidden.
    /// </summary>
    private static void Authorise(int? owner, int kord, Func<int?, int, bool> mayWrite)
    {
        if (!mayWrite(owner, kord))
            throw new ApiException(HttpStatusCode.Forbidden, "FORBIDDEN",
                "Non sei autorizzato a modificare questo impegno.");
    }

    /// <summary>
    /// The open-the-editor snapshot read as an If-Match ETag: the
    /// PRG_ATTIVITA write-through stamps NOTHING, so without this guard a
    /// parallel write would be silently clobbered.
    /// </summary>
    private static void RequireEtag(string? sent, string current)
    {
        // The comparison is ordinal and exact; a null ETag never matches a non-null current stamp,
        // so a request with no If-Match always conflicts.
        if (string.Equals(sent, current, StringComparison.Ordinal)) return;
        throw new ApiException(HttpStatusCode.Conflict, "CONFLICT",
            "L'impegno è stato modificato da un altro utente: ricarica il calendario.");
    }

    /// <summary>
    /// Applies the pure <see cref="ImpegnoMoveRules.Reject"/> verdict:
    /// every FAIL becomes a typed error, so the transaction opened here
    /// is rolled back.
    /// </summary>
    private static void Apply(MoveRequest req, MoveFacts facts)
    {
        var reject = ImpegnoMoveRules.Reject(req, facts);
        if (reject is null) return;
        // Only this code becomes a 409 that carries the code itself, so the client can ask for
        // confirmation; every other rejection is a validation error on "start".
        if (reject == "CONFIRM_LINEAR_WORKFLOW")
            throw new ApiException(HttpStatusCode.Conflict, reject, reject);
        throw ApiException.Validation("start", reject);
    }

    /// <summary>
    /// The hours are rounded to 2 decimals, e.g. a move from 09:00 to 10:20 gives 1.33; the value
    /// is negative if End comes before Start.
    /// </summary>
    private static double Hours(MoveRequest req) =>
        Math.Round((req.End - req.Start).TotalHours, 2);

    /// <summary>
    /// When IS_FUNCTION is 'Y', the owner is resolved through the function's employee; the event
    /// must also pass the RowVisible filter.
    /// </summary>
    internal static readonly string DisposizioneRowSql = $"""
            SELECT EA.ID_EVENTO, EA.DATA_PREVISTA, EA.ORA_PREVISTA, EA.ORARIO_FINE, EA.DATA_EFFETTIVA,
                   ETE.DATA_EVENTO, ETE.WORKFLOW_TYPE,
                   CASE WHEN EA.IS_FUNCTION = 'N' THEN VUD.ID_UTENTE ELSE VUD1.ID_UTENTE END AS OWNER
            FROM EVA_ATTIVITA EA
            INNER JOIN EVA_TESTATA_EVENTO ETE ON ETE.ID_EVENTO = EA.ID_EVENTO
            LEFT JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = EA.ID_RESP_ATTIVITA AND EA.IS_FUNCTION = 'N'
            LEFT JOIN MSQ_PERS_FUNZIONI MPF ON EA.IS_FUNCTION = 'Y' AND MPF.ID_FUNZIONE = EA.ID_RESP_ATTIVITA
            LEFT JOIN V_UTENTI_DIPENDENTI VUD1 ON VUD1.ID_DIPENDENTE = MPF.ID_DIPENDENTE
            WHERE EA.ID_ATTIVITA = @id AND {HiddenClass.RowVisible("ETE")}
            """;

    internal static readonly string PromemoriaRowSql = $"""
            SELECT DP.KORD_APP, DP.ID_ITEM, DP.DATA_INIZIO_PROMEMORIA, DP.DATA_FINE_PROMEMORIA,
                   DP.ORARIO_INIZIO, DP.ORARIO_FINE, DP.DATA_CHIUSURA, DP.OPTIONS_DISP, DP.RECCURENCE_INFO,
                   CASE WHEN DP.KORD_APP = 43 THEN MR.ID_UTENTE ELSE VUD.ID_UTENTE END AS OWNER
            FROM DIS_PROMEMORIA DP
            LEFT JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = DP.ID_ESECUTORE
            LEFT JOIN MEM_RESOURCES MR ON DP.KORD_APP = 43 AND MR.ID_PROMEMORIA = DP.ID_PROMEMORIA
            LEFT JOIN EVA_TESTATA_EVENTO ETE ON DP.KORD_APP = 14 AND ETE.ID_EVENTO = DP.ID_ITEM
            WHERE DP.ID_PROMEMORIA = @id AND {HiddenClass.RowVisible("ETE")}
            """;
}
