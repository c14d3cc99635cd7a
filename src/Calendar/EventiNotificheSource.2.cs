/*
 * Lists notification activities as calendar items: it selects event activities flagged NOTIFICA =
 * 'Y' whose event references a person through a reference type with KORD_APP 7, skipping that
 * person when they are the activity's responsible. Query narrows Base by the date window, the
 * open/closed options and the recipient users, then maps each row; QueryScaduti returns nothing.
 */
using System.Data;
using Dapper;
using Syrilio.Config;

namespace Syrilio.Calendar;

// Notification events; Delphi EVENTINOTIFICHE.
public sealed partial class EventiNotificheSource(CalendarPalette palette) : IImpegnoSource
{
    private readonly CalendarPalette _palette = palette;

    /// <summary>
    /// The joins give one row per referenced person, so one activity can yield several items, one
    /// per recipient; a person without a user id reports 0.
    /// </summary>
    internal static readonly string Base = $"""

        SELECT EA.ID_ATTIVITA, EA.ID_EVENTO, EA.DESCR_ATTIVITA, EA.DATA_PREVISTA, EA.DATA_EFFETTIVA,
               EA.ORA_PREVISTA, EA.ORARIO_FINE,
               ISNULL(PA.ID_UTENTE, 0) AS ID_UTENTE_INS,
               CASE WHEN EA.DATA_EFFETTIVA IS NULL THEN 17 ELSE 19 END AS ICONA,
               CASE WHEN ECE.OPZIONI_COLORE = 'C' THEN ECE.COLORE WHEN ECE.OPZIONI_COLORE = 'A' THEN EAE.COLORE END AS COLORE
        FROM EVA_ATTIVITA EA
        INNER JOIN EVA_TESTATA_EVENTO ETE ON ETE.ID_EVENTO = EA.ID_EVENTO
        {EventColor.Join}
        INNER JOIN EVA_REFERENCES ER ON ER.ID_EVENTO = ETE.ID_EVENTO
        INNER JOIN EVA_REFERENCE_TYPES ERT ON ERT.ID_EVA_REFERENCE_TYPES = ER.ID_EVA_REFERENCE_TYPES
        INNER JOIN PER_ANAGRAFICA PA ON PA.ID_DIPENDENTE = ER.ID_FOR_ALL
        WHERE ISNULL(EA.NOTIFICA, 'N') = 'Y' AND ERT.KORD_APP = 7
          AND (EA.ID_RESP_ATTIVITA IS NULL OR PA.ID_DIPENDENTE <> EA.ID_RESP_ATTIVITA)
        """;

    public int EventType => 2;
    public string Kind => "eventi-notifica";

    /// <summary>
    /// An empty user list adds no filter, so every recipient is returned.
    /// </summary>
    private static string UserFilter(IReadOnlyCollection<int> u) => u.Count == 0 ? "" : " AND PA.ID_UTENTE IN @users";

    public IEnumerable<Impegno> Query(IDbConnection conn, DateTime from, DateTime to, IReadOnlyCollection<int> users, CalendarOptions options)
    {
        var opt = options.EventiNotifica;
        // A hidden source returns empty without touching the database.
        if (!opt.Show) return [];
        // The window is half-open: from is included and to is excluded, so Monday 00:00 to the
        // next Monday 00:00 covers exactly seven days.
        var sql = Base + " AND EA.DATA_PREVISTA < @to AND EA.DATA_PREVISTA >= @from" + OptionSql.OpenClosed(opt.Aperte, opt.Chiuse, "EA.DATA_EFFETTIVA") + UserFilter(users);
        return conn.Query(sql, new { from, to, users }).Select(r => Map((Dictionary<string, object?>)((IDictionary<string, object>)r).AsDict()));
    }

    // Notifications never feed the Computer (no ToDo/popup path in Delphi).
    public IEnumerable<Impegno> QueryScaduti(IDbConnection conn, DateTime today, IReadOnlyCollection<int> users, CalendarOptions options)
        => [];
}
