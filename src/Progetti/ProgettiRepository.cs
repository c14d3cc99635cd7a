/*
 * Reads the Progetti module from the database: the project tree, a project's detail and sections
 * (interfacce, requisiti, phases, phase links, activities, costs, revenues), lookup lists, and the
 * facts the access checks use. Every public method runs SQL fixed in this class with Dapper, binds
 * only values passed as parameters, and maps the rows to records through their FromRow factories
 * or the Cols readers. Most reads go through Rows, which opens a connection, turns each result row
 * into a dictionary and closes the connection before returning. The editable sections also attach
 * a row version built from the same raw row. No state is shared between calls besides the two
 * injected services.
 */
using Dapper;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Upgrade;

namespace Syrilio.Progetti;

/// <summary>
/// Letture del modulo Progetti: albero, dettaglio, sezioni del progetto (interfacce, requisiti,
/// fasi, attività, costi, ricavi), liste di controllo e i fatti usati dai gate di accesso
/// (esistenza, responsabile, appartenenza alle interfacce). Ogni metodo apre la propria connessione.
/// </summary>
public class ProgettiRepository
{
    /// <summary>
    /// Source of connections; each call to Create here or in Rows yields a connection that the
    /// calling method disposes before it returns.
    /// </summary>
    private readonly IDbConnectionFactory _db;
    /// <summary>
    /// Used only by Requisiti, which hands it to ProgettoRequisito.FromRow together with each row.
    /// </summary>
    private readonly IRtfToHtmlConverter _rtf;

    /// <summary>
    /// Both services are kept as given; nothing is opened or read until a method is called.
    /// </summary>
    public ProgettiRepository(IDbConnectionFactory db, IRtfToHtmlConverter rtf)
    {
        _db = db;
        _rtf = rtf;
    }

    /// Projects of the professionalità scope, with the priority colour and how the user stands to
    /// each: responsabile (PRG_PROGETTI.ID_RESPONSABILE is a user id) or interfaccia.
    private const string SqlTree = @"
        SELECT PP.ID_PROGETTO, PP.ID_PROGETTO_PADRE, PP.COD_PROGETTO, PP.DESCR_PROGETTO, PP.DATA_FINE,
          PP.ID_TIPO_PROGETTO, PTPR.COLORE_PRIORITA,
          CASE WHEN PP.ID_RESPONSABILE = @idUtente THEN 1 ELSE 0 END AS IS_RESPONSABILE,
          CASE WHEN EXISTS (SELECT 1 FROM V_PRG_INTERFACCE VPI
                            WHERE VPI.ID_PROGETTO = PP.ID_PROGETTO AND VPI.ID_UTENTE = @idUtente)
               THEN 1 ELSE 0 END AS IS_INTERFACCIA
        FROM PRG_PROGETTI PP
          LEFT OUTER JOIN PRG_TIPI_PRIORITA PTPR ON PTPR.ID_TIPO_PRIORITA = PP.ID_TIPO_PRIORITA
        WHERE PP.PROF_ID = @profId
        ORDER BY PP.COD_PROGETTO, PP.ID_PROGETTO";

    /// <summary>
    /// The INNER JOIN on the project type means a project whose ID_TIPO_PROGETTO matches no type
    /// yields no row, so Detail returns null for it just as for a missing id. The other joins are
    /// outer, so priority, responsabile, cliente and articolo descriptions come back NULL when
    /// absent. The VIS_ and SHOW_ flags come from the project type, not from the project.
    /// </summary>
    private const string SqlDetail = @"
        SELECT PP.ID_PROGETTO, PP.ID_PROGETTO_PADRE, PP.ID_TIPO_PROGETTO, PP.ID_TIPO_PRIORITA, PP.ID_RESPONSABILE,
          PP.ID_CONTO, PP.ID_ARTICOLO, PP.COD_PROGETTO, PP.DESCR_PROGETTO, PP.DATA_INIZIO_PREV, PP.DATA_FINE_PREV,
          PP.DATA_INIZIO, PP.DATA_FINE, PP.ID_CARTELLA_DOC, PP.CARTELLA_ESTERNA, PP.PROGETTO_TIPO,
          PP.NOTE_TXT, PP.NOTE_HTML,
          dbo.sf_CreaPathCartella(PP.ID_CARTELLA_DOC) AS DESCR_CARTELLA,
          PTPA.DESCR_PRIORITA, VUD.DESCR_UTENTE AS DESCR_RESPONSABILE,
          PTP.DESCR_TIPO_PROGETTO, PTP.CLIENTE, PTP.ARTICOLO, PTP.VIS_REQUISITI, PTP.VIS_INTERFACCE, PTP.VIS_FASI,
          PTP.VIS_EVENTI, PTP.VIS_DOCUMENTI, PTP.VIS_ATTIVITA, PTP.VIS_COSTI,
          PTP.SHOW_COLLEGAMENTI, PTP.SHOW_CUSTOMDATA, PTP.SHOW_REFERENCES,
          GCF.RAGIONE_SOCIALE AS DESCR_CLIENTE, AA.COD_ARTICOLO + ' ' + AA.DESCR_ARTICOLO AS DESCR_ARTICOLO
        FROM PRG_PROGETTI PP
          INNER JOIN PRG_TIPI_PROGETTO PTP ON PTP.ID_TIPO_PROGETTO = PP.ID_TIPO_PROGETTO
          LEFT OUTER JOIN PRG_TIPI_PRIORITA PTPA ON PTPA.ID_TIPO_PRIORITA = PP.ID_TIPO_PRIORITA
          LEFT OUTER JOIN GCF_ANAGRAFICA GCF ON GCF.ID_CONTO = PP.ID_CONTO
          LEFT OUTER JOIN ART_ANAGRAFICA AA ON AA.ID_ARTICOLO = PP.ID_ARTICOLO
          LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_UTENTE = PP.ID_RESPONSABILE
        WHERE PP.ID_PROGETTO = @id";

