/*
 * Reads and writes project registrations through Dapper: a day's activities, costs and promemoria,
 * the user's own dipendente row, the project/phase picker tree, the phase management list, the
 * phase editor and the user's latest activity. Each method opens and disposes its own connection
 * from the factory, so calls share no connection or transaction state. The picker is built by
 * ProgettiPicker, which can add non-selectable ancestor nodes, and CanRegisterOn rebuilds that
 * same tree to check a write target. FaseEditor loads a phase for editing, and SaveFaseEditor and
 * CloseFase change it inside transactions. Those writes throw ApiException conflicts when the
 * phase row is already closed. UltimaAttivita keeps the last activity's project and phase only
 * when the Within date window holds.
 */
using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Promemoria;

namespace Syrilio.Progetti;

/// Registrazioni progetti (porting RegistrazioneProgetti/).
public class RegistrazioniProgettiRepository
{
    /// <summary>
    /// Connection source for every query here; nothing else is kept between calls.
    /// </summary>
    private readonly IDbConnectionFactory _db;

    /// PRG_ATTIVITA registered on a day, with project, phase, dipendente and tipo attività
    /// descriptions: the user's own rows (as dipendente or as inserting user), or all with tutte.
    private const string SqlAttivitaForDay = @"
        SELECT PA.ID_ATTIVITA, PA.ID_PROGETTO, PA.ID_TIPO_ATTIVITA, PA.DESCR_ATTIVITA, PA.DATA_ATTIVITA,
          PA.ORE, PA.COSTO_ORARIO, PA.ID_DIPENDENTE, PA.ID_FASE, PA.ORA_INIZIO, PA.ORA_FINE,
          PA.PROGRAMMATA, PA.BLOCCO_ORE,
          VUD.DESCR_DIPENDENTE, PTA.DESCR_TIPO_ATTIVITA,
          PF.ID_TIPO_FASE, PF.SEQUENZA, PF.DESCR_FASE, PF.COD_FASE,
          PTF.DESCR_TIPO_FASE AS DESCRIZIONE_TIPO_FASE,
          PP.COD_PROGETTO, PP.DESCR_PROGETTO
        FROM PRG_ATTIVITA PA
          INNER JOIN PRG_PROGETTI PP ON PP.ID_PROGETTO = PA.ID_PROGETTO
          LEFT OUTER JOIN PRG_FASI PF ON PF.ID_FASE = PA.ID_FASE
          LEFT OUTER JOIN PRG_TIPI_FASE PTF ON PTF.ID_TIPO_FASE = PF.ID_TIPO_FASE
          LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = PA.ID_DIPENDENTE
          LEFT OUTER JOIN PRG_TIPI_ATTIVITA PTA ON PTA.ID_TIPO_ATTIVITA = PA.ID_TIPO_ATTIVITA
        WHERE PA.DATA_ATTIVITA = @data
          AND (VUD.ID_UTENTE = @idUtente OR PA.ID_UTENTE_INS = @idUtente OR 1 = @tutte)
        ORDER BY PP.COD_PROGETTO, PA.ID_ATTIVITA";

    /// PRG_COSTI registered on a day, with article, tipo costo, dipendente and phase descriptions;
    /// IMG_STATUS tells whether a photo is attached.
    private const string SqlCostiForDay = @"
        SELECT PC.ID_COSTO, PC.ID_TIPO_COSTO, PC.ID_PROGETTO, PC.ID_FASE, PC.DATA, PC.DESCR_COSTO,
          PC.COD_UM, PC.QTA, PC.PREZZO, PC.ID_ARTICOLO, PC.ID_UTENTE_INS, PC.ID_DIPENDENTE,
          CASE WHEN PC.FOTO IS NULL THEN 0 ELSE 1 END AS IMG_STATUS,
          AA.DESCR_ARTICOLO, PTC.DESCR_TIPO_COSTO,
          VUD.DESCR_DIPENDENTE, PF.ID_TIPO_FASE, PF.SEQUENZA, PF.DESCR_FASE, PF.COD_FASE,
          PTF.DESCR_TIPO_FASE AS DESCRIZIONE_TIPO_FASE,
          PP.COD_PROGETTO, PP.DESCR_PROGETTO
        FROM PRG_COSTI PC
          INNER JOIN PRG_PROGETTI PP ON PP.ID_PROGETTO = PC.ID_PROGETTO
          INNER JOIN PRG_FASI PF ON PF.ID_FASE = PC.ID_FASE
          LEFT OUTER JOIN PRG_TIPI_FASE PTF ON PTF.ID_TIPO_FASE = PF.ID_TIPO_FASE
          LEFT OUTER JOIN ART_ANAGRAFICA AA ON AA.ID_ARTICOLO = PC.ID_ARTICOLO
          LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = PC.ID_DIPENDENTE
          LEFT OUTER JOIN PRG_TIPI_COSTO PTC ON PTC.ID_TIPO_COSTO = PC.ID_TIPO_COSTO
        WHERE PC.DATA = @data
          AND (VUD.ID_UTENTE = @idUtente OR PC.ID_UTENTE_INS = @idUtente OR 1 = @tutte)
        ORDER BY PP.COD_PROGETTO, PC.DATA, PC.ID_COSTO";

