/*
 * Defines the "Progetti" lookup as one ConsultazioneDescriptor with nine tabs, each pairing a SQL
 * text with filter criteria, display columns, an optional ORDER BY and an optional visibility
 * predicate. Every query selects the same project header columns from PRG_PROGETTI aliased PP.
 * Every tab except "generale" then inner-joins its own detail table, so each row is one detail
 * record carrying its project's header. Criteria lists start from Project() and are extended by
 * With; column lists start from Base() and are extended by Columns. Visibility strings and
 * criteria use aliases that exist only in their own tab's query, and the SQL expects the
 * parameters @idUtente and @tuttiPrg.
 */
using System.Collections.Generic;

namespace Syrilio.Consultazioni;

/// Consultazione "Progetti": anagrafica dei progetti e, a seconda della scheda, anche promemoria,
/// attività, costi, ricavi, fasi, impegno risorse o documenti.
public static class ProgettiConsultazione
{
    /// <summary>
    /// The same value 38 is also written as a literal inside the Promemoria (DP.KORD_APP = 38) and
    /// Documenti (DAF.ID_ORIGINE = 38) SQL texts. Changing this constant does not change those
    /// joins, so all three must be kept in step by hand.
    /// </summary>
    public const int Kord = 38;

    /// <summary>
    /// The three conditions split reminder rows into disjoint groups. Rows with no executor form
    /// one group. Rows with an executor are split by whether DP.DATA_CHIUSURA is null. Together the
    /// groups cover every row. The conditions use the DP alias, which only the Promemoria query
    /// defines. Static initializers run in textual order, and Descriptor reads this field, so this
    /// declaration must stay above Descriptor or Descriptor would capture null.
    /// </summary>
    private static readonly CriterionDef Esecutore = CriterionDef.TriStateSet("esecutore",
        ("senza", "DP.ID_ESECUTORE IS NULL"),
        ("nonAttuati", "DP.ID_ESECUTORE IS NOT NULL AND DP.DATA_CHIUSURA IS NULL"),
        ("attuati", "DP.ID_ESECUTORE IS NOT NULL AND DP.DATA_CHIUSURA IS NOT NULL"));

    /// <summary>
    /// The start and end bounds form a half-open range [1 January of year Y, 1 January of Y+1),
    /// computed by the database from GETDATE() when the query runs. Using "&lt;" on the next year's
    /// start keeps values with a time of day on 31 December inside the range.
    /// </summary>
    private const string CurrentYearStart = "DATEFROMPARTS(YEAR(GETDATE()), 1, 1)";
    private const string CurrentYearEnd   = "DATEFROMPARTS(YEAR(GETDATE()) + 1, 1, 1)";

    // Visibilità: responsabile del progetto, membri del progetto (V_PRG_INTERFACCE) o utenti abilitati
    // a tutti i progetti; ogni scheda aggiunge le proprie regole.
    private const string ProjectMember =
        "PP.ID_RESPONSABILE = @idUtente OR 1 = @tuttiPrg OR EXISTS (SELECT 1 FROM V_PRG_INTERFACCE VPI WHERE VPI.ID_PROGETTO = PP.ID_PROGETTO AND VPI.ID_UTENTE = @idUtente)";
    private const string AttivitaVisibility =
        "PP.ID_RESPONSABILE = @idUtente OR 1 = @tuttiPrg OR EXISTS (SELECT 1 FROM V_PRG_INTERFACCE VPI WHERE VPI.ID_PROGETTO = PP.ID_PROGETTO AND VPI.ID_UTENTE = @idUtente) OR VUDA.ID_UTENTE = @idUtente OR PA.ID_UTENTE_INS = @idUtente";
    private const string CostiVisibility =
        "PP.ID_RESPONSABILE = @idUtente OR 1 = @tuttiPrg OR VUDC.ID_UTENTE = @idUtente OR PC.ID_UTENTE_INS = @idUtente";
    private const string RicaviVisibility =
        "PP.ID_RESPONSABILE = @idUtente OR 1 = @tuttiPrg";
    /// <summary>
    /// Shared by the "fasi" and "fasiRisorse" tabs. Both queries join V_UTENTI_DIPENDENTI as VUDF
    /// on the phase responsible, so the phase responsible also gains visibility.
    /// </summary>
    private const string FaseVisibility =
        "PP.ID_RESPONSABILE = @idUtente OR 1 = @tuttiPrg OR EXISTS (SELECT 1 FROM V_PRG_INTERFACCE VPI WHERE VPI.ID_PROGETTO = PP.ID_PROGETTO AND VPI.ID_UTENTE = @idUtente) OR VUDF.ID_UTENTE = @idUtente";
    /// <summary>
    /// Besides project membership, this rule grants access to the reminder's executor (VUDP), its
    /// inserting user and its last modifier. It relies on the DP and VUDP aliases of the Promemoria
    /// query.
    /// </summary>
    private const string PromemoriaVisibility =
        "PP.ID_RESPONSABILE = @idUtente OR 1 = @tuttiPrg OR EXISTS (SELECT 1 FROM V_PRG_INTERFACCE VPI WHERE VPI.ID_PROGETTO = PP.ID_PROGETTO AND VPI.ID_UTENTE = @idUtente) OR VUDP.ID_UTENTE = @idUtente OR DP.ID_UTENTE_INS = @idUtente OR DP.ID_UTENTE_ULT_MOD = @idUtente";