    /// <summary>
    /// One row per interfaccia of the project, ordered by ID_INTERF. For CONTATTO, ISNULL turns a
    /// missing name part into '' and LTRIM drops the leading blank. A contact with no COGNOME and
    /// NOME 'X' gives ' X', then 'X'. A missing NOME leaves a trailing blank, because only the left
    /// side is trimmed. The employee is joined on ID_DIPENDENTE, and STATO is that employee's
    /// state.
    /// </summary>
    private const string SqlInterfacce = @"
        SELECT PI.ID_INTERF, PI.ID_TIPO_INTERF, PI.ID_FUNZIONE, PI.ID_DIPENDENTE, PI.ID_CONTO, PI.ID_CONTATTO,
          PI.DESCR_INTERF, PI.COSTO_PREVISTO, PI.RECEIVE_DOC_NOTIFICATION, PI.INTERFACE_ADMIN,
          PTI.DESCR_TIPO_INTERF, MF.DESCR_FUNZIONE, VUD.DESCR_DIPENDENTE, VUD.STATO,
          LTRIM(ISNULL(GC.COGNOME,'') + ' ' + ISNULL(GC.NOME,'')) AS CONTATTO, GC.ATTIVO, GCF.RAGIONE_SOCIALE
        FROM PRG_INTERFACCE PI
          LEFT OUTER JOIN PRG_TIPI_INTERF PTI ON PTI.ID_TIPO_INTERF = PI.ID_TIPO_INTERF
          LEFT OUTER JOIN MSQ_FUNZIONI MF ON MF.ID_FUNZIONE = PI.ID_FUNZIONE
          LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = PI.ID_DIPENDENTE
          LEFT OUTER JOIN GCF_CONTATTI GC ON GC.ID_CONTATTO = PI.ID_CONTATTO
          LEFT OUTER JOIN GCF_ANAGRAFICA GCF ON GCF.ID_CONTO = PI.ID_CONTO
        WHERE PI.ID_PROGETTO = @id
        ORDER BY PI.ID_INTERF";

    /// <summary>
    /// Ordered by SEQUENZA, and then by ID_REQUISITO to break ties. SQL Server sorts NULL first in
    /// ascending order, so requisiti with no SEQUENZA come first.
    /// </summary>
    private const string SqlRequisiti = @"
        SELECT PR.ID_REQUISITO, PR.ID_TIPO_REQUISITO, PR.SEQUENZA, PR.DESCR_REQUISITO, PTR.DESCR_TIPO_REQUISITO
        FROM PRG_REQUISITI PR
          LEFT OUTER JOIN PRG_TIPI_REQUISITI PTR ON PTR.ID_TIPO_REQUISITO = PR.ID_TIPO_REQUISITO
        WHERE PR.ID_PROGETTO = @id
        ORDER BY PR.SEQUENZA, PR.ID_REQUISITO";

