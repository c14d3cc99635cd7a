/*
 * Builds and runs the SQL for event notifications. It selects activities flagged NOTIFICA 'Y'
 * whose event has a KORD_APP 7 reference to a person in PER_ANAGRAFICA. The person join is inner
 * and runs per reference, so one activity yields one row per referenced person, and the user
 * filter works on that person's user. Query appends the planned-date window, the open/closed
 * options and the users, then maps each row as it stands; this source has no overdue list.
 */
using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Calendar;

/// <summary>
/// Notifications in the user's calendar: activities flagged for notification of events that reference the
/// user (reference type with KORD_APP 7), unless the user is the activity's executor, directly or through
/// one of his functions.
/// </summary>
public sealed partial class EventiNotificheSource(CalendarPalette palette) : IImpegnoSource
{
    private readonly CalendarPalette _palette = palette;

    public int EventType => 2;
    public string Kind => "eventi-notifica";

    /// <summary>
    /// Reads VUD, MF1, PA2 and ETI, which only GridJoins provides, so Build adds both together. It
    /// must stay declared above Base and Grid, because static initialisers run in textual order.
    /// </summary>
    private static readonly string GridColumns = $"""
        , {ScadutiSql.GridExtras("EA.DATA_EFFETTIVA", "EA.DESCR_ATTIVITA")},
               {ScadutiSql.UserName("PA.ID_UTENTE")} AS DESCR_RESPONSABILE,
               CASE WHEN EA.IS_FUNCTION = 'N' THEN VUD.DESCR_DIPENDENTE ELSE MF1.COD_FUNZIONE END AS DESCR_ESECUTORE,
               PA2.COGNOME + ' ' + PA2.NOME AS PROPOSEDBY,
               {ScadutiSql.Rif("ETE.DESCR_TITOLO", "ETE.NRO_EVENTO")},
               ECE.DESCR_CLASSE + ' ' + ECE.DESCR_AMBITO + ' ' + EAE.DESCR_AMBITO AS TIPO_ITEM,
               {ScadutiSql.StatoEvento("ETE.ID_STATO_EVENTO")} AS STATO_ITEM,
               ETI.DESCR_TIPOLOGIA AS DESCR_ITEM, ETA.DESCR_TIPO_ATTIVITA AS DESCR_TIPO_PROMEMORIA
        """;
    /// <summary>
    /// ExecutorExcluded keeps activities that have no executor. It drops direct assignments to the
    /// referenced person, and function assignments whose function that person carries in
    /// MSQ_PERS_FUNZIONI. The WHERE already holds conditions, so each appended filter starts with
    /// AND.
    /// </summary>
    internal static readonly string Base = Build(false);
    private static readonly string Grid = Build(true);

    // The referenced person must not be the activity's executor, neither directly nor through a function.
    private const string ExecutorExcluded = """

          AND (EA.ID_RESP_ATTIVITA IS NULL OR EA.IS_FUNCTION = 'Y' OR PA.ID_DIPENDENTE <> EA.ID_RESP_ATTIVITA)
          AND NOT EXISTS (SELECT 1 FROM MSQ_PERS_FUNZIONI MPFX
                          WHERE EA.IS_FUNCTION = 'Y' AND MPFX.ID_FUNZIONE = EA.ID_RESP_ATTIVITA
                            AND MPFX.ID_DIPENDENTE = PA.ID_DIPENDENTE)
        """;

    // ICONA 17 for open notifications, 19 for the ones already carried out.
    private static string Build(bool grid) => $"""

        SELECT EA.ID_ATTIVITA, EA.ID_EVENTO, EA.DESCR_ATTIVITA, EA.DATA_PREVISTA, EA.DATA_EFFETTIVA,
               ETE.NRO_EVENTO, ETA.DESCR_TIPO_ATTIVITA,
               EA.ORA_PREVISTA, EA.ORARIO_FINE,
               ISNULL(PA.ID_UTENTE, 0) AS ID_UTENTE_INS,
               CASE WHEN EA.DATA_EFFETTIVA IS NULL THEN 17 ELSE 19 END AS ICONA,
               {EventColor.Projection}{(grid ? GridColumns : "")}
        FROM EVA_ATTIVITA EA
        INNER JOIN EVA_TESTATA_EVENTO ETE ON ETE.ID_EVENTO = EA.ID_EVENTO
        LEFT OUTER JOIN EVA_TIPI_ATTIVITA ETA ON ETA.ID_TIPO_ATTIVITA = EA.ID_TIPO_ATTIVITA
        {EventColor.Join}
        INNER JOIN EVA_REFERENCES ER ON ER.ID_EVENTO = ETE.ID_EVENTO
        INNER JOIN EVA_REFERENCE_TYPES ERT ON ERT.ID_EVA_REFERENCE_TYPES = ER.ID_EVA_REFERENCE_TYPES
        INNER JOIN PER_ANAGRAFICA PA ON PA.ID_DIPENDENTE = ER.ID_FOR_ALL{(grid ? GridJoins : "")}
        WHERE ISNULL(EA.NOTIFICA, 'N') = 'Y' AND ERT.KORD_APP = 7{ExecutorExcluded}
        """;

    // Joins needed by the grid columns.
    private const string GridJoins = """

        LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = EA.ID_RESP_ATTIVITA AND EA.IS_FUNCTION = 'N'
        LEFT OUTER JOIN MSQ_FUNZIONI MF1 ON EA.IS_FUNCTION = 'Y' AND MF1.ID_FUNZIONE = EA.ID_RESP_ATTIVITA
        LEFT OUTER JOIN PER_ANAGRAFICA PA2 ON PA2.ID_DIPENDENTE = ETE.ID_DIP_AVVIO
        LEFT OUTER JOIN EVA_TIPOLOGIE_EVENTO ETI ON ETI.ID_TIPOLOGIA = ETE.ID_TIPOLOGIA
        """;

    /// <summary>
    /// An empty list adds no restriction, so notifications for every referenced user come back.
    /// </summary>
    private static string UserFilter(IReadOnlyCollection<int> u) => u.Count == 0 ? "" : " AND PA.ID_UTENTE IN @users";

    // Notifications planned in [from, to), filtered by the open/closed options and the referenced users.
    public IEnumerable<Impegno> Query(IDbConnection conn, DateTime from, DateTime to,
        IReadOnlyCollection<int> users, CalendarOptions options, bool grid = false)
    {
        var sql = grid ? Grid : Base;
        var src = options.EventiNotifica;
        // A hidden source returns an empty list without touching the database.
        if (!src.Show) return [];
        // Half-open window [from, to); the open/closed options are applied to DATA_EFFETTIVA.
        sql += " AND EA.DATA_PREVISTA < @to AND EA.DATA_PREVISTA >= @from"
             + OptionSql.OpenClosed(src.Aperte, src.Chiuse, "EA.DATA_EFFETTIVA")
             + UserFilter(users);
        // Each Dapper row is read as a column dictionary and mapped with no deduplication, so an
        // activity that references two of the users gives two mapped rows.
        return conn.Query(sql, new { from, to, users })
            .Select(r => Map(DapperExtensions.AsDict((IDictionary<string, object?>)r)));
    }

    // Notifications have no overdue list.
    public IEnumerable<Impegno> QueryScaduti(IDbConnection conn, DateTime today,
        IReadOnlyCollection<int> users, CalendarOptions options) => [];
}