    /// <summary>
    /// The raw string starts with a blank line, so its text begins with a newline and ends without
    /// one. The SELECT text before it also ends without a newline, so that blank line is what keeps
    /// its last column from running into FROM. The same applies to the blank line that opens each
    /// tab's join suffix. INNER JOIN on PRG_TIPI_PROGETTO drops projects whose type has no match;
    /// the other lookups are LEFT JOINs and keep the project row.
    /// </summary>
    private const string ProjectFrom = """

        FROM PRG_PROGETTI PP
        INNER JOIN PRG_TIPI_PROGETTO PTP ON PTP.ID_TIPO_PROGETTO = PP.ID_TIPO_PROGETTO
        LEFT JOIN PRG_TIPI_PRIORITA PTPR ON PTPR.ID_TIPO_PRIORITA = PP.ID_TIPO_PRIORITA
        LEFT JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_UTENTE = PP.ID_RESPONSABILE
        LEFT JOIN GCF_ANAGRAFICA GCF ON GCF.ID_CONTO = PP.ID_CONTO
        LEFT JOIN ART_ANAGRAFICA AA ON AA.ID_ARTICOLO = PP.ID_ARTICOLO
        """;

    /// Colonne di testata comuni a ogni scheda.
    private const string ProjectSelect = """

        SELECT PP.ID_PROGETTO, PP.ID_PROGETTO_PADRE, PP.COD_PROGETTO, PP.DESCR_PROGETTO,
          PP.DATA_INIZIO, PP.DATA_FINE_PREV, PP.DATA_FINE, PP.ID_RESPONSABILE,
          PTP.DESCR_TIPO_PROGETTO, PTPR.DESCR_PRIORITA, VUD.DESCR_DIPENDENTE AS RESPONSABILE,
          GCF.RAGIONE_SOCIALE AS CLIENTE, AA.COD_ARTICOLO, AA.DESCR_ARTICOLO,
          PP.NOTE_TXT
        """ + "\n";

    /// <summary>
    /// Builds a fresh list on every call. With and Recaption modify the list they receive, so
    /// returning a shared instance would make tabs accumulate each other's criteria.
    /// </summary>
    private static List<CriterionDef> Project() => new()
    {
        CriterionDef.PrefixLike("codice", "PP.COD_PROGETTO"),
        CriterionDef.PrefixLike("descrizione", "PP.DESCR_PROGETTO"),
        CriterionDef.FlagOff("includiProgettiChiusi", "PP.DATA_FINE IS NULL"),
    };

    /// <summary>
    /// Replaces, in place, every entry whose Name equals name with the value returned by
    /// Captioned(label), then returns the same list. If no entry matches, the list is returned
    /// unchanged. In "generale" it relabels the common "includiProgettiChiusi" criterion as "Mostra
    /// chiusi".
    /// </summary>
    private static List<CriterionDef> Recaption(List<CriterionDef> criteria, string name, string label)
    {
        // Assigning by index, instead of using foreach, is what lets the replacement happen while
        // walking the list.
        for (var i = 0; i < criteria.Count; i++)
            if (criteria[i].Name == name) criteria[i] = criteria[i].Captioned(label);
        return criteria;
    }

    // Criteri comuni di progetto seguiti da quelli specifici della scheda.

    private static List<CriterionDef> With(params CriterionDef[] extra)
    {
        // The three common project criteria always come first, and the tab's extras are appended
        // after them in the order given.
        var criteria = Project();
        criteria.AddRange(extra);
        return criteria;
    }

    /// Stato della fase, a scelta tra quattro opzioni; se nessuna è scelta non si filtra.
    private static CriterionDef StatoFase() => CriterionDef.OptionSetAny("statoFase",
        ("avviateAperte", "PF.DATA_INIZIO IS NOT NULL AND PF.DATA_FINE IS NULL"),
        ("avviateConcluse", "PF.DATA_INIZIO IS NOT NULL AND PF.DATA_FINE IS NOT NULL"),
        ("previsteAvviate", "PF.DATA_INIZIO_PREV IS NOT NULL AND PF.DATA_INIZIO IS NOT NULL AND PF.DATA_FINE IS NULL"),
        ("previsteNonAvviate", "PF.DATA_INIZIO_PREV IS NOT NULL AND PF.DATA_INIZIO IS NULL"));

    /// <summary>
    /// The criterion name is always "soloAnnoCorrente", and column is pasted into the SQL text
    /// unchanged. For example, column "PA.DATA_ATTIVITA" yields "PA.DATA_ATTIVITA &gt;=
    /// DATEFROMPARTS(YEAR(GETDATE()), 1, 1) AND PA.DATA_ATTIVITA &lt; DATEFROMPARTS(YEAR(GETDATE())
    /// + 1, 1, 1)".
    /// </summary>
    private static CriterionDef SoloAnnoCorrente(string column, bool defaultOn) => CriterionDef.Flag("soloAnnoCorrente",
        $"{column} >= {CurrentYearStart} AND {column} < {CurrentYearEnd}", defaultOn);

    /// Fasi iniziate e finite nell'anno corrente, secondo le date effettive o quelle previste;
    /// disattivato di default.
    private static CriterionDef SoloAnnoCorrenteFasi() => CriterionDef.Flag("soloAnnoCorrente",
        "(PF.DATA_INIZIO >= DATEFROMPARTS(YEAR(GETDATE()), 1, 1) AND PF.DATA_FINE < DATEFROMPARTS(YEAR(GETDATE()) + 1, 1, 1))" +
        " OR (PF.DATA_INIZIO_PREV >= DATEFROMPARTS(YEAR(GETDATE()), 1, 1) AND PF.DATA_FINE_PREV < DATEFROMPARTS(YEAR(GETDATE()) + 1, 1, 1))",
        defaultOn: false);