    /// Phases with the counts that flag their sub-records and the hours, costs and revenues
    /// planned for and consumed by them.
    private const string SqlFasi = @"
        SELECT PF.ID_FASE, PF.ID_FASE_PADRE, PF.COD_FASE, PF.SEQUENZA, PF.ID_TIPO_FASE, PF.DESCR_FASE, PF.ID_RESPONSABILE,
          PF.PERC_AVANZAMENTO, PF.AVANZAMENTO_MANUALE, PF.NOTIFICA, PF.VISUALIZZA_GANTT, PF.SOSPESA, PF.RIESAME,
          PF.DATA_INIZIO_PREV, PF.DATA_FINE_PREV, PF.DATA_INIZIO, PF.DATA_FINE,
          PF.ORE_LAVORO_PREV, PF.COSTO_ORARIO, PF.ALTRI_COSTI, PF.RICAVI_PREVISTI,
          PTF.DESCR_TIPO_FASE AS DESCRIZIONE_TIPO_FASE, VUD.DESCR_DIPENDENTE,
          (SELECT COUNT(*) FROM PRG_INTERF_FASI PIF WHERE PIF.ID_FASE = PF.ID_FASE) AS INTERFACCE,
          (SELECT COUNT(*) FROM DIS_PROMEMORIA DP WHERE DP.ASF_PR_ID_FASE = PF.ID_FASE) AS EVENTI,
          (SELECT COUNT(*) FROM PRG_ATTIVITA PA WHERE PA.ID_FASE = PF.ID_FASE) AS ATTIVITA,
          (SELECT COUNT(*) FROM PRG_COSTI PC WHERE PC.ID_FASE = PF.ID_FASE) AS COSTI,
          (SELECT COUNT(*) FROM PRG_RICAVI PRI WHERE PRI.ID_FASE = PF.ID_FASE) AS RICAVI,
          (SELECT SUM(ISNULL(PIF.ORE_PREVISTE, 0)) FROM PRG_INTERF_FASI PIF WHERE PIF.ID_FASE = PF.ID_FASE) AS ORE_INTERF,
          (SELECT SUM(ROUND(ISNULL(PIF.ORE_PREVISTE, 0) * ISNULL(PI.COSTO_PREVISTO, 0), 2))
             FROM PRG_INTERF_FASI PIF INNER JOIN PRG_INTERFACCE PI ON PI.ID_INTERF = PIF.ID_INTERF
             WHERE PIF.ID_FASE = PF.ID_FASE) AS COSTI_ORE_INTERF,
          (SELECT SUM(ISNULL(PA.ORE, 0)) FROM PRG_ATTIVITA PA WHERE PA.ID_FASE = PF.ID_FASE) AS ORE_CONSENTIVATE,
          ISNULL((SELECT SUM(ISNULL(PA.ORE, 0) * ISNULL(PA.COSTO_ORARIO, 0)) FROM PRG_ATTIVITA PA WHERE PA.ID_FASE = PF.ID_FASE), 0)
            + ISNULL((SELECT SUM(ISNULL(PC.QTA, 0) * ISNULL(PC.PREZZO, 0)) FROM PRG_COSTI PC WHERE PC.ID_FASE = PF.ID_FASE), 0) AS COSTO_CONS,
          (SELECT SUM(ISNULL(PRI.QTA, 0) * ISNULL(PRI.PREZZO, 0)) FROM PRG_RICAVI PRI WHERE PRI.ID_FASE = PF.ID_FASE) AS RIC_EFF
        FROM PRG_FASI PF
          LEFT OUTER JOIN PRG_TIPI_FASE PTF ON PTF.ID_TIPO_FASE = PF.ID_TIPO_FASE
          LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = PF.ID_RESPONSABILE
        WHERE PF.ID_PROGETTO = @id
        ORDER BY PF.SEQUENZA, PF.COD_FASE, PF.ID_FASE";

    /// <summary>
    /// Filters on the link table's own ID_PROGETTO. The INNER JOIN drops any link whose interfaccia
    /// row is missing. The ordering by ID_FASE and then SEQUENZA lists each phase's interfacce
    /// together and in sequence.
    /// </summary>
    private const string SqlInterfacceFasi = @"
        SELECT PIF.ID_FASE, PIF.ID_INTERF, PIF.SEQUENZA, PIF.NOTE, PIF.ORE_PREVISTE,
          PI.COSTO_PREVISTO, PI.DESCR_INTERF AS DESCR_INTERFACCIA, PTI.DESCR_TIPO_INTERF
        FROM PRG_INTERF_FASI PIF
          INNER JOIN PRG_INTERFACCE PI ON PI.ID_INTERF = PIF.ID_INTERF
          LEFT OUTER JOIN PRG_TIPI_INTERF PTI ON PTI.ID_TIPO_INTERF = PI.ID_TIPO_INTERF
        WHERE PIF.ID_PROGETTO = @id
        ORDER BY PIF.ID_FASE, PIF.SEQUENZA";

    /// "Inserted/modified by user on date" as shown under each registration row.
    private const string UtenteDate = @"
          ISNULL(NUI.DESCR_UTENTE, '') + ' ' + ISNULL(CONVERT(varchar(16), {0}.DATA_INS, 120), '') AS INSERT_UTENTE_DATE,
          ISNULL(NUM.DESCR_UTENTE, '') + ' ' + ISNULL(CONVERT(varchar(16), {0}.DATA_ULTIMA_MOD, 120), '') AS MODIFICA_UTENTE_DATE";