    /// Current user as a dipendente, for the picker specialisation. V_UTENTI_DIPENDENTI
    /// carries each dipendente's COSTO_ORARIO.
    private const string SqlMioDipendente = @"
        SELECT ID_DIPENDENTE, DESCR_DIPENDENTE, COSTO_ORARIO
        FROM V_UTENTI_DIPENDENTI WHERE ID_UTENTE = @idUtente";

    /// The selectable project tree the way tipico_progetti_albero.asp frames it: V_PRG_FASI
    /// rows open on the date, in the professionalità scope, for the user's responsibility or
    /// interfacce; {VIS} is replaced with the visibility column of the picker variant.
    private const string SqlProgettiPicker = @"
        SELECT
          VPF.TIPO, VPF.CHIAVE, VPF.ID_PROGETTO, VPF.PADRE, VPF.DESCRIZIONE,
          CASE WHEN VPF.TIPO = 'P' THEN PDF.ID_FASE ELSE VPF.ID_FASE END AS ID_FASE,
          CASE WHEN VPF.TIPO = 'P' THEN PDF.DATA_INIZIO ELSE VPF.DATA_INIZIO END AS DATA_INIZIO,
          CASE WHEN VPF.TIPO = 'P' THEN PDF.DATA_FINE ELSE VPF.DATA_FINE END AS DATA_FINE,
          PP.ID_RESPONSABILE, PP.COD_PROGETTO, PP.DESCR_PROGETTO,
          PTF.DESCR_TIPO_FASE, VPF.SEQUENZA, PF.RIESAME, PF.DESCR_FASE,
          ISNULL(VPI.ID_UTENTE, 0) ID_UTENTE,
          CASE WHEN VPF.TIPO = 'P' THEN PDF.COD_FASE ELSE PF.COD_FASE END AS COD_FASE
        FROM PRG_PROGETTI PP
          INNER JOIN PRG_TIPI_PROGETTO PTP ON PTP.ID_TIPO_PROGETTO = PP.ID_TIPO_PROGETTO
          LEFT OUTER JOIN V_PRG_FASI VPF ON PP.ID_PROGETTO = VPF.ID_PROGETTO
          LEFT OUTER JOIN PRG_FASI PF ON PF.ID_FASE = VPF.ID_FASE
          LEFT OUTER JOIN PRG_FASI PDF ON PDF.ID_PROGETTO = PP.ID_PROGETTO AND PDF.ID_TIPO_FASE IS NULL
          LEFT OUTER JOIN PRG_TIPI_FASE PTF ON PTF.ID_TIPO_FASE = PF.ID_TIPO_FASE
          LEFT OUTER JOIN V_PRG_INTERFACCE VPI ON VPF.ID_PROGETTO = VPI.ID_PROGETTO AND VPI.ID_UTENTE = @idUtente
          LEFT OUTER JOIN PRG_TIPI_PRIORITA PTPR ON PP.ID_TIPO_PRIORITA = PTPR.ID_TIPO_PRIORITA
        WHERE
           ((   (VPF.DATA_INIZIO IS NOT NULL AND VPF.DATA_INIZIO <= @data AND VPF.DATA_FINE IS NULL)
            OR (VPF.DATA_INIZIO IS NOT NULL AND VPF.DATA_INIZIO <= @data AND VPF.DATA_FINE IS NOT NULL AND VPF.DATA_FINE >= @data)   )
           AND ISNULL(PF.SOSPESA, 'N') = 'N' AND PP.DATA_FINE IS NULL AND PP.PROGETTO_TIPO = 'N'
           AND (PP.ID_RESPONSABILE = @idUtente OR VPI.ID_UTENTE = @idUtente OR 1 = @tutte)
           AND (PTPR.REGISTRAZIONI = 'Y') AND PP.PROF_ID = @profId
           AND PTP.{VIS} = 'Y')
        ORDER BY VPF.SEQUENZA, PF.COD_FASE, VPF.DESCRIZIONE";

    /// Tree rows for the named ancestor keys, grandparents included, within the professionalità
    /// scope only — the picker's "show ancestors" toggle.
    private const string SqlProgettiPickerAncestors = @"
        SELECT
          VPF.TIPO, VPF.CHIAVE, VPF.ID_PROGETTO, VPF.PADRE, VPF.DESCRIZIONE,
          CASE WHEN VPF.TIPO = 'P' THEN PDF.ID_FASE ELSE VPF.ID_FASE END AS ID_FASE,
          CASE WHEN VPF.TIPO = 'P' THEN PDF.DATA_INIZIO ELSE VPF.DATA_INIZIO END AS DATA_INIZIO,
          CASE WHEN VPF.TIPO = 'P' THEN PDF.DATA_FINE ELSE VPF.DATA_FINE END AS DATA_FINE,
          PP.ID_RESPONSABILE, PP.COD_PROGETTO, PP.DESCR_PROGETTO,
          PTF.DESCR_TIPO_FASE, VPF.SEQUENZA, PF.RIESAME, PF.DESCR_FASE,
          0 AS ID_UTENTE,
          CASE WHEN VPF.TIPO = 'P' THEN PDF.COD_FASE ELSE PF.COD_FASE END AS COD_FASE
        FROM V_PRG_FASI VPF
          INNER JOIN PRG_PROGETTI PP ON PP.ID_PROGETTO = VPF.ID_PROGETTO
          LEFT OUTER JOIN PRG_FASI PF ON PF.ID_FASE = VPF.ID_FASE
          LEFT OUTER JOIN PRG_FASI PDF ON PDF.ID_PROGETTO = PP.ID_PROGETTO AND PDF.ID_TIPO_FASE IS NULL
          LEFT OUTER JOIN PRG_TIPI_FASE PTF ON PTF.ID_TIPO_FASE = PF.ID_TIPO_FASE
        WHERE VPF.CHIAVE IN @ancestorKeys AND PP.PROF_ID = @profId";