    /// Intervalli da/a sulle date effettive e previste della fase, senza valore di default.
    private static CriterionDef[] FaseDates() => new[]
    {
        CriterionDef.DateFrom("dataInizioFaseDa", "PF.DATA_INIZIO"),
        CriterionDef.DateTo("dataInizioFaseA", "PF.DATA_INIZIO"),
        CriterionDef.DateFrom("dataFineFaseDa", "PF.DATA_FINE"),
        CriterionDef.DateTo("dataFineFaseA", "PF.DATA_FINE"),
        CriterionDef.DateFrom("dataInizioPrevFaseDa", "PF.DATA_INIZIO_PREV"),
        CriterionDef.DateTo("dataInizioPrevFaseA", "PF.DATA_INIZIO_PREV"),
        CriterionDef.DateFrom("dataFinePrevFaseDa", "PF.DATA_FINE_PREV"),
        CriterionDef.DateTo("dataFinePrevFaseA", "PF.DATA_FINE_PREV"),
    };

    /// <summary>
    /// The spread [.. FaseDates(), ...] flattens everything into one array for the params argument
    /// of With. Each call builds new lists, so "fasi" and "fasiRisorse" never share one. The VUDF
    /// and PF aliases used here are defined in both the Fasi and FasiRisorse queries.
    /// </summary>
    private static List<CriterionDef> FaseCriteria() => With([.. FaseDates(), SoloAnnoCorrenteFasi(), StatoFase(),
        CriterionDef.PrefixLike("responsabileFase", "VUDF.DESCR_DIPENDENTE"),
        CriterionDef.IdList("tipiFase", "PF.ID_TIPO_FASE")]);

    /// <summary>
    /// Ten header columns in display order, built fresh on every call because Columns appends to
    /// the returned list. Each name must match a column or alias in the header SELECT text that
    /// every query repeats.
    /// </summary>
    private static List<ColumnSpec> Base() => new()
    {
        new ColumnSpec("ID_PROGETTO", "Id", null, null, false),
        new ColumnSpec("COD_PROGETTO", "Codice", 125),
        new ColumnSpec("DESCR_PROGETTO", "Descrizione progetto", 270),
        new ColumnSpec("DESCR_TIPO_PROGETTO", "Tipo progetto", 170),
        new ColumnSpec("DESCR_PRIORITA", "Priorità", 120),
        new ColumnSpec("RESPONSABILE", "Responsabile", 170),
        new ColumnSpec("CLIENTE", "Cliente", 210),
        new ColumnSpec("DATA_INIZIO", "Data inizio", 105),
        new ColumnSpec("DATA_FINE_PREV", "Fine prevista", 110),
        new ColumnSpec("DATA_FINE", "Data fine", 105),
    };

    /// <summary>
    /// The header columns always come first, followed by the tab's extras. "fasi" passes the
    /// FaseColumns() array directly as the params argument.
    /// </summary>
    private static List<ColumnSpec> Columns(params ColumnSpec[] extra)
    {
        var columns = Base();
        columns.AddRange(extra);
        return columns;
    }

    /// Colonne specifiche della scheda fasi.
    private static ColumnSpec[] FaseColumns() =>
    [
        new("ID_FASE", "Id fase", null, null, false),
        new("COD_FASE", "Codice fase", 110),
        new("DESCR_FASE", "Descrizione fase", 240),
        new("DESCR_TIPO_FASE", "Tipo fase", 160),
        new("RESPONSABILE_FASE", "Responsabile fase", 170),
        new("DATA_INIZIO_PREV_FASE", "Inizio previsto", 115),
        new("DATA_FINE_PREV_FASE", "Fine prevista", 115),
        new("DATA_INIZIO_FASE", "Inizio", 105),
        new("DATA_FINE_FASE", "Fine", 105),
    ];

    /// <summary>
    /// Only the header columns and ProjectFrom joins, with no detail table, so the rows are
    /// projects rather than detail records. The text repeats ProjectFrom inline, so a change to
    /// those joins must be made in both places.
    /// </summary>
    private const string Generale = """
        SELECT PP.ID_PROGETTO, PP.ID_PROGETTO_PADRE, PP.COD_PROGETTO, PP.DESCR_PROGETTO,
          PP.DATA_INIZIO, PP.DATA_FINE_PREV, PP.DATA_FINE, PP.ID_RESPONSABILE,
          PTP.DESCR_TIPO_PROGETTO, PTPR.DESCR_PRIORITA, VUD.DESCR_DIPENDENTE AS RESPONSABILE,
          GCF.RAGIONE_SOCIALE AS CLIENTE, AA.COD_ARTICOLO, AA.DESCR_ARTICOLO,
          PP.NOTE_TXT

        FROM PRG_PROGETTI PP
        INNER JOIN PRG_TIPI_PROGETTO PTP ON PTP.ID_TIPO_PROGETTO = PP.ID_TIPO_PROGETTO
        LEFT JOIN PRG_TIPI_PRIORITA PTPR ON PTPR.ID_TIPO_PRIORITA = PP.ID_TIPO_PRIORITA
        LEFT JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_UTENTE = PP.ID_RESPONSABILE
        LEFT JOIN GCF_ANAGRAFICA GCF ON GCF.ID_CONTO = PP.ID_CONTO
        LEFT JOIN ART_ANAGRAFICA AA ON AA.ID_ARTICOLO = PP.ID_ARTICOLO
        """;