    /// <summary>
    /// Pairs with UtenteDate: that fragment reads NUI and NUM, which only these joins define. Both
    /// are formatted with the same table alias in place of {0}. In UtenteDate, CONVERT style 120
    /// cut to varchar(16) keeps 'yyyy-mm-dd hh:mi'. A row with no user and no date gives ' ', the
    /// single blank between the two empty parts.
    /// </summary>
    private const string UtenteJoins = @"
          LEFT OUTER JOIN NGT_UTENTI NUI ON NUI.ID_UTENTE = {0}.ID_UTENTE_INS
          LEFT OUTER JOIN NGT_UTENTI NUM ON NUM.ID_UTENTE = {0}.ID_UTENTE_ULT_MOD";

    /// <summary>
    /// Declared static readonly rather than const because it is built with string.Format when the
    /// type is initialised. The two fragments are placed after the column list and after the joins
    /// respectively. The phase is joined outer, so an activity without a phase is still listed,
    /// with NULL phase columns.
    /// </summary>
    private static readonly string SqlAttivita = @"
        SELECT PA.ID_ATTIVITA, PA.ID_PROGETTO, PA.ID_TIPO_ATTIVITA, PA.DESCR_ATTIVITA, PA.DATA_ATTIVITA, PA.ORE,
          PA.COSTO_ORARIO, PA.ID_DIPENDENTE, PA.ID_FASE, PA.ORA_INIZIO, PA.ORA_FINE, PA.PROGRAMMATA, PA.BLOCCO_ORE,
          VUD.DESCR_DIPENDENTE, PTA.DESCR_TIPO_ATTIVITA,
          PF.ID_TIPO_FASE, PF.SEQUENZA, PF.DESCR_FASE, PF.COD_FASE, PTF.DESCR_TIPO_FASE AS DESCRIZIONE_TIPO_FASE," +
        string.Format(UtenteDate, "PA") + @"
        FROM PRG_ATTIVITA PA
          LEFT OUTER JOIN PRG_FASI PF ON PF.ID_FASE = PA.ID_FASE
          LEFT OUTER JOIN PRG_TIPI_FASE PTF ON PTF.ID_TIPO_FASE = PF.ID_TIPO_FASE
          LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = PA.ID_DIPENDENTE
          LEFT OUTER JOIN PRG_TIPI_ATTIVITA PTA ON PTA.ID_TIPO_ATTIVITA = PA.ID_TIPO_ATTIVITA" +
        string.Format(UtenteJoins, "PA") + @"
        WHERE PA.ID_PROGETTO = @id
        ORDER BY PA.DATA_ATTIVITA, PA.ID_ATTIVITA";

    /// With tutte false only the user's own costs are listed: as dipendente or as inserting user.
    private static readonly string SqlCosti = @"
        SELECT PC.ID_COSTO, PC.ID_PROGETTO, PC.ID_TIPO_COSTO, PC.DATA, PC.DESCR_COSTO, PC.COD_UM, PC.QTA, PC.PREZZO,
          PC.ID_ARTICOLO, PC.ID_DIPENDENTE, PC.ID_FASE,
          CASE WHEN PC.FOTO IS NULL THEN 0 ELSE 1 END AS IMG_STATUS,
          AA.DESCR_ARTICOLO, PTC.DESCR_TIPO_COSTO, VUD.DESCR_DIPENDENTE,
          PF.ID_TIPO_FASE, PF.SEQUENZA, PF.DESCR_FASE, PF.COD_FASE, PTF.DESCR_TIPO_FASE AS DESCRIZIONE_TIPO_FASE," +
        string.Format(UtenteDate, "PC") + @"
        FROM PRG_COSTI PC
          LEFT OUTER JOIN PRG_FASI PF ON PF.ID_FASE = PC.ID_FASE
          LEFT OUTER JOIN PRG_TIPI_FASE PTF ON PTF.ID_TIPO_FASE = PF.ID_TIPO_FASE
          LEFT OUTER JOIN ART_ANAGRAFICA AA ON AA.ID_ARTICOLO = PC.ID_ARTICOLO
          LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = PC.ID_DIPENDENTE
          LEFT OUTER JOIN PRG_TIPI_COSTO PTC ON PTC.ID_TIPO_COSTO = PC.ID_TIPO_COSTO" +
        string.Format(UtenteJoins, "PC") + @"
        WHERE PC.ID_PROGETTO = @id
          AND (1 = @tutte OR VUD.ID_UTENTE = @idUtente OR PC.ID_UTENTE_INS = @idUtente)
        ORDER BY PC.DATA, PC.ID_COSTO";