    /// Phase management list (CI2Avanzamento.php agendaJSON): the user's open phases by
    /// responsibility — phase, project, or progetto-interfacce branch — as index-flat rows
    /// (CHIAVE/PADRE match the V_PRG_FASI tree keys).
    private const string SqlGestioneFasi = @"
        SELECT VPF.TIPO, VPF.CHIAVE, VPF.ID_PROGETTO, VPF.PADRE, VPF.DESCRIZIONE,
               VPF.ID_FASE, VPF.DATA_INIZIO, VPF.DATA_FINE, VPF.SEQUENZA,
               PF.RIESAME, PF.ID_RESPONSABILE, PF.COD_FASE
        FROM V_PRG_FASI VPF
          LEFT JOIN PRG_PROGETTI PP ON PP.ID_PROGETTO = VPF.ID_PROGETTO
          LEFT JOIN PRG_FASI PF ON PF.ID_FASE = VPF.ID_FASE
        WHERE VPF.DATA_FINE IS NULL
          AND ISNULL(PF.SOSPESA, 'Y') = 'N'
          AND PP.DATA_FINE IS NULL AND PP.PROGETTO_TIPO = 'N'
          AND (PF.ID_RESPONSABILE = @idDipendente OR PP.ID_RESPONSABILE = @idUtente
               OR EXISTS (
                   SELECT 1
                   FROM PRG_INTERFACCE PI
                   JOIN PRG_INTERF_FASI PIF
                     ON PIF.ID_INTERF = PI.ID_INTERF AND PIF.ID_PROGETTO = PI.ID_PROGETTO
                   WHERE PI.ID_PROGETTO = PP.ID_PROGETTO
                     AND PIF.ID_FASE = PF.ID_FASE
                     AND PI.ID_DIPENDENTE = @idDipendente))
          AND PP.PROF_ID = @profId
        UNION ALL
        SELECT VPF.TIPO, VPF.CHIAVE, VPF.ID_PROGETTO, VPF.PADRE, VPF.DESCRIZIONE,
               VPF.ID_FASE, VPF.DATA_INIZIO, VPF.DATA_FINE, VPF.SEQUENZA,
               PF.RIESAME, PF.ID_RESPONSABILE, PF.COD_FASE
        FROM V_PRG_FASI VPF
          LEFT JOIN PRG_PROGETTI PP ON PP.ID_PROGETTO = VPF.ID_PROGETTO
          LEFT JOIN PRG_FASI PF ON PF.ID_FASE = VPF.ID_FASE
        WHERE VPF.ID_FASE IS NULL
          AND PP.DATA_FINE IS NULL AND PP.PROGETTO_TIPO = 'N' AND PP.PROF_ID = @profId
          AND EXISTS (
              SELECT 1
              FROM PRG_FASI PF1
              JOIN PRG_PROGETTI PP1 ON PP1.ID_PROGETTO = PF1.ID_PROGETTO
              WHERE PF1.ID_PROGETTO = VPF.ID_PROGETTO
                AND (PF1.ID_RESPONSABILE = @idDipendente OR PP1.ID_RESPONSABILE = @idUtente
                     OR EXISTS (
                         SELECT 1
                         FROM PRG_INTERFACCE PI
                         JOIN PRG_INTERF_FASI PIF
                           ON PIF.ID_INTERF = PI.ID_INTERF AND PIF.ID_PROGETTO = PI.ID_PROGETTO
                         WHERE PI.ID_PROGETTO = PP1.ID_PROGETTO
                           AND PIF.ID_FASE = PF1.ID_FASE
                           AND PI.ID_DIPENDENTE = @idDipendente))
                AND PF1.DATA_FINE IS NULL AND ISNULL(PF1.SOSPESA, 'Y') = 'N')
        ORDER BY SEQUENZA, COD_FASE, DESCRIZIONE";

    /// <summary>
    /// The user's latest PRG_ATTIVITA row, picked as the highest ID_ATTIVITA the user inserted. It
    /// also returns the project's and the phase's start and end dates so UltimaAttivita can test
    /// the day against them. When the user has inserted nothing, MAX yields NULL, no row equals it,
    /// and the query returns no rows. The INNER JOIN on NGT_UTENTI also drops the row if the
    /// inserting user is not in that table.
    /// </summary>
    private const string SqlUltimaAttivita = @"
        SELECT
          PA.ID_ATTIVITA, PA.ID_PROGETTO, PA.ID_TIPO_ATTIVITA, PA.DESCR_ATTIVITA, PA.BLOCCO_ORE, PA.ORE,
          PA.ORA_INIZIO, PA.ORA_FINE, PA.COSTO_ORARIO, PA.ID_DIPENDENTE, PA.ID_FASE, PA.PROGRAMMATA,
          PP.DATA_INIZIO AS DATA_INIZIO_PROGETTO, PP.DATA_FINE AS DATA_FINE_PROGETTO,
          PP.COD_PROGETTO, PP.DESCR_PROGETTO,
          PF.COD_FASE, PF.DATA_INIZIO AS DATA_INIZIO_FASE, PF.DATA_FINE AS DATA_FINE_FASE,
          PTF.DESCR_TIPO_FASE, VUD.DESCR_DIPENDENTE
        FROM PRG_ATTIVITA PA
          INNER JOIN PRG_PROGETTI PP ON PP.ID_PROGETTO = PA.ID_PROGETTO
          INNER JOIN NGT_UTENTI NU ON NU.ID_UTENTE = PA.ID_UTENTE_INS
          LEFT OUTER JOIN PRG_FASI PF ON PF.ID_FASE = PA.ID_FASE
          LEFT OUTER JOIN PRG_TIPI_FASE PTF ON PTF.ID_TIPO_FASE = PF.ID_TIPO_FASE
          LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = PA.ID_DIPENDENTE
        WHERE PA.ID_ATTIVITA = (SELECT MAX(PA1.ID_ATTIVITA) FROM PRG_ATTIVITA PA1 WHERE PA1.ID_UTENTE_INS = @idUtente)";