    /// <summary>
    /// INNER JOIN on DIS_PROMEMORIA keeps only projects that have reminders and yields one row per
    /// reminder. The CASE maps 'Y' to 'Positivo' and 'N' to 'Negativo'; any other value, including
    /// NULL, gives NULL. The executor is matched on ID_DIPENDENTE, whereas the header's VUD is
    /// matched on ID_UTENTE.
    /// </summary>
    private const string Promemoria = """
        SELECT PP.ID_PROGETTO, PP.ID_PROGETTO_PADRE, PP.COD_PROGETTO, PP.DESCR_PROGETTO,
          PP.DATA_INIZIO, PP.DATA_FINE_PREV, PP.DATA_FINE, PP.ID_RESPONSABILE,
          PTP.DESCR_TIPO_PROGETTO, PTPR.DESCR_PRIORITA, VUD.DESCR_DIPENDENTE AS RESPONSABILE,
          GCF.RAGIONE_SOCIALE AS CLIENTE, AA.COD_ARTICOLO, AA.DESCR_ARTICOLO,
          PP.NOTE_TXT
        , DP.ID_PROMEMORIA, DP.PROMEMORIA_GRUPPO, DP.DESCR_PROMEMORIA,
          DTP.DESCR_TIPO_PROMEMORIA, DSP.DESCR_STATO_PROMEMORIA,
          DP.DATA_INIZIO_PROMEMORIA, DP.ORARIO_INIZIO, DP.ORARIO_FINE,
          DP.DATA_CHIUSURA, DP.NOTE_CHIUSURA, CASE DP.ESITO WHEN 'Y' THEN 'Positivo' WHEN 'N' THEN 'Negativo' ELSE NULL END AS ESITO,
          VUDP.DESCR_DIPENDENTE AS DESCR_ESECUTORE
        """ + ProjectFrom + """

        INNER JOIN DIS_PROMEMORIA DP ON DP.KORD_APP = 38 AND DP.ID_ITEM = PP.ID_PROGETTO
        LEFT JOIN DIS_TIPI_PROMEMORIA DTP ON DTP.ID_TIPO_PROMEMORIA = DP.ID_TIPO_PROMEMORIA
        LEFT JOIN DIS_STATI_PROMEMORIA DSP ON DSP.ID_STATO_PROMEMORIA = DP.ID_STATO_PROMEMORIA
        LEFT JOIN V_UTENTI_DIPENDENTI VUDP ON VUDP.ID_DIPENDENTE = DP.ID_ESECUTORE
        """;

    /// <summary>
    /// One row per activity. PRG_FASI is LEFT JOINed, so an activity with no phase keeps its row,
    /// with null COD_FASE and DESCR_FASE.
    /// </summary>
    private const string Attivita = """
        SELECT PP.ID_PROGETTO, PP.ID_PROGETTO_PADRE, PP.COD_PROGETTO, PP.DESCR_PROGETTO,
          PP.DATA_INIZIO, PP.DATA_FINE_PREV, PP.DATA_FINE, PP.ID_RESPONSABILE,
          PTP.DESCR_TIPO_PROGETTO, PTPR.DESCR_PRIORITA, VUD.DESCR_DIPENDENTE AS RESPONSABILE,
          GCF.RAGIONE_SOCIALE AS CLIENTE, AA.COD_ARTICOLO, AA.DESCR_ARTICOLO,
          PP.NOTE_TXT
        , PA.ID_ATTIVITA, PA.DESCR_ATTIVITA, PA.DATA_ATTIVITA, PA.ORE,
          PA.PROGRAMMATA, PA.ORA_INIZIO, PA.ORA_FINE,
          VUDA.DESCR_DIPENDENTE AS ESECUTORE, PTA.DESCR_TIPO_ATTIVITA,
          PF.COD_FASE, PF.DESCR_FASE
        """ + ProjectFrom + """

        INNER JOIN PRG_ATTIVITA PA ON PA.ID_PROGETTO = PP.ID_PROGETTO
        LEFT JOIN V_UTENTI_DIPENDENTI VUDA ON VUDA.ID_DIPENDENTE = PA.ID_DIPENDENTE
        LEFT JOIN PRG_TIPI_ATTIVITA PTA ON PTA.ID_TIPO_ATTIVITA = PA.ID_TIPO_ATTIVITA
        LEFT JOIN PRG_FASI PF ON PF.ID_FASE = PA.ID_FASE
        """;

    /// <summary>
    /// IMPORTO is computed as ROUND(QTA * PREZZO, 2). For example, QTA 3 and PREZZO 12.345 give
    /// 37.035, which rounds to 37.04, and a null QTA or PREZZO gives a null IMPORTO. ID_UTENTE_INS
    /// is aliased to ID_UTENTE_INS_COSTO because the tab's OrderBy refers to output aliases, not to
    /// PC columns.
    /// </summary>
    private const string Costi = """
        SELECT PP.ID_PROGETTO, PP.ID_PROGETTO_PADRE, PP.COD_PROGETTO, PP.DESCR_PROGETTO,
          PP.DATA_INIZIO, PP.DATA_FINE_PREV, PP.DATA_FINE, PP.ID_RESPONSABILE,
          PTP.DESCR_TIPO_PROGETTO, PTPR.DESCR_PRIORITA, VUD.DESCR_DIPENDENTE AS RESPONSABILE,
          GCF.RAGIONE_SOCIALE AS CLIENTE, AA.COD_ARTICOLO, AA.DESCR_ARTICOLO,
          PP.NOTE_TXT
        , PC.ID_COSTO, PC.DATA AS DATA_COSTO, PC.DESCR_COSTO, PTC.DESCR_TIPO_COSTO,
          PC.COD_UM, PC.QTA, PC.PREZZO, ROUND(PC.QTA * PC.PREZZO, 2) AS IMPORTO,
          PC.ID_UTENTE_INS AS ID_UTENTE_INS_COSTO,
          VUDC.DESCR_DIPENDENTE AS ESECUTORE, PF.COD_FASE, PF.DESCR_FASE
        """ + ProjectFrom + """

        INNER JOIN PRG_COSTI PC ON PC.ID_PROGETTO = PP.ID_PROGETTO
        LEFT JOIN PRG_TIPI_COSTO PTC ON PTC.ID_TIPO_COSTO = PC.ID_TIPO_COSTO
        LEFT JOIN V_UTENTI_DIPENDENTI VUDC ON VUDC.ID_DIPENDENTE = PC.ID_DIPENDENTE
        LEFT JOIN PRG_FASI PF ON PF.ID_FASE = PC.ID_FASE
        """;

