using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Progetti;

namespace Syrilio.Calendar;

/// <summary>
/// The project-phase (fasi) rows showing on the Gantt panel of the
/// dashboard agenda from one SQL read.
/// </summary>
/// <remarks>
/// Only open fasi of open projects, flagged to show in the Gantt and
/// with a planned start date, whose responsabile is one of the selected
/// users.
/// </remarks>
public class CalendarGanttRepository {
    private readonly IDbConnectionFactory _db;

    /// <summary>Individuation: open project · open fase · showable in
    /// Gantt · dated.</summary>
    private const string Sql = """
        SELECT PF.ID_FASE, PF.ID_TIPO_FASE, PF.COD_FASE, PF.SEQUENZA, PF.DESCR_FASE,
               PF.DATA_INIZIO_PREV, PF.DATA_FINE_PREV, PF.PERC_AVANZAMENTO,
               PTF.DESCR_TIPO_FASE AS DESCRIZIONE_TIPO_FASE,
               PP.ID_PROGETTO, PP.COD_PROGETTO, PP.DESCR_PROGETTO,
               LTRIM(RTRIM(ISNULL(PR.COGNOME,'') + ' ' + ISNULL(PR.NOME,''))) AS RESPONSABILE,
               -- The PROJECT's own responsabile — an UTENTE id (the fase's is a DIPENDENTE id), which is
               -- why the client can compare it straight with the picked users.
               PP.ID_RESPONSABILE AS ID_RESP_PROGETTO,
               VUD.DESCR_DIPENDENTE AS RESP_PROGETTO,
               -- The project's OWN planned span: the summary bar is that, not the min/max of whichever
               -- fasi survived the filter.
               PP.DATA_INIZIO_PREV AS PRG_INIZIO_PREV, PP.DATA_FINE_PREV AS PRG_FINE_PREV,
               PTP.DESCR_TIPO_PROGETTO AS TIPO_PROGETTO
        FROM PRG_FASI PF
          INNER JOIN PRG_PROGETTI PP ON PP.ID_PROGETTO = PF.ID_PROGETTO
          LEFT OUTER JOIN PRG_TIPI_FASE PTF ON PTF.ID_TIPO_FASE = PF.ID_TIPO_FASE
          LEFT OUTER JOIN PER_ANAGRAFICA PR ON PR.ID_DIPENDENTE = PF.ID_RESPONSABILE
          LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_UTENTE = PP.ID_RESPONSABILE
          LEFT OUTER JOIN PRG_TIPI_PROGETTO PTP ON PTP.ID_TIPO_PROGETTO = PP.ID_TIPO_PROGETTO
        WHERE PP.DATA_FINE IS NULL
          AND PF.DATA_FINE IS NULL
          AND PF.VISUALIZZA_GANTT = 'Y'
          AND PF.DATA_INIZIO_PREV IS NOT NULL
          AND PF.ID_RESPONSABILE IN (SELECT PA.ID_DIPENDENTE FROM PER_ANAGRAFICA PA WHERE PA.ID_UTENTE IN @userIds)
          AND (@to IS NULL OR PF.DATA_INIZIO_PREV <= @to)
          AND (@from IS NULL OR ISNULL(PF.DATA_FINE_PREV, PF.DATA_INIZIO_PREV) >= @from)
          -- Free text over what the list column actually shows: the fase (codice + descrizione) AND
          -- its project, so searching a project keeps its fasi instead of emptying the view.
          AND (@testo IS NULL OR
               ISNULL(PF.COD_FASE,'') + ' ' + ISNULL(PF.DESCR_FASE,'') + ' ' +
               ISNULL(PP.COD_PROGETTO,'') + ' ' + ISNULL(PP.DESCR_PROGETTO,'') LIKE @testo)
          -- Tipo matches EITHER side, mirroring the column: tipo fase on a fase row, tipo progetto on
          -- the project row.
          AND (@tipo IS NULL OR ISNULL(PTF.DESCR_TIPO_FASE,'') LIKE @tipo
                             OR ISNULL(PTP.DESCR_TIPO_PROGETTO,'') LIKE @tipo)
        ORDER BY PP.COD_PROGETTO, PP.ID_PROGETTO, PF.SEQUENZA, PF.ID_FASE
        """;