    /// <summary>
    /// Takes the factory that every method uses to open its own connection.
    /// </summary>
    public RegistrazioniProgettiRepository(IDbConnectionFactory db)
    {
        _db = db;
    }

    /// DISTINCT progetto ids of the given attivita rows — the day ranges the
    /// registration service must revalidate after a bulk edit.
    public virtual List<int> AffectedProjectIds(IEnumerable<int> idAttivita)
    {
        // The connection is disposed at the end of the method; Dapper opens and closes it around
        // the single query.
        using var conn = _db.Create();
        // Dapper expands the IN @ids list into one parameter per id. DISTINCT returns each project
        // only once, even when several of the given activities belong to it.
        return conn.Query<int>(
            "SELECT DISTINCT ID_PROGETTO FROM PRG_ATTIVITA WHERE ID_ATTIVITA IN @ids",
            new { ids = idAttivita }).ToList();
    }

    /// Activities registered on a day (RegistrazioneProgetti_Attivita_Tabella.asp);
    /// tutte lifts the per-user filter.
    public virtual List<RegProgettoAttivita> AttivitaForDay(DateTime data, int idUtente, bool tutte)
    {
        // Each call gets a fresh connection, so it can run alongside other calls on the same
        // repository.
        using var conn = _db.Create();
        // data.Date drops the time of day before the equality test on DATA_ATTIVITA. tutte is sent
        // as 1 or 0 because the SQL tests 1 = @tutte. Each dynamic Dapper row is read as a
        // column-name dictionary before FromRow maps it.
        return conn.Query(SqlAttivitaForDay,
                new { data = data.Date, idUtente, tutte = tutte ? 1 : 0 })
            .Select(r => RegProgettoAttivita.FromRow(((IDictionary<string, object?>)r).AsDict()))
            .ToList();
    }

    /// Costs registered on a day (RegistrazioneProgetti_Costi_Tabella.asp).
    public virtual List<RegProgettoCosto> CostiForDay(DateTime data, int idUtente, bool tutte)
    {
        // Same connection handling as AttivitaForDay.
        using var conn = _db.Create();
        // Same day and filter parameters as AttivitaForDay. Because the SQL uses an INNER JOIN on
        // PRG_FASI, a cost with no matching phase is not listed.
        return conn.Query(SqlCostiForDay,
                new { data = data.Date, idUtente, tutte = tutte ? 1 : 0 })
            .Select(r => RegProgettoCosto.FromRow(((IDictionary<string, object?>)r).AsDict()))
            .ToList();
    }

    /// Promemoria of the progetti module shown on the day's Dati tab
    /// (RegistrazioneProgetti_Dati_Tabella.asp).
    public virtual List<RegProgettoPromemoria> PromemoriaForDay(DateTime data, int idUtente, bool elevated, bool tutte)
    {
        // The promemoria SQL comes from PromemoriaRepository, so this repository only supplies the
        // parameters.
        using var conn = _db.Create();
        // kordApp limits the query to the progetti module's promemoria. idUtente and elevated are
        // passed on to FromRow as well as to the query, so each mapped item can depend on who is
        // asking.
        return conn.Query(
                PromemoriaRepository.ProgettiDaySql(),
                new { kordApp = PromemoriaModules.Progetti.KordApp, data = data.Date, idUtente, tutte = tutte ? 1 : 0 })
            .Select(r => RegProgettoPromemoria.FromRow(((IDictionary<string, object?>)r).AsDict(), idUtente, elevated))
            .ToList();
    }

    /// Current user as a dipendente (skipped when missing, as the legacy response does).
    public virtual RegMioDipendente? MioDipendente(int idUtente)
    {
        // Opens a short-lived connection for a single lookup.
        using var conn = _db.Create();
        // If the user maps to several dipendenti, only the first returned row is used, and the
        // query has no ORDER BY to fix which one that is.
        var row = conn.Query(SqlMioDipendente, new { idUtente }).FirstOrDefault();
        // No row gives null, so callers skip the dipendente instead of failing.
        return row is null ? null : RegMioDipendente.FromRow(((IDictionary<string, object?>)row).AsDict());
    }