    /// <summary>
    /// Same shape as Costi, with PR and VUDR in place of PC and VUDC. ID_UTENTE_INS_RICAVO,
    /// DESCR_TIPO_RICAVO and DATA_RICAVO are the output names the "ricavi" OrderBy relies on.
    /// </summary>
    private const string Ricavi = """
        SELECT PP.ID_PROGETTO, PP.ID_PROGETTO_PADRE, PP.COD_PROGETTO, PP.DESCR_PROGETTO,
          PP.DATA_INIZIO, PP.DATA_FINE_PREV, PP.DATA_FINE, PP.ID_RESPONSABILE,
          PTP.DESCR_TIPO_PROGETTO, PTPR.DESCR_PRIORITA, VUD.DESCR_DIPENDENTE AS RESPONSABILE,
          GCF.RAGIONE_SOCIALE AS CLIENTE, AA.COD_ARTICOLO, AA.DESCR_ARTICOLO,
          PP.NOTE_TXT
        , PR.ID_RICAVO, PR.DATA AS DATA_RICAVO, PR.DESCR_RICAVO, PTR.DESCR_TIPO_RICAVO,
          PR.COD_UM, PR.QTA, PR.PREZZO, ROUND(PR.QTA * PR.PREZZO, 2) AS IMPORTO,
          PR.ID_UTENTE_INS AS ID_UTENTE_INS_RICAVO,
          VUDR.DESCR_DIPENDENTE AS ESECUTORE, PF.COD_FASE, PF.DESCR_FASE
        """ + ProjectFrom + """

        INNER JOIN PRG_RICAVI PR ON PR.ID_PROGETTO = PP.ID_PROGETTO
        LEFT JOIN PRG_TIPI_RICAVO PTR ON PTR.ID_TIPO_RICAVO = PR.ID_TIPO_RICAVO
        LEFT JOIN V_UTENTI_DIPENDENTI VUDR ON VUDR.ID_DIPENDENTE = PR.ID_DIPENDENTE
        LEFT JOIN PRG_FASI PF ON PF.ID_FASE = PR.ID_FASE
        """;

    /// <summary>
    /// The phase dates are aliased with a _FASE suffix because PP also selects DATA_INIZIO,
    /// DATA_FINE and DATA_FINE_PREV. Without the aliases the result would hold two columns with the
    /// same name. SEQUENZA_FASE and DATA_INIZIO_FASE are the names used by the tab's OrderBy.
    /// </summary>
    private const string Fasi = """
        SELECT PP.ID_PROGETTO, PP.ID_PROGETTO_PADRE, PP.COD_PROGETTO, PP.DESCR_PROGETTO,
          PP.DATA_INIZIO, PP.DATA_FINE_PREV, PP.DATA_FINE, PP.ID_RESPONSABILE,
          PTP.DESCR_TIPO_PROGETTO, PTPR.DESCR_PRIORITA, VUD.DESCR_DIPENDENTE AS RESPONSABILE,
          GCF.RAGIONE_SOCIALE AS CLIENTE, AA.COD_ARTICOLO, AA.DESCR_ARTICOLO,
          PP.NOTE_TXT
        , PF.ID_FASE, PF.ID_FASE_PADRE, PF.COD_FASE, PF.DESCR_FASE,
          PTF.DESCR_TIPO_FASE, PF.SEQUENZA AS SEQUENZA_FASE,
          PF.DATA_INIZIO AS DATA_INIZIO_FASE,
          PF.DATA_FINE AS DATA_FINE_FASE,
          PF.DATA_INIZIO_PREV AS DATA_INIZIO_PREV_FASE,
          PF.DATA_FINE_PREV AS DATA_FINE_PREV_FASE, PF.SOSPESA,
          VUDF.DESCR_DIPENDENTE AS RESPONSABILE_FASE
        """ + ProjectFrom + """

        INNER JOIN PRG_FASI PF ON PF.ID_PROGETTO = PP.ID_PROGETTO
        LEFT JOIN PRG_TIPI_FASE PTF ON PTF.ID_TIPO_FASE = PF.ID_TIPO_FASE
        LEFT JOIN V_UTENTI_DIPENDENTI VUDF ON VUDF.ID_DIPENDENTE = PF.ID_RESPONSABILE
        """;