    /// <summary>
    /// All the project's revenues, with no per-user filter and no image flag, unlike SqlCosti. The
    /// SQL alias PR here is the revenue table, which differs from its meaning in SqlRequisiti.
    /// </summary>
    private static readonly string SqlRicavi = @"
        SELECT PR.ID_RICAVO, PR.ID_PROGETTO, PR.ID_TIPO_RICAVO, PR.DATA, PR.DESCR_RICAVO, PR.COD_UM, PR.QTA, PR.PREZZO,
          PR.ID_ARTICOLO, PR.ID_DIPENDENTE, PR.ID_FASE,
          AA.DESCR_ARTICOLO, PTR.DESCR_TIPO_RICAVO, VUD.DESCR_DIPENDENTE,
          PF.ID_TIPO_FASE, PF.SEQUENZA, PF.DESCR_FASE, PF.COD_FASE, PTF.DESCR_TIPO_FASE AS DESCRIZIONE_TIPO_FASE," +
        string.Format(UtenteDate, "PR") + @"
        FROM PRG_RICAVI PR
          LEFT OUTER JOIN PRG_FASI PF ON PF.ID_FASE = PR.ID_FASE
          LEFT OUTER JOIN PRG_TIPI_FASE PTF ON PTF.ID_TIPO_FASE = PF.ID_TIPO_FASE
          LEFT OUTER JOIN ART_ANAGRAFICA AA ON AA.ID_ARTICOLO = PR.ID_ARTICOLO
          LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = PR.ID_DIPENDENTE
          LEFT OUTER JOIN PRG_TIPI_RICAVO PTR ON PTR.ID_TIPO_RICAVO = PR.ID_TIPO_RICAVO" +
        string.Format(UtenteJoins, "PR") + @"
        WHERE PR.ID_PROGETTO = @id
        ORDER BY PR.DATA, PR.ID_RICAVO";

    /// <summary>
    /// Shared read helper for the queries whose rows are mapped from dictionaries. The optional
    /// param object supplies the named @ parameters.
    /// </summary>
    private List<Dictionary<string, object?>> Rows(string sql, object? param = null)
    {
        // A fresh connection per call. Methods that call Rows several times, such as Lookups,
        // therefore open one connection per query, one after another.
        using var conn = _db.Create();
        // Each Dapper dynamic row is cast to IDictionary and passed through AsDict. ToList runs
        // inside the using scope, so the lazy Select is fully enumerated before the connection is
        // disposed. Returning the bare Select would read after disposal.
        return conn.Query(sql, param).Select(r => ((IDictionary<string, object?>)r).AsDict()).ToList();
    }

    // ---- Tree ---------------------------------------------------------

    public virtual List<ProgettoTreeRow> TreeRows(int profId, int idUtente) =>
        Rows(SqlTree, new { profId, idUtente }).Select(r => new ProgettoTreeRow(
            Cols.IntOr(r, "ID_PROGETTO"), Cols.Integer(r, "ID_PROGETTO_PADRE"),
            Cols.Str(r, "COD_PROGETTO") ?? "", Cols.Str(r, "DESCR_PROGETTO") ?? "",
            Cols.Dt(r, "DATA_FINE").HasValue, Cols.Integer(r, "COLORE_PRIORITA"),
            Cols.IntOr(r, "IS_RESPONSABILE") == 1, Cols.IntOr(r, "IS_INTERFACCIA") == 1,
            Cols.Integer(r, "ID_TIPO_PROGETTO"))).ToList();

    /// <summary>PRG_PARAMETRI.STRUTTURA_PROGETTI: the tree keeps the ancestors of the visible projects.</summary>
    public virtual bool StrutturaProgetti()
    {
        // Takes the first row the query returns; an empty PRG_PARAMETRI gives null here.
        var row = Rows("SELECT TOP 1 STRUTTURA_PROGETTI FROM PRG_PARAMETRI").FirstOrDefault();
        // A missing parameter row reads as false; otherwise Cols.IsY on STRUTTURA_PROGETTI
        // decides.
        return row is not null && Cols.IsY(row, "STRUTTURA_PROGETTI");
    }

    // ---- Access facts ---------------------------------------------------

    public virtual bool Exists(int id)
    {
        // Uses its own connection rather than Rows, because it needs a single scalar.
        using var conn = _db.Create();
        // COUNT(*) is always returned as one value: 0 for a missing id gives false, and any
        // positive count gives true.
        return conn.ExecuteScalar<int>("SELECT COUNT(*) FROM PRG_PROGETTI WHERE ID_PROGETTO = @id", new { id }) > 0;
    }