    /// Progetti/fasi selectable on the picker tree (tipico_progetti_albero.asp): phases open on
    /// the date, in the user's professionalità scope, visible for the picker variant. With
    /// STRUTTURA_REGPROGETTI on, the chips' ancestors (the `padre` links, grandparents included)
    /// are added too.
    public virtual List<RegProgettoPickerNode> ProgettiPicker(DateTime data, int idUtente, bool tutte, int profId,
        RegPickerVariant variant = RegPickerVariant.Attivita)
    {
        // One connection serves all the picker queries below, up to four of them.
        using var conn = _db.Create();
        // A column name cannot be bound as a parameter, so the variant's visibility column is
        // pasted into the SQL text instead.
        var sql = SqlProgettiPicker.Replace("{VIS}", RegPickerVariants.VisColumn(variant));
        // tutte maps to 1 or 2. Only 1 makes 1 = @tutte true and lifts the
        // responsibility/interfacce filter, so 2 keeps that filter just as 0 would. Every node
        // from this query is marked selectable.
        var list = conn.Query(
                sql,
                new { data = data.Date, idUtente, tutte = tutte ? 1 : 2, profId })
            .Select(r => RegProgettoPickerNode.FromRow(((IDictionary<string, object?>)r).AsDict(), selectable: true))
            .ToList();

        // The switch is read from the first PRG_PARAMETRI row.
        var struttura = conn.Query("SELECT STRUTTURA_REGPROGETTI FROM PRG_PARAMETRI").FirstOrDefault();
        // With no parameter row, or a value other than Y, the flat list is returned unchanged.
        if (struttura is null || !Cols.IsY(((IDictionary<string, object?>)struttura).AsDict(), "STRUTTURA_REGPROGETTI"))
        {
            // Flat tree: no ancestors are added.
            return list;
        }

        // Builds a CHIAVE-to-PADRE map over the whole V_PRG_FASI view. Rows with a null key are
        // dropped, and for a repeated key the first row's PADRE wins.
        var parents = conn.Query("SELECT CHIAVE, PADRE FROM V_PRG_FASI")
            .Select(r => ((IDictionary<string, object?>)r).AsDict())
            .Where(r => Cols.Str(r, "CHIAVE") is not null)
            .GroupBy(r => Cols.Str(r, "CHIAVE")!)
            .ToDictionary(g => g.Key, g => Cols.Str(g.First(), "PADRE"));
        // Keys already in the result. The walk below adds to this set, so it also records
        // ancestors that have been queued.
        var present = list.Select(n => n.Chiave).Where(k => k is not null).ToHashSet();
        // Keys of ancestors still to be fetched.
        var ancestors = new HashSet<string>();
        // Walks up from each node's parent until it meets a key already present or reaches the
        // top.
        foreach (var node in list)
        {
            // present.Add returns false for a key already seen, which ends the walk. Each ancestor
            // is therefore queued once, and a loop in the PADRE links cannot run forever. Example:
            // F1 and F2 both have parent P, whose parent is R. Walking from F1 queues P, then R.
            // Walking from F2 stops at P at once.
            for (var p = node.Padre; p is not null && present.Add(p);)
            {
                // Queued for the ancestor query.
                ancestors.Add(p);
                // A key with no entry in the map gives null, which ends the walk.
                p = parents.GetValueOrDefault(p);
            }
        }

        // Every parent is already in the list, so the extra query is skipped.
        if (ancestors.Count == 0)
        {
            // The tree is already complete.
            return list;
        }

        // Ancestors are fetched with only the professionalità filter, with no date, visibility or
        // responsibility filter. They are marked non-selectable, so they only give the tree its
        // structure.
        var extra = conn.Query(SqlProgettiPickerAncestors, new { ancestorKeys = ancestors.ToArray(), profId })
            .Select(r => RegProgettoPickerNode.FromRow(((IDictionary<string, object?>)r).AsDict(), selectable: false));
        // Ancestors come first so that, for a key present in both sets, the selectable node from
        // list comes last in its group and is kept by Last(). Groups keep the order in which their
        // keys first appear.
        return extra.Concat(list).GroupBy(n => n.Chiave).Select(g => g.Last()).ToList();
    }

    /// Whether the picker tree offers (idProgetto, idFase) as an enabled day choice — the
    /// write path must not trust tipo/ids a tampered client could supply.
    public virtual bool CanRegisterOn(DateTime data, int idUtente, bool tutte, int profId,
        RegPickerVariant variant, int idProgetto, int? idFase)
    {
        // Rebuilds the same tree the client was shown, so the check uses the same date, scope and
        // variant rules.
        var nodes = ProgettiPicker(data, idUtente, tutte, profId, variant);
        // Only selectable nodes count, so ancestor nodes added only for structure never allow a
        // write. Nullable equality lets a null idFase match a node whose IdFase is null.
        return nodes.Any(node => node.Selectable && node.IdProgetto == idProgetto && node.IdFase == idFase);
    }

    /// Phase management rows for CI2 (agendaJSON: responsibility-based open phases of
    /// non-template projects in the professionalità scope).
    public virtual List<RegGestioneFaseNode> GestioneFasi(int idUtente, int idDipendente, int profId)
    {
        // Single query, fresh connection.
        using var conn = _db.Create();
        // idDipendente is matched against the phase responsible and the interfacce, and idUtente
        // against the project responsible.
        return conn.Query(SqlGestioneFasi, new { idUtente, idDipendente, profId })
            .Select(r => RegGestioneFaseNode.FromRow(((IDictionary<string, object?>)r).AsDict()))
            .ToList();
    }