    /// <summary>
    /// The join requires both DAF.ID_ORIGINE = 38 and a matching project. DOC_FILES is LEFT JOINed,
    /// so IS_COMPRESSED and FILE_SIZE are null when no stored file row matches. The creator is
    /// looked up in NGT_UTENTI by user id rather than through V_UTENTI_DIPENDENTI.
    /// </summary>
    private const string Documenti = """
        SELECT PP.ID_PROGETTO, PP.ID_PROGETTO_PADRE, PP.COD_PROGETTO, PP.DESCR_PROGETTO,
          PP.DATA_INIZIO, PP.DATA_FINE_PREV, PP.DATA_FINE, PP.ID_RESPONSABILE,
          PTP.DESCR_TIPO_PROGETTO, PTPR.DESCR_PRIORITA, VUD.DESCR_DIPENDENTE AS RESPONSABILE,
          GCF.RAGIONE_SOCIALE AS CLIENTE, AA.COD_ARTICOLO, AA.DESCR_ARTICOLO,
          PP.NOTE_TXT
        , DAF.ID_FILE, DAF.ID_DOC_FILE, DAF.ESTENSIONE_FILE, DCG.DESCR_GRUPPO,
          DAF.DESCRIZIONE, DAF.DATA_CREAZIONE, DAF.DATA_ULTIMA_MOD,
          NUD.DESCR_UTENTE AS DESCR_CREATORE, DF.IS_COMPRESSED, DF.FILE_SIZE
        """ + ProjectFrom + """

        INNER JOIN DOC_ALTRI_FILE DAF ON DAF.ID_ORIGINE = 38 AND DAF.ID_PROGETTO = PP.ID_PROGETTO
        LEFT JOIN DOC_COMM_GROUPS DCG ON DCG.ID_DOC_COMM_GROUP = DAF.ID_DOC_COMM_GROUP
        LEFT JOIN NGT_UTENTI NUD ON NUD.ID_UTENTE = DAF.ID_CREATORE
        LEFT JOIN DOC_FILES DF ON DF.ID_DOC_FILE = DAF.ID_DOC_FILE
        """;

    /// <summary>
    /// Both joins are INNER, so a project document with no row in V_DOC_REVISIONI_VALIDE is
    /// dropped. A document matching several rows there yields one result row for each.
    /// </summary>
    private const string Collegati = """
        SELECT PP.ID_PROGETTO, PP.ID_PROGETTO_PADRE, PP.COD_PROGETTO, PP.DESCR_PROGETTO,
          PP.DATA_INIZIO, PP.DATA_FINE_PREV, PP.DATA_FINE, PP.ID_RESPONSABILE,
          PTP.DESCR_TIPO_PROGETTO, PTPR.DESCR_PRIORITA, VUD.DESCR_DIPENDENTE AS RESPONSABILE,
          GCF.RAGIONE_SOCIALE AS CLIENTE, AA.COD_ARTICOLO, AA.DESCR_ARTICOLO,
          PP.NOTE_TXT
        , PD.ID_DOCUMENTO, PD.ID_REVISIONE, PD.NOTE,
          V.COD_DOCUMENTO, V.DESCR_DOCUMENTO, V.DESCR_TIPO_DOCUMENTO,
          V.NRO_REVISIONE, V.DATA_APPROVAZIONE, V.ESTENSIONE_FILE, V.DESCR_UBICAZIONE
        """ + ProjectFrom + """

        INNER JOIN PRG_DOCUMENTI PD ON PD.ID_PROGETTO = PP.ID_PROGETTO
        INNER JOIN V_DOC_REVISIONI_VALIDE V ON V.ID_DOCUMENTO = PD.ID_DOCUMENTO
        """;

    /// <summary>
    /// Three INNER JOINs (phase, phase-resource link, resource) give one row per phase and assigned
    /// resource; phases with no resource are dropped. PI is matched on both project and ID_INTERF.
    /// V_UTENTI_DIPENDENTI is joined twice, as VUDF for the phase responsible and as PID for the
    /// resource.
    /// </summary>
    private const string FasiRisorse = """
        SELECT PP.ID_PROGETTO, PP.ID_PROGETTO_PADRE, PP.COD_PROGETTO, PP.DESCR_PROGETTO,
          PP.DATA_INIZIO, PP.DATA_FINE_PREV, PP.DATA_FINE, PP.ID_RESPONSABILE,
          PTP.DESCR_TIPO_PROGETTO, PTPR.DESCR_PRIORITA, VUD.DESCR_DIPENDENTE AS RESPONSABILE,
          GCF.RAGIONE_SOCIALE AS CLIENTE, AA.COD_ARTICOLO, AA.DESCR_ARTICOLO,
          PP.NOTE_TXT
        , PF.ID_FASE, PF.COD_FASE, PF.DESCR_FASE, PTF.DESCR_TIPO_FASE,
          PF.SEQUENZA AS SEQUENZA_FASE,
          PF.DATA_INIZIO AS DATA_INIZIO_FASE, PF.DATA_FINE AS DATA_FINE_FASE,
          PF.DATA_INIZIO_PREV AS DATA_INIZIO_PREV_FASE, PF.DATA_FINE_PREV AS DATA_FINE_PREV_FASE,
          VUDF.DESCR_DIPENDENTE AS RESPONSABILE_FASE,
          PI.ID_INTERF, PI.ID_DIPENDENTE, PID.DESCR_DIPENDENTE AS RISORSA,
          PIF.ORE_PREVISTE, PIF.NOTE AS NOTE_RISORSA
        """ + ProjectFrom + """

        INNER JOIN PRG_FASI PF ON PF.ID_PROGETTO = PP.ID_PROGETTO
        LEFT JOIN PRG_TIPI_FASE PTF ON PTF.ID_TIPO_FASE = PF.ID_TIPO_FASE
        LEFT JOIN V_UTENTI_DIPENDENTI VUDF ON VUDF.ID_DIPENDENTE = PF.ID_RESPONSABILE
        INNER JOIN PRG_INTERF_FASI PIF ON PIF.ID_PROGETTO = PP.ID_PROGETTO AND PIF.ID_FASE = PF.ID_FASE
        INNER JOIN PRG_INTERFACCE PI ON PI.ID_PROGETTO = PP.ID_PROGETTO AND PI.ID_INTERF = PIF.ID_INTERF
        LEFT JOIN V_UTENTI_DIPENDENTI PID ON PID.ID_DIPENDENTE = PI.ID_DIPENDENTE
        """;