    public CalendarGanttRepository(IDbConnectionFactory db) => _db = db;

    /// <summary>
    /// Gantt phase rows for the SELECTED users ONLY — the fasi whose resource is one of them. No
    /// membership widening.
    /// </summary>
    public virtual IReadOnlyList<CalendarGanttFase> ForUsers(CalendarGanttFilter filter)
    {
        // Filter values go in as query parameters; Dapper expands the UserIds list into the IN
        // (@userIds) clause, and a null From, To, Testo or Tipo disables that condition in the
        // SQL.
        using var conn = _db.Create();
        // Testo and Tipo are matched with LIKE as given, so any wildcards come from the caller;
        // rows arrive ordered by project code, project id, sequence and fase id, and that order is
        // kept.
        return conn.Query(Sql, new { userIds = filter.UserIds, from = filter.From, to = filter.To, testo = filter.Testo, tipo = filter.Tipo })
            .Select(row => Map(((IDictionary<string, object?>)row).AsDict()))
            .ToList();
    }

    /// <summary>
    /// Binds one <c>PRG_FASI ⋈ PRG_PROGETTI ⋈ PRG_TIPI_FASE</c> row to a
    /// Gantt fase.
    /// </summary>
    public static CalendarGanttFase Map(IDictionary<string, object?> r)
    {
        // Missing text columns are concatenated and then trimmed, so a project with no code gets a
        // description with no leading space.
        var projectCode = Cols.Str(r, "COD_PROGETTO");
        var projectDescr = Cols.Str(r, "DESCR_PROGETTO");
        // RESPONSABILE is built from blank-padded names in SQL, so a fase with no matching person
        // gives an empty string, and that becomes null here.
        var responsabile = Cols.Str(r, "RESPONSABILE");
        var respProgetto = Cols.Str(r, "RESP_PROGETTO");
        // IdFase and IdProgetto fall back to 0 and PercAvanzamento to 0 when the column is null; the start and
        // finish values go through IsoDateTime, and an absent key is passed as null.
        return new CalendarGanttFase(
            IdFase: Cols.IntOr(r, "ID_FASE", 0),
            Fase: FaseLabel.Compose(
                Cols.Str(r, "COD_FASE"),
                Cols.Integer(r, "SEQUENZA"),
                Cols.Str(r, "DESCRIZIONE_TIPO_FASE"),
                Cols.Str(r, "DESCR_FASE"),
                Cols.Integer(r, "ID_TIPO_FASE") is null),
            IdProgetto: Cols.IntOr(r, "ID_PROGETTO", 0),
            Progetto: (projectCode + " " + projectDescr).Trim(),
            DataInizioPrev: IsoDateTime.FromDbValue(r.TryGetValue("DATA_INIZIO_PREV", out var i) ? i : null),
            DataFinePrev: IsoDateTime.FromDbValue(r.TryGetValue("DATA_FINE_PREV", out var f) ? f : null),
            PercAvanzamento: Cols.IntOr(r, "PERC_AVANZAMENTO", 0),
            Responsabile: string.IsNullOrWhiteSpace(responsabile) ? null : responsabile,
            IdResponsabileProgetto: Cols.Integer(r, "ID_RESP_PROGETTO"),
            ResponsabileProgetto: string.IsNullOrWhiteSpace(respProgetto) ? null : respProgetto,
            ProgettoInizioPrev: IsoDateTime.FromDbValue(r.TryGetValue("PRG_INIZIO_PREV", out var pi) ? pi : null),
            ProgettoFinePrev: IsoDateTime.FromDbValue(r.TryGetValue("PRG_FINE_PREV", out var pf) ? pf : null),
            Tipo: Cols.Str(r, "DESCRIZIONE_TIPO_FASE"),
            TipoProgetto: Cols.Str(r, "TIPO_PROGETTO"));
    }
}