    /// Phase editor data (tore_progetto_fase.asp's GET screen): project/phase header plus the
    /// RIESAMI checklist with the TIPI_ESITO pills. 404 when the phase doesn't exist.
    public virtual RegFaseEditorView FaseEditor(int idProgetto, int idFase)
    {
        // All three queries for the editor run on this one connection.
        using var conn = _db.Create();
        // The inner joins require the phase to belong to the given project and to have a tipo
        // fase. A phase whose ID_TIPO_FASE has no PRG_TIPI_FASE match gives no header.
        var header = conn.QuerySingleOrDefault(@"
            SELECT PP.ID_PROGETTO, PF.ID_FASE, PP.COD_PROGETTO, PP.DESCR_PROGETTO,
                   PTP.DESCR_TIPO_PROGETTO, VUD.DESCR_DIPENDENTE,
                   PF.COD_FASE, PTF.DESCR_TIPO_FASE, PF.DESCR_FASE,
                   PP.DATA_INIZIO AS DATA_INIZIO_PROGETTO, PF.DATA_INIZIO,
                   PF.DATA_FINE_PREV, PF.DATA_FINE, ISNULL(PF.PERC_AVANZAMENTO, 0) PERC_AVANZAMENTO,
                   PF.AVANZAMENTO_MANUALE, PF.RIESAME
            FROM PRG_PROGETTI PP
            JOIN PRG_FASI PF ON PF.ID_PROGETTO = PP.ID_PROGETTO
            JOIN PRG_TIPI_PROGETTO PTP ON PTP.ID_TIPO_PROGETTO = PP.ID_TIPO_PROGETTO
            JOIN PRG_TIPI_FASE PTF ON PTF.ID_TIPO_FASE = PF.ID_TIPO_FASE
            LEFT JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_UTENTE = PP.ID_RESPONSABILE
            WHERE PP.ID_PROGETTO = @idProgetto AND PF.ID_FASE = @idFase",
            new { idProgetto, idFase });
        // No row means the project/phase pair was not found.
        if (header is null)
        {
            // Thrown before the checklist and esiti are read.
            throw ApiException.NotFound("Fase non trovata");
        }

        // The header as a column dictionary, used when building the view.
        var row = ((IDictionary<string, object?>)header).AsDict();

        // Checklist rows of the phase in NRO_RIGA order. The LEFT JOIN keeps rows that have no
        // esito yet.
        var rows = conn.Query(@"
            SELECT PR.ID_RIGA_RIESAME, PR.NRO_RIGA, PR.RIFERIMENTI, PR.DESCR_DOMANDA,
                   PR.ID_TIPO_ESITO, PTE.DESCR_TIPO_ESITO, PR.NOTE
            FROM PRG_RIESAMI PR
            LEFT JOIN PRG_TIPI_ESITO PTE ON PTE.ID_TIPO_ESITO = PR.ID_TIPO_ESITO
            WHERE PR.ID_FASE = @idFase ORDER BY PR.NRO_RIGA",
            new { idFase })
            .Select(r =>
            {
                // Each row as a column dictionary.
                var d = ((IDictionary<string, object?>)r).AsDict();
                // ID_TIPO_ESITO is read with Cols.Integer, not IntOr, so that an unanswered row
                // keeps its missing esito. That missing value is what SaveFaseEditor and CloseFase
                // check.
                return new RegFaseChecklistRow(
                    Cols.IntOr(d, "ID_RIGA_RIESAME"),
                    Cols.IntOr(d, "NRO_RIGA"),
                    Cols.Str(d, "RIFERIMENTI"),
                    Cols.Str(d, "DESCR_DOMANDA"),
                    Cols.Integer(d, "ID_TIPO_ESITO"),
                    Cols.Str(d, "DESCR_TIPO_ESITO"),
                    Cols.Str(d, "NOTE"));
            })
            .ToList();

        // Every esito type, in SEQUENZA order, offered as pill choices whatever the checklist
        // already holds.
        var esiti = conn.Query("SELECT ID_TIPO_ESITO, DESCR_TIPO_ESITO FROM PRG_TIPI_ESITO ORDER BY SEQUENZA, DESCR_TIPO_ESITO")
            .Select(r =>
            {
                // Each esito row as a column dictionary.
                var d = ((IDictionary<string, object?>)r).AsDict();
                // Holds the esito type's id and description.
                return new RegFaseEsito(Cols.IntOr(d, "ID_TIPO_ESITO"), Cols.Str(d, "DESCR_TIPO_ESITO"));
            })
            .ToList();

        // Dates go through IsoDateTime.FromDbValue, and PERC_AVANZAMENTO was already defaulted to
        // 0 in SQL. Any AVANZAMENTO_MANUALE value other than N, including a null one, reads as
        // manual.
        return new RegFaseEditorView(
            idProgetto, idFase,
            Cols.Str(row, "COD_PROGETTO"), Cols.Str(row, "DESCR_PROGETTO"),
            Cols.Str(row, "DESCR_TIPO_PROGETTO"), Cols.Str(row, "DESCR_DIPENDENTE"),
            Cols.Str(row, "COD_FASE"), Cols.Str(row, "DESCR_TIPO_FASE"), Cols.Str(row, "DESCR_FASE"),
            IsoDateTime.FromDbValue(row["DATA_INIZIO_PROGETTO"]), IsoDateTime.FromDbValue(row["DATA_INIZIO"]),
            IsoDateTime.FromDbValue(row["DATA_FINE_PREV"]), IsoDateTime.FromDbValue(row["DATA_FINE"]),
            Cols.IntOr(row, "PERC_AVANZAMENTO"),
            Cols.Str(row, "AVANZAMENTO_MANUALE") != "N",
            Cols.Str(row, "RIESAME"),
            rows, esiti);
    }