    /// <summary>
    /// Built once, during static initialization, after the static fields declared above it. The
    /// "PP" and "ID_PROGETTO" arguments match the alias and key column present in every query, and
    /// each tab also passes "PP.ID_PROGETTO". "generale", "documenti" and "docCollegati" pass no
    /// VisibilityWhere. "fasiRisorse" sorts by DATA_INIZIO_FASE even though it does not display
    /// that column, which works because OrderBy refers to names in the SELECT, not to the column
    /// list.
    /// </summary>
    public static readonly ConsultazioneDescriptor Descriptor = new(
        "progetti",
        Kord,
        new List<ConsultazioneTab>
        {
            new("generale", "Generale", Generale, "PP.ID_PROGETTO",
                Recaption(With(
                    CriterionDef.PrefixLike("cliente", "GCF.RAGIONE_SOCIALE"),
                    CriterionDef.PrefixLike("articolo", "AA.DESCR_ARTICOLO"),
                    CriterionDef.PrefixLike("responsabile", "VUD.DESCR_DIPENDENTE"),
                    CriterionDef.DateFrom("dataInizioDa", "PP.DATA_INIZIO"),
                    CriterionDef.DateTo("dataFineA", "PP.DATA_FINE"),
                    SoloAnnoCorrente("PP.DATA_INIZIO", defaultOn: false),
                    CriterionDef.IdList("tipiProgetto", "PP.ID_TIPO_PROGETTO")),
                    "includiProgettiChiusi", "Mostra chiusi"),
                true,
                true,
                Columns: Columns(new ColumnSpec("NOTE_TXT", "Note", 230))),
            new("promemoria", "Promemoria", Promemoria, "PP.ID_PROGETTO",
                With(
                    CriterionDef.PrefixLike("nomeEsecutore", "VUDP.DESCR_DIPENDENTE").Captioned("Esecutore"),
                    CriterionDef.DateFrom("daDataInizio", "DP.DATA_INIZIO_PROMEMORIA"),
                    CriterionDef.DateTo("aDataInizio", "DP.DATA_INIZIO_PROMEMORIA"),
                    CriterionDef.DateFrom("daDataChiusura", "DP.DATA_CHIUSURA"),
                    CriterionDef.DateTo("aDataChiusura", "DP.DATA_CHIUSURA"),
                    CriterionDef.IdList("tipiPromemoria", "DP.ID_TIPO_PROMEMORIA"),
                    CriterionDef.IdList("statiPromemoria", "DP.ID_STATO_PROMEMORIA"),
                    Esecutore),
                Columns: Columns(
                    new ColumnSpec("ID_PROMEMORIA", "N. ro", 80),
                    new ColumnSpec("DESCR_PROMEMORIA", "Descrizione", 250),
                    new ColumnSpec("DESCR_TIPO_PROMEMORIA", "Tipo", 150),
                    new ColumnSpec("DESCR_STATO_PROMEMORIA", "Stato", 150),
                    new ColumnSpec("DATA_INIZIO_PROMEMORIA", "Data", 105),
                    new ColumnSpec("DESCR_ESECUTORE", "Esecutore", 170)),
                VisibilityWhere: PromemoriaVisibility),
            new("attivita", "Attività", Attivita, "PP.ID_PROGETTO",
                With(
                    CriterionDef.NumberFrom("nroAttivitaDa", "PA.ID_ATTIVITA").Captioned("Dal n.ro"),
                    CriterionDef.NumberTo("nroAttivitaA", "PA.ID_ATTIVITA").Captioned("al"),
                    CriterionDef.DateFrom("dataAttivitaDa", "PA.DATA_ATTIVITA").Captioned("Data Dal"),
                    CriterionDef.DateTo("dataAttivitaA", "PA.DATA_ATTIVITA").Captioned("al"),
                    CriterionDef.PrefixLike("esecutoreAttivita", "VUDA.DESCR_DIPENDENTE"),
                    SoloAnnoCorrente("PA.DATA_ATTIVITA", defaultOn: true),
                    CriterionDef.IdList("tipiAttivita", "PA.ID_TIPO_ATTIVITA").Captioned("Tipo attività")),
                Columns: Columns(
                    new ColumnSpec("ID_ATTIVITA", "Id attività", null, null, false),
                    new ColumnSpec("DATA_ATTIVITA", "Data", 105),
                    new ColumnSpec("DESCR_ATTIVITA", "Descrizione attività", 260),
                    new ColumnSpec("DESCR_TIPO_ATTIVITA", "Tipo attività", 160),
                    new ColumnSpec("ESECUTORE", "Esecutore", 170),
                    new ColumnSpec("ORE", "Ore", 80, Alignment: "right"),
                    new ColumnSpec("PROGRAMMATA", "Programmata", 105, Alignment: "center", Format: "flagYN")),
                VisibilityWhere: AttivitaVisibility),
            new("costi", "Costi", Costi, "PP.ID_PROGETTO",
                With(
                    CriterionDef.NumberFrom("nroCostoDa", "PC.ID_COSTO").Captioned("Dal n.ro"),
                    CriterionDef.NumberTo("nroCostoA", "PC.ID_COSTO").Captioned("al"),
                    CriterionDef.DateFrom("dataCostoDa", "PC.DATA").Captioned("Data Dal"),
                    CriterionDef.DateTo("dataCostoA", "PC.DATA").Captioned("al"),
                    CriterionDef.PrefixLike("esecutoreCosto", "VUDC.DESCR_DIPENDENTE"),
                    SoloAnnoCorrente("PC.DATA", defaultOn: true),
                    CriterionDef.IdList("tipiCosto", "PC.ID_TIPO_COSTO").Captioned("Tipo costo")),
                Columns: Columns(
                    new ColumnSpec("ID_COSTO", "Id costo", null, null, false),
                    new ColumnSpec("DATA_COSTO", "Data", 105),
                    new ColumnSpec("DESCR_COSTO", "Descrizione costo", 240),
                    new ColumnSpec("DESCR_TIPO_COSTO", "Tipo costo", 160),
                    new ColumnSpec("ESECUTORE", "Esecutore", 170),
                    new ColumnSpec("QTA", "Quantità", 90, Alignment: "right"),
                    new ColumnSpec("PREZZO", "Prezzo", 100, Alignment: "right"),
                    new ColumnSpec("IMPORTO", "Importo", 110, Alignment: "right")),
                OrderBy: "ID_UTENTE_INS_COSTO, DESCR_TIPO_COSTO, DATA_COSTO, ID_PROGETTO",
                VisibilityWhere: CostiVisibility),
            new("ricavi", "Ricavi", Ricavi, "PP.ID_PROGETTO",
                With(
                    CriterionDef.NumberFrom("nroRicavoDa", "PR.ID_RICAVO").Captioned("Dal n.ro"),
                    CriterionDef.NumberTo("nroRicavoA", "PR.ID_RICAVO").Captioned("al"),
                    CriterionDef.DateFrom("dataRicavoDa", "PR.DATA").Captioned("Data Dal"),
                    CriterionDef.DateTo("dataRicavoA", "PR.DATA").Captioned("al"),
                    CriterionDef.PrefixLike("esecutoreRicavo", "VUDR.DESCR_DIPENDENTE"),
                    SoloAnnoCorrente("PR.DATA", defaultOn: true),
                    CriterionDef.IdList("tipiRicavo", "PR.ID_TIPO_RICAVO").Captioned("Tipo ricavo")),
                Columns: Columns(
                    new ColumnSpec("ID_RICAVO", "Id ricavo", null, null, false),
                    new ColumnSpec("DATA_RICAVO", "Data", 105),
                    new ColumnSpec("DESCR_RICAVO", "Descrizione ricavo", 240),
                    new ColumnSpec("DESCR_TIPO_RICAVO", "Tipo ricavo", 160),
                    new ColumnSpec("ESECUTORE", "Esecutore", 170),
                    new ColumnSpec("QTA", "Quantità", 90, Alignment: "right"),
                    new ColumnSpec("PREZZO", "Prezzo", 100, Alignment: "right"),
                    new ColumnSpec("IMPORTO", "Importo", 110, Alignment: "right")),
                OrderBy: "ID_UTENTE_INS_RICAVO, DESCR_TIPO_RICAVO, DATA_RICAVO, ID_PROGETTO",
                VisibilityWhere: RicaviVisibility),
            new("fasi", "Fasi", Fasi, "PP.ID_PROGETTO",
                FaseCriteria(),
                Columns: Columns(FaseColumns()),
                OrderBy: "SEQUENZA_FASE, DATA_INIZIO_FASE",
                VisibilityWhere: FaseVisibility),
            new("fasiRisorse", "Impegno risorse", FasiRisorse, "PP.ID_PROGETTO",
                FaseCriteria(),
                Columns: Columns(
                    new ColumnSpec("ID_FASE", "Id fase", null, null, false),
                    new ColumnSpec("COD_FASE", "Codice fase", 110),
                    new ColumnSpec("DESCR_FASE", "Descrizione fase", 240),
                    new ColumnSpec("DESCR_TIPO_FASE", "Tipo fase", 160),
                    new ColumnSpec("RESPONSABILE_FASE", "Responsabile fase", 170),
                    new ColumnSpec("RISORSA", "Risorsa", 180),
                    new ColumnSpec("ORE_PREVISTE", "Ore previste", 105, Alignment: "right"),
                    new ColumnSpec("NOTE_RISORSA", "Note", 220)),
                OrderBy: "SEQUENZA_FASE, DATA_INIZIO_FASE",
                VisibilityWhere: FaseVisibility),
            new("documenti", "Documenti comunicazioni", Documenti, "PP.ID_PROGETTO",
                With(
                    CriterionDef.PrefixLike("gruppo", "DCG.DESCR_GRUPPO"),
                    CriterionDef.PrefixLike("descrizioneDocumento", "DAF.DESCRIZIONE")),
                Columns: Columns(
                    new ColumnSpec("ID_FILE", "Id file", null, null, false),
                    new ColumnSpec("ESTENSIONE_FILE", "Tipo file", 90, Alignment: "center", Format: "fileIcon"),
                    new ColumnSpec("DESCR_GRUPPO", "Gruppo", 140),
                    new ColumnSpec("DESCRIZIONE", "Descrizione documento", 280),
                    new ColumnSpec("DATA_CREAZIONE", "Creato il", 110)),
                OrderBy: "ID_PROGETTO"),
            new("docCollegati", "Documenti collegati", Collegati, "PP.ID_PROGETTO",
                With(
                    CriterionDef.PrefixLike("descrizioneDocumento", "V.DESCR_DOCUMENTO")),
                Columns: Columns(
                    new ColumnSpec("ID_DOCUMENTO", "Id documento", null, null, false),
                    new ColumnSpec("COD_DOCUMENTO", "Codice documento", 140),
                    new ColumnSpec("DESCR_DOCUMENTO", "Descrizione documento", 260),
                    new ColumnSpec("DESCR_TIPO_DOCUMENTO", "Tipo documento", 180),
                    new ColumnSpec("NRO_REVISIONE", "Rev.", 65, Alignment: "right"),
                    new ColumnSpec("DATA_APPROVAZIONE", "Data approvazione", 120),
                    new ColumnSpec("NOTE", "Note", 220)),
                OrderBy: "ID_PROGETTO"),
        },
        "PROGETTI",
        "Progetti",
        "ID_PROGETTO",
        "PP",
        true);
}