    /// <summary>Null when the project does not exist; true for its responsabile and for a member of its interfacce.</summary>
    public virtual bool? CanOpen(int id, int idUtente)
    {
        // The condition is the same responsabile-or-interfaccia test that SqlTree computes as
        // IS_RESPONSABILE and IS_INTERFACCIA. The FROM on PRG_PROGETTI filtered by id returns no
        // row for an unknown project, which is how the null case arises.
        var row = Rows(@"
            SELECT CASE WHEN PP.ID_RESPONSABILE = @idUtente
                          OR EXISTS (SELECT 1 FROM V_PRG_INTERFACCE VPI
                                     WHERE VPI.ID_PROGETTO = PP.ID_PROGETTO AND VPI.ID_UTENTE = @idUtente)
                        THEN 1 ELSE 0 END AS CAN_OPEN
            FROM PRG_PROGETTI PP WHERE PP.ID_PROGETTO = @id", new { id, idUtente }).FirstOrDefault();
        // Three outcomes: null when no row came back, true when CAN_OPEN is 1, and false
        // otherwise.
        return row is null ? null : Cols.IntOr(row, "CAN_OPEN") == 1;
    }

    /// <summary>The project's responsabile (a user id); null for a missing project or one without responsabile.</summary>
    public virtual int? ResponsabileOf(int id)
    {
        // Queries directly with Dapper so the column can be read as a nullable int.
        using var conn = _db.Create();
        // QueryFirstOrDefault returns null both when no project matches and when ID_RESPONSABILE
        // is NULL. A caller needing to tell the two apart can use Exists.
        return conn.QueryFirstOrDefault<int?>("SELECT ID_RESPONSABILE FROM PRG_PROGETTI WHERE ID_PROGETTO = @id", new { id });
    }

    /// <summary>Whether the user is one of the project's interfacce, and whether one of those is an interface admin.</summary>
    public virtual (bool Interfaccia, bool InterfaceAdmin) InterfacciaMembership(int id, int idUtente)
    {
        // The SELECT has no FROM, so it always yields exactly one row and First never meets an
        // empty result. An unknown project simply gives two zeros. Membership comes from the
        // V_PRG_INTERFACCE view, while the admin flag is read from PRG_INTERFACCE through the
        // employee's ID_UTENTE with INTERFACE_ADMIN 'Y'.
        var row = Rows(@"
            SELECT CASE WHEN EXISTS (SELECT 1 FROM V_PRG_INTERFACCE VPI
                                     WHERE VPI.ID_PROGETTO = @id AND VPI.ID_UTENTE = @idUtente)
                        THEN 1 ELSE 0 END AS INTERFACCIA,
                   CASE WHEN EXISTS (SELECT 1 FROM PRG_INTERFACCE PI
                                       INNER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = PI.ID_DIPENDENTE
                                     WHERE PI.ID_PROGETTO = @id AND VUD.ID_UTENTE = @idUtente AND PI.INTERFACE_ADMIN = 'Y')
                        THEN 1 ELSE 0 END AS INTERFACE_ADMIN", new { id, idUtente }).First();
        // Both flags compare to 1, so a NULL or 0 from the CASE reads as false.
        return (Cols.IntOr(row, "INTERFACCIA") == 1, Cols.IntOr(row, "INTERFACE_ADMIN") == 1);
    }

    // ---- Detail and sections -------------------------------------------

    public virtual ProgettoDetail? Detail(int id) =>
        Rows(SqlDetail, new { id }).Select(ProgettoDetail.FromRow).FirstOrDefault();

    /// <summary>
    /// After FromRow, the `with` expression sets Version from the same raw row, passing
    /// InterfacceWriteRepository.Editable to ProgettoRowVersion.Of. The record's other fields stay
    /// as FromRow built them.
    /// </summary>
    public virtual List<ProgettoInterfaccia> Interfacce(int id) =>
        Rows(SqlInterfacce, new { id }).Select(r => ProgettoInterfaccia.FromRow(r) with
        {
            Version = ProgettoRowVersion.Of(r, InterfacceWriteRepository.Editable),
        }).ToList();

    /// <summary>
    /// The only section mapper that takes the RTF converter; the version uses
    /// RequisitiWriteRepository.Editable.
    /// </summary>
    public virtual List<ProgettoRequisito> Requisiti(int id) =>
        Rows(SqlRequisiti, new { id }).Select(r => ProgettoRequisito.FromRow(r, _rtf) with
        {
            Version = ProgettoRowVersion.Of(r, RequisitiWriteRepository.Editable),
        }).ToList();

    /// <summary>
    /// Unlike the sibling sections, no Version is attached here; the phase records carry only what
    /// ProgettoFase.FromRow reads, including the counts and sums of SqlFasi.
    /// </summary>
    public virtual List<ProgettoFase> Fasi(int id) =>
        Rows(SqlFasi, new { id }).Select(ProgettoFase.FromRow).ToList();

    /// <summary>
    /// Returns the interfaccia-phase links of every phase of the project in one list. The version
    /// uses InterfacceFasiWriteRepository.Editable.
    /// </summary>
    public virtual List<FaseInterfaccia> InterfacceFasi(int id) =>
        Rows(SqlInterfacceFasi, new { id }).Select(r => FaseInterfaccia.FromRow(r) with
        {
            Version = ProgettoRowVersion.Of(r, InterfacceFasiWriteRepository.Editable),
        }).ToList();

    /// <summary>
    /// Activities ordered by date and id; the version uses AttivitaWriteRepository.Editable.
    /// </summary>
    public virtual List<ProgettoAttivita> Attivita(int id) =>
        Rows(SqlAttivita, new { id }).Select(r => ProgettoAttivita.FromRow(r) with
        {
            Version = ProgettoRowVersion.Of(r, AttivitaWriteRepository.Editable),
        }).ToList();

    public virtual List<ProgettoCosto> Costi(int id, int idUtente, bool tutte) =>
        Rows(SqlCosti, new { id, idUtente, tutte = tutte ? 1 : 0 }).Select(r => ProgettoCosto.FromRow(r) with
        {
            Version = ProgettoRowVersion.Of(r, CostiWriteRepository.Editable),
        }).ToList();

    /// <summary>
    /// Revenues take no user or flag argument, so every caller gets the whole list; the version
    /// uses RicaviWriteRepository.Editable.
    /// </summary>
    public virtual List<ProgettoRicavo> Ricavi(int id) =>
        Rows(SqlRicavi, new { id }).Select(r => ProgettoRicavo.FromRow(r) with
        {
            Version = ProgettoRowVersion.Of(r, RicaviWriteRepository.Editable),
        }).ToList();

    /// <summary>Active contact persons of a conto.</summary>
    public virtual List<ContattoInterfLookup> ContattiDelConto(int idConto) =>
        Rows(@"SELECT ID_CONTATTO, LTRIM(ISNULL(COGNOME,'') + ' ' + ISNULL(NOME,'')) AS CONTATTO FROM GCF_CONTATTI
               WHERE ID_CONTO = @idConto AND ATTIVO = 'Y' ORDER BY CONTATTO", new { idConto })
            .Select(ContattoInterfLookup.FromRow).ToList();

    /// <summary>
    /// Document folders a project can point at: those of the professionalità scope the user may
    /// list (L or M on the folder), and the application-wide folders (no PROF_ID) only for a
    /// Documenti Pers1 holder.
    /// </summary>
    public virtual List<CartellaNode> CartelleDoc(int profId, int idUtente, bool documentiPers1) =>
        Rows(@"SELECT DC.ID_CARTELLA, DC.ID_PADRE, DC.DESCR_CARTELLA, dbo.sf_CreaPathCartella(DC.ID_CARTELLA) AS PATH
               FROM DOC_CARTELLE DC
                 LEFT JOIN DOC_PERMESSI DP ON DP.ID_CARTELLA = DC.ID_CARTELLA AND DP.ID_UTENTE = @idUtente
               WHERE DC.ID_TEMPLATE IS NULL
                 AND ((DC.PROF_ID = @profId AND (DP.L = 'Y' OR DP.M = 'Y'))
                   OR (DC.PROF_ID IS NULL AND 1 = @pers1))
               ORDER BY DC.DESCR_CARTELLA", new { profId, idUtente, pers1 = documentiPers1 ? 1 : 0 })
            .Select(CartellaNode.FromRow).ToList();

    // ---- Lookups --------------------------------------------------------

    public virtual List<TipoAttivitaLookup> TipiAttivita() =>
        Rows("SELECT ID_TIPO_ATTIVITA, DESCR_TIPO_ATTIVITA FROM PRG_TIPI_ATTIVITA WHERE ATTIVO = 'Y' ORDER BY SEQUENZA, DESCR_TIPO_ATTIVITA")
            .Select(TipoAttivitaLookup.FromRow).ToList();

    /// <summary>
    /// Active employees; without Personale Pers1 only the user's own employee record.
    /// </summary>
    public virtual List<DipendenteInterfLookup> Dipendenti(int profId, int idUtente, bool personalePers1) =>
        Rows(@"SELECT ID_DIPENDENTE, DESCR_DIPENDENTE FROM V_UTENTI_DIPENDENTI
               WHERE STATO = 1 AND (1 = @pers1 OR ID_UTENTE = @idUtente)
               ORDER BY DESCR_DIPENDENTE", new { idUtente, pers1 = personalePers1 ? 1 : 0 })
            .Select(r => new DipendenteInterfLookup(Cols.IntOr(r, "ID_DIPENDENTE"), Cols.Str(r, "DESCR_DIPENDENTE") ?? ""))
            .ToList();

    /// <summary>
    /// Fills the ProgettiLookups constructor by position, so the order of these twelve lists must
    /// follow its parameters. Each list runs its own query and connection, in sequence. The types
    /// of project, priority, cost and revenue, the functions and the users are filtered on ATTIVO
    /// or ATTIVA 'Y'. The interfaccia, requisito and fase types instead return inactive rows with
    /// their ATTIVO column. Responsabili are every active user, each with its reparto and the
    /// customer of its PROF_ID.
    /// </summary>
    public virtual ProgettiLookups Lookups(int id, int profId, int idUtente, bool personalePers1) => new(
        Rows(@"SELECT ID_TIPO_PROGETTO, DESCR_TIPO_PROGETTO, CLIENTE, ARTICOLO, VIS_REQUISITI, VIS_INTERFACCE,
                 VIS_FASI, VIS_EVENTI, VIS_COSTI, VIS_DOCUMENTI, VIS_ATTIVITA
               FROM PRG_TIPI_PROGETTO WHERE ATTIVO = 'Y' ORDER BY SEQUENZA, DESCR_TIPO_PROGETTO").Select(TipoProgettoLookup.FromRow).ToList(),
        Rows("SELECT ID_TIPO_PRIORITA, DESCR_PRIORITA, COLORE_PRIORITA FROM PRG_TIPI_PRIORITA WHERE ATTIVO = 'Y' ORDER BY SEQUENZA, DESCR_PRIORITA")
            .Select(PrioritaLookup.FromRow).ToList(),
        Rows(@"SELECT NU.ID_UTENTE, NU.DESCR_UTENTE, NR.DESCR_REPARTO, PC.DESCRIPTION FROM NGT_UTENTI NU
                 LEFT JOIN NGT_REPARTI NR ON NR.ID_REPARTO = NU.ID_REPARTO
                 LEFT JOIN PRO_CUSTOMERS PC ON PC.PROF_ID = NU.PROF_ID
               WHERE NU.ATTIVO = 'Y' ORDER BY NU.DESCR_UTENTE")
            .Select(ResponsabileLookup.FromRow).ToList(),
        Rows(@"SELECT ID_TIPO_INTERF, DESCR_TIPO_INTERF, FUNZIONE, DIPENDENTE, CLIENTE, FORNITORE, ATTIVO
               FROM PRG_TIPI_INTERF ORDER BY SEQUENZA, DESCR_TIPO_INTERF").Select(TipoInterfLookup.FromRow).ToList(),
        Rows("SELECT ID_TIPO_REQUISITO, DESCR_TIPO_REQUISITO, ATTIVO FROM PRG_TIPI_REQUISITI ORDER BY SEQUENZA, DESCR_TIPO_REQUISITO")
            .Select(TipoRequisitoLookup.FromRow).ToList(),
        Rows("SELECT ID_FUNZIONE, COD_FUNZIONE, DESCR_FUNZIONE FROM MSQ_FUNZIONI WHERE ATTIVA = 'Y' ORDER BY DESCR_FUNZIONE")
            .Select(FunzioneInterfLookup.FromRow).ToList(),
        Dipendenti(profId, idUtente, personalePers1),
        Rows("SELECT ID_TIPO_FASE, DESCR_TIPO_FASE, NOTIFICA, ATTIVO FROM PRG_TIPI_FASE ORDER BY SEQUENZA, DESCR_TIPO_FASE")
            .Select(TipoFaseLookup.FromRow).ToList(),
        TipiAttivita(),
        Rows("SELECT ID_TIPO_COSTO, DESCR_TIPO_COSTO, ARTICOLO FROM PRG_TIPI_COSTO WHERE ATTIVO = 'Y' ORDER BY SEQUENZA, DESCR_TIPO_COSTO")
            .Select(TipoCostoLookup.FromRow).ToList(),
        Rows("SELECT ID_TIPO_RICAVO, DESCR_TIPO_RICAVO, ARTICOLO FROM PRG_TIPI_RICAVO WHERE ATTIVO = 'Y' ORDER BY SEQUENZA, DESCR_TIPO_RICAVO")
            .Select(TipoRicavoLookup.FromRow).ToList(),
        Rows("SELECT COD_UM, DESCR_UM FROM ART_UM ORDER BY COD_UM").Select(UnitaMisuraLookup.FromRow).ToList());
}