    /// AvviaFase.asp's forward branch: stamps DATA_INIZIO = today when the phase is open with no
    /// start date — and only for the responsible dipendente. False when nothing matched (already
    /// started, wrong dipendente, or closed phase); the legacy page answered unconditionally.
    public virtual bool OpenFase(int idProgetto, int idFase, int idDipendente)
    {
        // A single UPDATE, so no transaction is needed.
        using var conn = _db.Create();
        // The WHERE clause does all the checks at once, and the row count tells whether the phase
        // was started. Calling this a second time finds DATA_INIZIO already set and returns false.
        return conn.Execute(
                @"UPDATE PRG_FASI SET DATA_INIZIO = CAST(GETDATE() AS date)
            WHERE ID_PROGETTO = @idProgetto AND ID_FASE = @idFase
              AND DATA_INIZIO IS NULL AND DATA_FINE IS NULL AND ID_RESPONSABILE = @idDipendente",
                new { idProgetto, idFase, idDipendente }) == 1;
    }

    /// Save of the phase editor (DATA_INIZIO + AVANZAMENTO + esiti check list, with the RIESAME
    /// status derived from the esiti). All in one transaction; the legacy wrote outside a
    /// transaction across the page's JS follow-ups.
    public virtual void SaveFaseEditor(int idProgetto, int idFase, DateTime? dataInizio, int percAvanzamento,
        IReadOnlyList<RegFaseChecklistInput> rows)
    {
        // Connection for the whole save.
        using var conn = _db.Create();
        // BeginTransaction needs an open connection, so it is opened here instead of leaving
        // Dapper to open it.
        conn.Open();
        // Any exception before Commit disposes the transaction uncommitted, which rolls back
        // checklist updates already made.
        using var tx = conn.BeginTransaction();

        // Read inside the transaction, so it is part of the same unit as the updates that follow.
        var dataInizioProgetto = conn.QuerySingleOrDefault<DateTime?>(
            "SELECT DATA_INIZIO FROM PRG_PROGETTI WHERE ID_PROGETTO=@idProgetto", new { idProgetto }, tx);
        // Compares dates only, so starting on the project's own start day is allowed. The check is
        // skipped when either date is null, and a null dataInizio is then written as is, clearing
        // DATA_INIZIO.
        if (dataInizio is { } di && dataInizioProgetto is { } dip && di.Date < dip.Date)
        {
            // The project's start date goes into the message in Italian format.
            throw ApiException.Validation("dataInizio",
                "La data di inizio non può precedere quella del progetto (" + ItalianDate.ToItalianDate(dip) + ").");
        }
        // 0 and 100 are both valid.
        if (percAvanzamento is < 0 or > 100)
        {
            // Thrown before any row is written.
            throw ApiException.Validation("percAvanzamento", "L'avanzamento deve essere compreso tra 0 e 100");
        }

        // The payload must cover exactly the phase's checklist rows: the editor is
        // "last save wins" by design, but a row added or removed since it was loaded
        // must not be silently half-applied or silently dropped.
        var ids = conn.Query<int>("SELECT ID_RIGA_RIESAME FROM PRG_RIESAMI WHERE ID_FASE=@idFase", new { idFase }, tx).ToHashSet();
        // The counts must be equal and every sent id must belong to this phase. Example: the phase
        // has rows {7, 8, 9} and the client sends 7 and 8. The count of 2 against 3 raises a
        // conflict.
        if (rows.Count != ids.Count || rows.Any(r => !ids.Contains(r.IdRigaRiesame)))
        {
            // Reported as a concurrent edit, not as a validation error.
            throw ApiException.Conflict("La check list è stata modificata da un altro utente");
        }

        // Row updates run before the phase update, so a closed phase found below also rolls them
        // back.
        foreach (var r in rows)   // empty payload = nothing to save beyond the date/%
        {
            // The ID_FASE guard keeps an update inside this phase even if an id slipped through.
            conn.Execute(@"UPDATE PRG_RIESAMI SET ID_TIPO_ESITO=@idTipoEsito, NOTE=@note
                           WHERE ID_RIGA_RIESAME=@id AND ID_FASE=@idFase",
                new { id = r.IdRigaRiesame, idTipoEsito = r.IdTipoEsito, note = r.Note, idFase }, tx);
        }

        // RIESAME status: N with no checklist, C when every row has an esito, A otherwise.
        // Example: three rows with two answered give A.
        var status = rows.Count == 0
            ? "N"
            : rows.All(r => r.IdTipoEsito.HasValue) ? "C" : "A";
        // DATA_FINE IS NULL refuses to edit a phase that has already been closed.
        var aggiornate = conn.Execute(@"UPDATE PRG_FASI
                          SET DATA_INIZIO=@dataInizio, PERC_AVANZAMENTO=@percAvanzamento, RIESAME=@status
                          WHERE ID_PROGETTO=@idProgetto AND ID_FASE=@idFase AND DATA_FINE IS NULL",
            new { dataInizio, percAvanzamento, status, idProgetto, idFase }, tx);
        // Zero rows means the phase is closed or no longer matches the project.
        if (aggiornate != 1)
        {
            // The transaction has not been committed, so the row updates above are rolled back.
            throw ApiException.Conflict("La fase è stata modificata o chiusa da un altro utente");
        }

        // Commit happens only after all checks and updates have succeeded.
        tx.Commit();
    }

    /// <summary>
    /// Closes a phase today at 100% progress, but only once every checklist row has an esito. The
    /// check and the update share one transaction.
    /// </summary>
    public virtual void CloseFase(int idProgetto, int idFase)
    {
        // Connection for the check and the close.
        using var conn = _db.Create();
        // The connection must be open before BeginTransaction.
        conn.Open();
        // An exception before Commit leaves nothing applied.
        using var tx = conn.BeginTransaction();

        // Counts checklist rows still missing an esito.
        var righeDaCompletare = conn.QuerySingle<int>(
            "SELECT COUNT(*) FROM PRG_RIESAMI WHERE ID_FASE=@idFase AND ID_TIPO_ESITO IS NULL", new { idFase }, tx);
        // A phase with no checklist rows counts 0 and can be closed.
        if (righeDaCompletare != 0)
        {
            // Raised before any write.
            throw ApiException.Validation("checklist", "La fase non può essere chiusa: completare prima la check list.");
        }

        // Stamps today's date and forces PERC_AVANZAMENTO to 100. DATA_FINE IS NULL makes a second
        // close match no row.
        var aggiornate = conn.Execute(@"UPDATE PRG_FASI SET DATA_FINE=CAST(GETDATE() AS date), PERC_AVANZAMENTO=100
                          WHERE ID_PROGETTO=@idProgetto AND ID_FASE=@idFase AND DATA_FINE IS NULL",
            new { idProgetto, idFase }, tx);
        // Zero rows means the phase was already closed, or the ids do not match.
        if (aggiornate != 1)
        {
            // Reported as a concurrent change.
            throw ApiException.Conflict("La fase è stata modificata o chiusa da un altro utente");
        }

        // Commits only after the close has updated exactly one row.
        tx.Commit();
    }

    /// The current user's most recent attivita with the day-range classification the
    /// registrazioni picker uses; null when the user never registered one.
    public virtual RegUltimaAttivita? UltimaAttivita(int idUtente, DateTime data)
    {
        // Single lookup on a fresh connection.
        using var conn = _db.Create();
        // Only idUtente is sent to SQL; data is used only for the window test below.
        var row = conn.Query(SqlUltimaAttivita, new { idUtente }).FirstOrDefault();
        // The user has inserted no activity.
        if (row is null)
        {
            // Nothing to offer as a template.
            return null;
        }

        // Column dictionary for the mapping below.
        var d = ((IDictionary<string, object?>)row).AsDict();
        // The reference day, without its time of day.
        var day = data.Date;
        // Nullable, because the phase join is LEFT and ID_FASE may be null.
        var idFase = Cols.Integer(d, "ID_FASE");
        // Both null and 0 mean the activity has no phase.
        var innerCycle = idFase is not null && idFase != 0;
        // Uses the phase's date window for a phase activity and the project's window otherwise.
        var within = innerCycle
            ? Within(Cols.Dt(d, "DATA_INIZIO_FASE"), Cols.Dt(d, "DATA_FINE_FASE"), day)
            : Within(Cols.Dt(d, "DATA_INIZIO_PROGETTO"), Cols.Dt(d, "DATA_FINE_PROGETTO"), day);
        // Template fields such as tipo, description, hours, dipendente and cost are always
        // returned. The project ids and codes are returned only when within is true, and the phase
        // ids and codes only when within is true and the activity has a phase. Otherwise they are
        // null, so the picker does not preselect a target that is closed on this day.
        return new RegUltimaAttivita(
            Cols.IntOr(d, "ID_TIPO_ATTIVITA"),
            Cols.Str(d, "DESCR_ATTIVITA"),
            Cols.IsY(d, "BLOCCO_ORE"),
            Cols.Dbl(d, "ORA_INIZIO"),
            Cols.Dbl(d, "ORA_FINE"),
            ProgettiCols.Dec(d, "ORE"),
            Cols.IntOr(d, "ID_DIPENDENTE"),
            Cols.Str(d, "DESCR_DIPENDENTE"),
            ProgettiCols.Dec(d, "COSTO_ORARIO"),
            Cols.IsY(d, "PROGRAMMATA"),
            within ? Cols.IntOr(d, "ID_PROGETTO") : null,
            within && innerCycle ? idFase : null,
            within ? Cols.Str(d, "COD_PROGETTO") : null,
            within ? Cols.Str(d, "DESCR_PROGETTO") : null,
            within && innerCycle ? Cols.Str(d, "COD_FASE") : null,
            within && innerCycle ? Cols.Str(d, "DESCR_TIPO_FASE") : null,
            within);
    }

    /// ORDINE_FINESTRE_REGISTRAZIONI outer/inner cycle: the fase window when the row belongs to
    /// a fase (ID_FASE not null and <> 0), the project window otherwise; a NULL end is open,
    /// a NULL start never matches.
    private static bool Within(DateTime? inizio, DateTime? fine, DateTime day)
    {
        // && binds tighter than ||, giving (start ≤ day and no end) or (start ≤ day ≤ end).
        // Example: a start three days before the day and a null end gives true. A null start is
        // false in both branches. Both ends of the range are inclusive.
        return inizio is { } a && a.Date <= day && fine is not { } b || inizio is { } c && c.Date <= day && fine is { } e && e.Date >= day;
    }
}
