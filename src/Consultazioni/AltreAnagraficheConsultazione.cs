/*
 * Describes a multi-tab search over the CES_ANAGRAFICA asset register, published as one
 * `ConsultazioneDescriptor`. Each tab pairs a SQL query with filter criteria, grid columns and an
 * optional visibility fragment; the queries are built by concatenating shared SELECT/FROM
 * fragments. Criteria and column lists come from small factory methods that return a fresh list on
 * every call, so tabs never share or mutate each other's lists. The "programmi" tab adds a
 * post-processing step, `ExpandProgrammaCompleto`, that reads request criteria and adds computed
 * future occurrences of recurring programmes to the fetched rows. Static fields initialise in
 * declaration order, so every fragment `Descriptor` uses must stay declared above it.
 */
using System.Globalization;
using Syrilio.Evento.Domain;

namespace Syrilio.Consultazioni;

/// <summary>
/// Static holder of the descriptor and its helpers; it has no instance state and every field is
/// either a constant or set once during type initialisation.
/// </summary>
public static class AltreAnagraficheConsultazione
{
    /// <summary>
    /// Passed to the descriptor as its Kord. The SQL literals below (`DP.KORD_APP = 22`,
    /// `DAF.ID_ORIGINE = 22`, `WHEN ERTI.KORD_APP = 22`) repeat the same number as plain text, so
    /// they do not change if this constant does.
    /// </summary>
    public const int Kord = 22;

    /// <summary>
    /// Display order of the tabs: `Descriptor` sorts its tab array by each id's index here. An id
    /// missing from this list gets -1 from `Array.IndexOf` and would sort before "generale". All
    /// eleven tab ids declared below are present.
    /// </summary>
    private static readonly string[] DelphiTabOrder =
    [
        "generale",
        "interventi",
        "programmi",
        "costi",
        "documentiInterventi",
        "docCollegatiInterventi",
        "promemoria",
        "documenti",
        "docCollegati",
        "utilizzatori",
        "articoli"
    ];

    private const string AssetVisibilityPers1 =
        "EXISTS (SELECT 1 FROM CES_PERMESSI CP WHERE CP.ID_CESPITE = CA.ID_CESPITE AND CP.ID_UTENTE = @idUtente AND CP.V = 'Y' AND CP.O = 'Y') OR 1 = @cesPers1 OR CA.ID_REFERENTE = @idUtente OR CA.ID_RESPONSABILE = @idDip";

    private const string AssetVisibilityPers2 =
        "EXISTS (SELECT 1 FROM CES_PERMESSI CP WHERE CP.ID_CESPITE = CA.ID_CESPITE AND CP.ID_UTENTE = @idUtente AND CP.V = 'Y' AND CP.O = 'Y') OR 1 = @cesPers2 OR CA.ID_REFERENTE = @idUtente OR CA.ID_RESPONSABILE = @idDip";

    private const string PromemoriaVisibility =
        "EXISTS (SELECT 1 FROM CES_PERMESSI CP WHERE CP.ID_CESPITE = CA.ID_CESPITE AND CP.ID_UTENTE = @idUtente AND CP.V = 'Y' AND CP.O = 'Y') OR 1 = @cesPers1 OR CA.ID_REFERENTE = @idUtente OR CA.ID_RESPONSABILE = @idDip OR DP.ID_UTENTE_INS = @idUtente OR DP.ID_UTENTE_ULT_MOD = @idUtente";

    /// <summary>
    /// Three conditions on the reminder executor and closing date. They split every row into
    /// exactly one case: no executor ("senza"), an executor but no closing date ("nonAttuati"), or
    /// an executor and a closing date ("attuati").
    /// </summary>
    private static readonly CriterionDef Esecutore = CriterionDef.TriStateSet("esecutore",
    [
        new("senza", "DP.ID_ESECUTORE IS NULL"),
        new("nonAttuati", "DP.ID_ESECUTORE IS NOT NULL AND DP.DATA_CHIUSURA IS NULL"),
        new("attuati", "DP.ID_ESECUTORE IS NOT NULL AND DP.DATA_CHIUSURA IS NOT NULL")
    ]);

    /// <summary>
    /// Smallest criteria set: code and description prefix searches plus the "soloAttivi" flag,
    /// which excludes assets whose state id is 9. A new list is built on each call.
    /// </summary>
    private static List<CriterionDef> BasicCore() =>
    [
        CriterionDef.PrefixLike("codice", "CA.COD_CESPITE"),
        CriterionDef.PrefixLike("descrizione", "CA.DESCR_CESPITE"),
        CriterionDef.Flag("soloAttivi", "CA.ID_STATO_CESPITE <> 9", true)
    ];

    /// <summary>
    /// Basic criteria with a location prefix search added. Inserting at index 2 gives the order
    /// codice, descrizione, ubicazione, soloAttivi, so location appears before the active flag
    /// rather than after it.
    /// </summary>
    private static List<CriterionDef> Core()
    {
        var criteria = BasicCore();
        // Filters on CTU.DESCR_UBICAZIONE, so only queries that join CES_TAB_UBICAZIONI as CTU can
        // use criteria built from `Core`.
        criteria.Insert(2, CriterionDef.PrefixLike("ubicazione", "CTU.DESCR_UBICAZIONE"));
        return criteria;
    }

    /// <summary>
    /// Appends tab-specific criteria after the four `Core` entries. Used by tabs whose query joins
    /// the location table and which should offer the location search.
    /// </summary>
    private static List<CriterionDef> With(params CriterionDef[] extra)
    {
        var criteria = Core();
        criteria.AddRange(extra);
        return criteria;
    }

    /// <summary>
    /// Re-captions the "soloAttivi" entry as "Solo beni attivi", keeping its position. It rewrites
    /// the passed list in place and returns that same list, which is harmless only because every
    /// caller passes a list freshly built by `WithBasic`.
    /// </summary>
    private static List<CriterionDef> Beni(List<CriterionDef> criteria)
    {
        for (var index = 0; index < criteria.Count; index++)
            if (criteria[index].Name == "soloAttivi")
                criteria[index] = criteria[index].Captioned("Solo beni attivi");
        return criteria;
    }

    /// <summary>
    /// Like `With` but starts from `BasicCore`, so the result has no location criterion;
    /// tab-specific entries follow the three basic ones.
    /// </summary>
    private static List<CriterionDef> WithBasic(params CriterionDef[] extra)
    {
        var criteria = BasicCore();
        criteria.AddRange(extra);
        return criteria;
    }

    /// <summary>
    /// Twelve columns placed first on every tab's grid. Each tab's query must therefore return
    /// ID_CESPITE, COD_CESPITE, DESCR_CESPITE, DESCR_TIPO_CESPITE, DESCR_STATO_CESPITE,
    /// DESCR_UBICAZIONE, MODELLO, MATRICOLA_COSTRUTTORE, MARCA, COSTRUTTORE, RESPONSABILE and
    /// REFERENTE. All eleven queries below do.
    /// </summary>
    private static List<ColumnSpec> Base() =>
    [
        new ColumnSpec("ID_CESPITE", "Id", null, null, false),
        new ColumnSpec("COD_CESPITE", "Codice", 125),
        new ColumnSpec("DESCR_CESPITE", "Descrizione", 260),
        new ColumnSpec("DESCR_TIPO_CESPITE", "Tipo", 170),
        new ColumnSpec("DESCR_STATO_CESPITE", "Stato", 120),
        new ColumnSpec("DESCR_UBICAZIONE", "Ubicazione", 190),
        new ColumnSpec("MODELLO", "Modello", 140),
        new ColumnSpec("MATRICOLA_COSTRUTTORE", "Matricola", 120),
        new ColumnSpec("MARCA", "Marca", 130),
        new ColumnSpec("COSTRUTTORE", "Costruttore", 160),
        new ColumnSpec("RESPONSABILE", "Responsabile", 170),
        new ColumnSpec("REFERENTE", "Referente", 160)
    ];

    /// <summary>
    /// Base columns followed by the tab's own columns in the order given; a fresh list per call, so
    /// tabs never share one.
    /// </summary>
    private static List<ColumnSpec> Columns(params ColumnSpec[] extra)
    {
        var columns = Base();
        columns.AddRange(extra);
        return columns;
    }

    /// <summary>
    /// Joins shared by the asset tabs. Only the type table is an INNER JOIN, so an asset with no
    /// matching CES_TIPI_CESPITE row never appears; state, location, owner, supplier, responsible
    /// and referent are optional. The leading blank line keeps a line break when this is
    /// concatenated after a SELECT.
    /// </summary>
    private const string AssetFrom =
        """

        FROM CES_ANAGRAFICA CA
        INNER JOIN CES_TIPI_CESPITE CTC ON CTC.ID_TIPI_INFRSTR = CA.ID_TIPO_CESPITE
        LEFT JOIN CES_TAB_STATI CTS ON CTS.ID_STATO_CESPITE = CA.ID_STATO_CESPITE
        LEFT JOIN CES_TAB_UBICAZIONI CTU ON CTU.ID_UBICAZIONE = CA.ID_UBICAZIONE
        LEFT JOIN GCF_ANAGRAFICA GAP ON GAP.ID_CONTO = CA.ID_CONTO_PROPRIETA
        LEFT JOIN GCF_ANAGRAFICA GAF ON GAF.ID_CONTO = CA.ID_CONTO_FORNITORE
        LEFT JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = CA.ID_RESPONSABILE
        LEFT JOIN NGT_UTENTI NUR ON NUR.ID_UTENTE = CA.ID_REFERENTE
        """;

    /// <summary>
    /// Asset column list with a leading and a trailing blank line, so it can be concatenated before
    /// a FROM block or before an extra column fragment that begins with a comma.
    /// </summary>
    private const string AssetSelect =
        """

        SELECT CA.ID_CESPITE, CA.ID_CESPITE_PADRE, CA.COD_CESPITE, CA.DESCR_CESPITE,
          CTC.DESCR_TIPO_CESPITE, CTS.DESCR_STATO_CESPITE, CTU.DESCR_UBICAZIONE,
          CA.NRO_IDENTIFICAZIONE, CA.MODELLO, CA.MATRICOLA_COSTRUTTORE, CA.MARCA, CA.COSTRUTTORE,
          CA.DATA_ACQUISTO, CA.DATA_ENTRATA_FUNZIONE, CA.DATA_DISMISSIONE,
          GAP.RAGIONE_SOCIALE AS PROPRIETARIO, GAF.RAGIONE_SOCIALE AS FORNITORE,
          VUD.DESCR_DIPENDENTE AS RESPONSABILE, NUR.DESCR_UTENTE AS REFERENTE,
          CA.NOTE_TXT

        """;

    /// <summary>
    /// Built from two constants when the type initialises; it must stay declared above
    /// `Descriptor`, or that initialiser would read null.
    /// </summary>
    private static readonly string Generale = AssetSelect + AssetFrom;

    /// <summary>
    /// Adds intervention columns after the asset columns. The appended fragment starts with a comma
    /// that continues the SELECT list after CA.NOTE_TXT. ORE_PREVISTE comes from the programme
    /// (MPO), while ORE_EFFETTIVE comes from the intervention itself.
    /// </summary>
    private static readonly string InterventiSelect =
        AssetSelect +
        """
        ,
          MTO.ID_TESTATA_OP, MTO.DATA, MTO.DATA_PREVISTA, MTO.DATA_FINE_PREVISTA,
          MTO.DESCR_OPERAZIONE_TXT, MTO.STATO, MTO.COSTO_FISSO, MTO.COSTO_TOTALE,
          MPO.ORE_LAVORO_PREVISTE AS ORE_PREVISTE,
          MTO.ORE_LAVORO_EFFETTIVE AS ORE_EFFETTIVE, MTE.DESCR_TIPO_ESITO AS ESITO,
          MTT.DESCR_TIPO_OPERAZIONE, VUDI.DESCR_DIPENDENTE AS ESECUTORE_INTERVENTO
        """;

    /// <summary>
    /// The INNER JOIN on MAN_TESTATA_OPERAZIONI gives one row per intervention and drops assets
    /// that have none; programme, type, outcome and executor are optional. The two leading blank
    /// lines separate it from whatever column fragment precedes it in the variants.
    /// </summary>
    private const string InterventiFrom =
        """


        FROM CES_ANAGRAFICA CA
        INNER JOIN CES_TIPI_CESPITE CTC ON CTC.ID_TIPI_INFRSTR = CA.ID_TIPO_CESPITE
        LEFT JOIN CES_TAB_STATI CTS ON CTS.ID_STATO_CESPITE = CA.ID_STATO_CESPITE
        LEFT JOIN CES_TAB_UBICAZIONI CTU ON CTU.ID_UBICAZIONE = CA.ID_UBICAZIONE
        LEFT JOIN GCF_ANAGRAFICA GAP ON GAP.ID_CONTO = CA.ID_CONTO_PROPRIETA
        LEFT JOIN GCF_ANAGRAFICA GAF ON GAF.ID_CONTO = CA.ID_CONTO_FORNITORE
        LEFT JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = CA.ID_RESPONSABILE
        LEFT JOIN NGT_UTENTI NUR ON NUR.ID_UTENTE = CA.ID_REFERENTE
        INNER JOIN MAN_TESTATA_OPERAZIONI MTO ON MTO.ID_CESPITE = CA.ID_CESPITE
        LEFT JOIN MAN_PRG_OPERAZIONI MPO ON MPO.ID_PROG_OPERAZIONE = MTO.ID_PROG_OPERAZIONE
        LEFT JOIN MAN_TIPI_OPERAZIONI MTT ON MTT.ID_TIPO_OPERAZIONE = MTO.ID_TIPO_OPERAZIONE
        LEFT JOIN MAN_TIPI_ESITO_OP MTE ON MTE.ID_TIPO_ESITO = MTO.ID_TIPO_ESITO
        LEFT JOIN V_UTENTI_DIPENDENTI VUDI ON VUDI.ID_DIPENDENTE = MTO.ID_RESPONSABILE
        """;

    /// <summary>
    /// Base query of the "interventi" tab; its variants reuse the same two parts, with extra
    /// columns and joins inserted around `InterventiFrom`.
    /// </summary>
    private static readonly string Interventi = InterventiSelect + InterventiFrom;

    /// <summary>
    /// Values accepted by the "opzioniAvanzate" result-mode criterion. Only the two detail modes
    /// have an entry in `InterventiVariants`; `ModeNessunFiltro` has none.
    /// </summary>
    public const string ModeNessunFiltro = "nessunFiltro";
    public const string ModeDettagliChecklist = "dettagliChecklist";
    public const string ModeDettagliRiferimenti = "dettagliRiferimenti";

    /// <summary>
    /// Checklist detail columns, again opening with a comma to continue the SELECT. CDDESCR is
    /// looked up per row by subquery on CDATA_FIELDS, and CDVAL comes from the scalar function
    /// `dbo.sf_GetInterventoLastHistCD` called with the question id and the custom-field id.
    /// </summary>
    private const string ChecklistColumns =
        """
        ,
          EDE.ID_DOMANDA, EDE.NRO_RIGA, EDE.DESCR_DOMANDA, EDE.NOTE AS NOTE_DOMANDA,
          EDE.RIFERIMENTI, MRT.DESCR_MAN_RESULTS_TYPE, EDE.ID_CDATA_FLD,
          (SELECT CDATA_NAME FROM CDATA_FIELDS WHERE ID_CDATA_FLD = EDE.ID_CDATA_FLD) AS CDDESCR,
          dbo.sf_GetInterventoLastHistCD(EDE.ID_DOMANDA, EDE.ID_CDATA_FLD) AS CDVAL
        """;

    /// <summary>
    /// Both joins are INNER, so in checklist mode an intervention with no questions, or a question
    /// with no matching result type, drops out; each remaining intervention yields one row per
    /// question.
    /// </summary>
    private const string ChecklistJoins =
        """

        INNER JOIN EVA_DOMANDE_EVENTO EDE ON EDE.ID_TESTATA_OP = MTO.ID_TESTATA_OP
        INNER JOIN MAN_RESULTS_TYPE MRT ON MRT.ID_MAN_RESULTS_TYPE = EDE.ID_MAN_RESULTS_TYPE
        """;

    /// <summary>
    /// Two computed columns for reference mode. INTREFNAME reads ERI.ID_FOR_ALL as a key into a
    /// different table chosen by ERTI.KORD_APP; INREFCONTACT covers only KORD_APP 5, 22 and 7, and
    /// for 22 it reads ERI.ID_CONTATTO as an intervention id. Any other KORD_APP yields NULL in the
    /// matching CASE. This is `static readonly` rather than `const` because it embeds the result of
    /// a method call made during type initialisation.
    /// </summary>
    internal static readonly string RiferimentiColumns =
        ",\r\n  " +
        "CASE\r\n" +
        $"    WHEN ERTI.KORD_APP = 5 THEN (SELECT CASE WHEN ISNULL(COD_CONTO, '') <> '' THEN COD_CONTO + ' ' + RAGIONE_SOCIALE ELSE RAGIONE_SOCIALE END FROM GCF_ANAGRAFICA WHERE ID_CONTO = ERI.ID_FOR_ALL)\r\n" +
        "    WHEN ERTI.KORD_APP = 7 THEN (SELECT NOME + ' ' + COGNOME FROM PER_ANAGRAFICA WHERE ID_DIPENDENTE = ERI.ID_FOR_ALL)\r\n" +
        "    WHEN ERTI.KORD_APP = 22 THEN (SELECT COD_CESPITE + ' ' + DESCR_CESPITE FROM CES_ANAGRAFICA WHERE ID_CESPITE = ERI.ID_FOR_ALL)\r\n" +
        "    WHEN ERTI.KORD_APP = 4 THEN (SELECT COD_ARTICOLO + ' ' + DESCR_ARTICOLO FROM ART_ANAGRAFICA WHERE ID_ARTICOLO = ERI.ID_FOR_ALL)\r\n" +
        "    WHEN ERTI.KORD_APP = 46 THEN (SELECT NOME + ' ' + COGNOME FROM CIT_ANAGRAFICA WHERE ID_CITTADINI = ERI.ID_FOR_ALL)\r\n" +
        "    WHEN ERTI.KORD_APP = 6 THEN (SELECT DESCR_FUNZIONE FROM MSQ_FUNZIONI WHERE ID_FUNZIONE = ERI.ID_FOR_ALL)\r\n" +
        "    WHEN ERTI.KORD_APP = 38 THEN (SELECT COD_PROGETTO + ' - ' + DESCR_PROGETTO FROM PRG_PROGETTI WHERE ID_PROGETTO = ERI.ID_FOR_ALL)\r\n" +
        $"    WHEN ERTI.KORD_APP = 14 THEN (SELECT {HiddenClass.MaskedEventoLabel("EVA_TESTATA_EVENTO", "CONVERT(VARCHAR(10), ID_EVENTO) + ' - ' + NRO_EVENTO + ' - ' + ISNULL(DESCR_TITOLO, '')")} FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO = ERI.ID_FOR_ALL)\r\n" +
        "  END AS INTREFNAME,\r\n" +
        "  CASE\r\n" +
        "    WHEN ERTI.KORD_APP = 5 THEN (SELECT ISNULL(COGNOME, '') + ' ' + ISNULL(NOME, '') FROM GCF_CONTATTI WHERE ID_CONTATTO = ERI.ID_CONTATTO)\r\n" +
        "    WHEN ERTI.KORD_APP = 22 THEN (SELECT ISNULL(MTOR.DESCR_TITOLO_OPERAZIONE, MPOR.DESCR_TITOLO_OPERAZIONE) + CASE WHEN MTOR.ID_TIPO_ESITO IS NOT NULL THEN MTEOR.DESCR_TIPO_ESITO ELSE '' END\r\n      FROM MAN_TESTATA_OPERAZIONI MTOR\r\n      LEFT OUTER JOIN MAN_TIPI_ESITO_OP MTEOR ON MTEOR.ID_TIPO_ESITO = MTOR.ID_TIPO_ESITO\r\n      LEFT OUTER JOIN MAN_PRG_OPERAZIONI MPOR ON MPOR.ID_PROG_OPERAZIONE = MTOR.ID_PROG_OPERAZIONE\r\n      WHERE MTOR.ID_TESTATA_OP = ERI.ID_CONTATTO)\r\n" +
        "    WHEN ERTI.KORD_APP = 7 THEN (SELECT PTA.DESCR_TIPO_ANAGR FROM PER_ANAGRAFICA PA INNER JOIN PER_TIPI_ANAGR PTA ON PTA.ID_TIPO_ANAGR = PA.ID_TIPO_ANAGR WHERE PA.ID_DIPENDENTE = ERI.ID_FOR_ALL)\r\n" +
        "  END AS INREFCONTACT";

    /// <summary>
    /// Joins references whose ERI.ID_EVENTO equals the intervention id, keeping only reference
    /// types with MODULE_KORD_ID 23 and non-template rows (IS_MODELLO 'N'). Being INNER joins,
    /// interventions without references disappear in this mode, and one intervention with three
    /// references gives three rows.
    /// </summary>
    private const string RiferimentiJoins =
        """

        INNER JOIN EVA_REFERENCES ERI ON ERI.ID_EVENTO = MTO.ID_TESTATA_OP
        INNER JOIN EVA_REFERENCE_TYPES ERTI ON ERTI.ID_EVA_REFERENCE_TYPES = ERI.ID_EVA_REFERENCE_TYPES
          AND ERTI.MODULE_KORD_ID = 23 AND ERI.IS_MODELLO = 'N'
        """;

    /// <summary>
    /// Alternative SQL and extra columns for the "interventi" tab, keyed by result-mode value. Each
    /// query follows one order: select, extra columns, base FROM, extra joins. The extra joins
    /// refer to the MTO alias, so they have to come after `InterventiFrom`.
    /// </summary>
    private static readonly IReadOnlyList<ConsultazioneTabVariant> InterventiVariants =
    [
        new ConsultazioneTabVariant(
            ModeDettagliChecklist,
            InterventiSelect + ChecklistColumns + InterventiFrom + ChecklistJoins,
            [
                new("ID_DOMANDA", "Id domanda", null, null, false),
                new("NRO_RIGA", "N. riga", 80, "right"),
                new("DESCR_DOMANDA", "Domanda", 300),
                new("DESCR_MAN_RESULTS_TYPE", "Esito domanda", 150),
                new("NOTE_DOMANDA", "Note domanda", 240),
                new("RIFERIMENTI", "Riferimenti domanda", 200),
                new("ID_CDATA_FLD", "Id campo pers.", null, null, false),
                new("CDDESCR", "Campo personalizzato", 190),
                new("CDVAL", "Valore campo pers.", 190)
            ]),
        new ConsultazioneTabVariant(
            ModeDettagliRiferimenti,
            InterventiSelect + RiferimentiColumns + InterventiFrom + RiferimentiJoins,
            [
                new("INTREFNAME", "Riferimento intervento", 260),
                new("INREFCONTACT", "Contatto riferimento", 220)
            ])
    ];

    /// <summary>
    /// One row per maintenance programme of an asset; assets without programmes are dropped by the
    /// INNER JOIN. DATA_FINE_PREVISTA is the due date plus the planned intervention days, the same
    /// rule `ExpandProgrammaCompleto` applies to the occurrences it adds. The repetition fields
    /// selected here are the inputs that expansion reads.
    /// </summary>
    private const string Programmi =
        """

        SELECT CA.ID_CESPITE, CA.ID_CESPITE_PADRE, CA.COD_CESPITE, CA.DESCR_CESPITE,
          CTC.DESCR_TIPO_CESPITE, CTS.DESCR_STATO_CESPITE, CTU.DESCR_UBICAZIONE,
          CA.NRO_IDENTIFICAZIONE, CA.MODELLO, CA.MATRICOLA_COSTRUTTORE, CA.MARCA, CA.COSTRUTTORE,
          CA.DATA_ACQUISTO, CA.DATA_ENTRATA_FUNZIONE, CA.DATA_DISMISSIONE,
          GAP.RAGIONE_SOCIALE AS PROPRIETARIO, GAF.RAGIONE_SOCIALE AS FORNITORE,
          VUD.DESCR_DIPENDENTE AS RESPONSABILE, NUR.DESCR_UTENTE AS REFERENTE,
          CA.NOTE_TXT
        ,
          MPO.ID_PROG_OPERAZIONE, MPO.DATA_SCADENZA,
          DATEADD(day, MPO.GIORNI_INTERVENTO_PREVISTI, MPO.DATA_SCADENZA) AS DATA_FINE_PREVISTA,
          MPO.DATA_ULTIMA, MPO.FREQUENZA, MPO.ID_TIPO_FREQUENZA,
          MPO.SOSPESO, MPO.RIPETIZIONE, MPO.RIPETIZIONE_CONTINUA, MPO.RIPETI_FINO_A,
          MPO.GIORNI_INTERVENTO_PREVISTI, MPO.NOTE,
          MTT.DESCR_TIPO_OPERAZIONE, VUDP.DESCR_DIPENDENTE AS ESECUTORE_PROGRAMMA

        FROM CES_ANAGRAFICA CA
        INNER JOIN CES_TIPI_CESPITE CTC ON CTC.ID_TIPI_INFRSTR = CA.ID_TIPO_CESPITE
        LEFT JOIN CES_TAB_STATI CTS ON CTS.ID_STATO_CESPITE = CA.ID_STATO_CESPITE
        LEFT JOIN CES_TAB_UBICAZIONI CTU ON CTU.ID_UBICAZIONE = CA.ID_UBICAZIONE
        LEFT JOIN GCF_ANAGRAFICA GAP ON GAP.ID_CONTO = CA.ID_CONTO_PROPRIETA
        LEFT JOIN GCF_ANAGRAFICA GAF ON GAF.ID_CONTO = CA.ID_CONTO_FORNITORE
        LEFT JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = CA.ID_RESPONSABILE
        LEFT JOIN NGT_UTENTI NUR ON NUR.ID_UTENTE = CA.ID_REFERENTE
        INNER JOIN MAN_PRG_OPERAZIONI MPO ON MPO.ID_CESPITE = CA.ID_CESPITE
        LEFT JOIN MAN_TIPI_OPERAZIONI MTT ON MTT.ID_TIPO_OPERAZIONE = MPO.ID_TIPO_OPERAZIONE
        LEFT JOIN V_UTENTI_DIPENDENTI VUDP ON VUDP.ID_DIPENDENTE = MPO.ID_ESECUTORE
        """;

    /// <summary>
    /// Driven from CES_UTILIZZATORI, so there is one row per usage period. Unlike the asset
    /// queries, the state join is INNER, the referent is found through the users-employees view by
    /// user id, and RESPONSABILE uses DESCR_DIPENDENTE_ANAGRAFICA.
    /// </summary>
    private const string Utilizzatori =
        """

        SELECT CA.ID_CESPITE, CA.COD_CESPITE, CA.DESCR_CESPITE,
          CTS.DESCR_STATO_CESPITE, CTC.DESCR_TIPO_CESPITE,
          CU.ID_UTILIZZATORE, VUD.DESCR_DIPENDENTE AS UTILIZZATORE,
          CU.DA_DATA, CU.A_DATA, CU.NOTE,
          CTU.DESCR_UBICAZIONE, CA.MODELLO, CA.MATRICOLA_COSTRUTTORE, CA.MARCA, CA.COSTRUTTORE,
          VUD1.DESCR_DIPENDENTE AS REFERENTE,
          VUD2.DESCR_DIPENDENTE_ANAGRAFICA AS RESPONSABILE
        FROM CES_UTILIZZATORI CU
        INNER JOIN CES_ANAGRAFICA CA ON CA.ID_CESPITE = CU.ID_CESPITE
        INNER JOIN CES_TIPI_CESPITE CTC ON CTC.ID_TIPI_INFRSTR = CA.ID_TIPO_CESPITE
        INNER JOIN CES_TAB_STATI CTS ON CTS.ID_STATO_CESPITE = CA.ID_STATO_CESPITE
        LEFT JOIN CES_TAB_UBICAZIONI CTU ON CTU.ID_UBICAZIONE = CA.ID_UBICAZIONE
        LEFT JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = CU.ID_DIPENDENTE
        LEFT JOIN V_UTENTI_DIPENDENTI VUD1 ON VUD1.ID_UTENTE = CA.ID_REFERENTE
        LEFT JOIN V_UTENTI_DIPENDENTI VUD2 ON VUD2.ID_DIPENDENTE = CA.ID_RESPONSABILE
        """;

    /// <summary>
    /// One row per article linked to an asset through CES_ARTICOLI. Asset, type, state and article
    /// are all required by INNER joins, and the link's own description is exposed as NOTE.
    /// </summary>
    private const string Articoli =
        """

        SELECT CA.ID_CESPITE, CA.COD_CESPITE, CA.DESCR_CESPITE,
          CTS.DESCR_STATO_CESPITE, CTC.DESCR_TIPO_CESPITE,
          AA.ID_ARTICOLO, AA.COD_ARTICOLO, AA.DESCR_ARTICOLO,
          CSA.DATA, CSA.QTA, AA.STATO AS ART_ATTIVA,
          CSA.DESCR_CES_ARTICOLO AS NOTE,
          CTU.DESCR_UBICAZIONE, CA.MODELLO, CA.MATRICOLA_COSTRUTTORE, CA.MARCA, CA.COSTRUTTORE,
          VUD1.DESCR_DIPENDENTE AS REFERENTE,
          VUD2.DESCR_DIPENDENTE_ANAGRAFICA AS RESPONSABILE
        FROM CES_ARTICOLI CSA
        INNER JOIN CES_ANAGRAFICA CA ON CA.ID_CESPITE = CSA.ID_CESPITE
        INNER JOIN CES_TIPI_CESPITE CTC ON CTC.ID_TIPI_INFRSTR = CA.ID_TIPO_CESPITE
        INNER JOIN CES_TAB_STATI CTS ON CTS.ID_STATO_CESPITE = CA.ID_STATO_CESPITE
        INNER JOIN ART_ANAGRAFICA AA ON AA.ID_ARTICOLO = CSA.ID_ARTICOLO
        LEFT JOIN CES_TAB_UBICAZIONI CTU ON CTU.ID_UBICAZIONE = CA.ID_UBICAZIONE
        LEFT JOIN V_UTENTI_DIPENDENTI VUD1 ON VUD1.ID_UTENTE = CA.ID_REFERENTE
        LEFT JOIN V_UTENTI_DIPENDENTI VUD2 ON VUD2.ID_DIPENDENTE = CA.ID_RESPONSABILE
        """;

    /// <summary>
    /// One row per cost line of each intervention; both joins are INNER, so interventions without
    /// costs are dropped. IMPORTO is rounded to two decimals, for example QTA 3 and PREZZO 1.2345
    /// give 3.7035, stored as 3.70.
    /// </summary>
    private const string Costi =
        """

        SELECT CA.ID_CESPITE, CA.ID_CESPITE_PADRE, CA.COD_CESPITE, CA.DESCR_CESPITE,
          CTC.DESCR_TIPO_CESPITE, CTS.DESCR_STATO_CESPITE, CTU.DESCR_UBICAZIONE,
          CA.NRO_IDENTIFICAZIONE, CA.MODELLO, CA.MATRICOLA_COSTRUTTORE, CA.MARCA, CA.COSTRUTTORE,
          CA.DATA_ACQUISTO, CA.DATA_ENTRATA_FUNZIONE, CA.DATA_DISMISSIONE,
          GAP.RAGIONE_SOCIALE AS PROPRIETARIO, GAF.RAGIONE_SOCIALE AS FORNITORE,
          VUD.DESCR_DIPENDENTE AS RESPONSABILE, NUR.DESCR_UTENTE AS REFERENTE,
          CA.NOTE_TXT
        ,
          MTO.ID_TESTATA_OP, MTO.DATA AS DATA_INTERVENTO, MTO.DESCR_OPERAZIONE_TXT,
          MC.ID_MAN_COSTO, MC.DATA AS DATA_COSTO, MTC.DESCR_TIPO_COSTO,
          MC.DESCR_COSTO, MC.COD_UM, MC.QTA, MC.PREZZO,
          ROUND(MC.QTA * MC.PREZZO, 2) AS IMPORTO, VUDC.DESCR_DIPENDENTE AS ESECUTORE_COSTO

        FROM CES_ANAGRAFICA CA
        INNER JOIN CES_TIPI_CESPITE CTC ON CTC.ID_TIPI_INFRSTR = CA.ID_TIPO_CESPITE
        LEFT JOIN CES_TAB_STATI CTS ON CTS.ID_STATO_CESPITE = CA.ID_STATO_CESPITE
        LEFT JOIN CES_TAB_UBICAZIONI CTU ON CTU.ID_UBICAZIONE = CA.ID_UBICAZIONE
        LEFT JOIN GCF_ANAGRAFICA GAP ON GAP.ID_CONTO = CA.ID_CONTO_PROPRIETA
        LEFT JOIN GCF_ANAGRAFICA GAF ON GAF.ID_CONTO = CA.ID_CONTO_FORNITORE
        LEFT JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = CA.ID_RESPONSABILE
        LEFT JOIN NGT_UTENTI NUR ON NUR.ID_UTENTE = CA.ID_REFERENTE
        INNER JOIN MAN_TESTATA_OPERAZIONI MTO ON MTO.ID_CESPITE = CA.ID_CESPITE
        INNER JOIN MAN_COSTI MC ON MC.ID_TESTATA_OP = MTO.ID_TESTATA_OP
        LEFT JOIN MAN_TIPI_COSTO MTC ON MTC.ID_MAN_TIPO_COSTO = MC.ID_MAN_TIPO_COSTO
        LEFT JOIN V_UTENTI_DIPENDENTI VUDC ON VUDC.ID_DIPENDENTE = MC.ID_DIPENDENTE
        """;

    /// <summary>
    /// Reminders attached to assets through DIS_PROMEMORIA rows whose KORD_APP is 22 and whose
    /// ID_ITEM is the asset id. ESITO is turned from 'Y'/'N' into "Positivo"/"Negativo", and any
    /// other value gives NULL.
    /// </summary>
    private const string Promemoria =
        """

        SELECT CA.ID_CESPITE, CA.ID_CESPITE_PADRE, CA.COD_CESPITE, CA.DESCR_CESPITE,
          CTC.DESCR_TIPO_CESPITE, CTS.DESCR_STATO_CESPITE, CTU.DESCR_UBICAZIONE,
          CA.NRO_IDENTIFICAZIONE, CA.MODELLO, CA.MATRICOLA_COSTRUTTORE, CA.MARCA, CA.COSTRUTTORE,
          CA.DATA_ACQUISTO, CA.DATA_ENTRATA_FUNZIONE, CA.DATA_DISMISSIONE,
          GAP.RAGIONE_SOCIALE AS PROPRIETARIO, GAF.RAGIONE_SOCIALE AS FORNITORE,
          VUD.DESCR_DIPENDENTE AS RESPONSABILE, NUR.DESCR_UTENTE AS REFERENTE,
          CA.NOTE_TXT
        ,
          DP.ID_PROMEMORIA, DP.PROMEMORIA_GRUPPO, DP.DESCR_PROMEMORIA,
          DTP.DESCR_TIPO_PROMEMORIA, DSP.DESCR_STATO_PROMEMORIA,
          DP.DATA_INIZIO_PROMEMORIA, DP.ORARIO_INIZIO, DP.ORARIO_FINE,
          DP.DATA_CHIUSURA, DP.NOTE_CHIUSURA, CASE DP.ESITO WHEN 'Y' THEN 'Positivo' WHEN 'N' THEN 'Negativo' ELSE NULL END AS ESITO,
          VUDP.DESCR_DIPENDENTE AS DESCR_ESECUTORE

        FROM CES_ANAGRAFICA CA
        INNER JOIN CES_TIPI_CESPITE CTC ON CTC.ID_TIPI_INFRSTR = CA.ID_TIPO_CESPITE
        LEFT JOIN CES_TAB_STATI CTS ON CTS.ID_STATO_CESPITE = CA.ID_STATO_CESPITE
        LEFT JOIN CES_TAB_UBICAZIONI CTU ON CTU.ID_UBICAZIONE = CA.ID_UBICAZIONE
        LEFT JOIN GCF_ANAGRAFICA GAP ON GAP.ID_CONTO = CA.ID_CONTO_PROPRIETA
        LEFT JOIN GCF_ANAGRAFICA GAF ON GAF.ID_CONTO = CA.ID_CONTO_FORNITORE
        LEFT JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = CA.ID_RESPONSABILE
        LEFT JOIN NGT_UTENTI NUR ON NUR.ID_UTENTE = CA.ID_REFERENTE
        INNER JOIN DIS_PROMEMORIA DP ON DP.KORD_APP = 22 AND DP.ID_ITEM = CA.ID_CESPITE
        LEFT JOIN DIS_TIPI_PROMEMORIA DTP ON DTP.ID_TIPO_PROMEMORIA = DP.ID_TIPO_PROMEMORIA
        LEFT JOIN DIS_STATI_PROMEMORIA DSP ON DSP.ID_STATO_PROMEMORIA = DP.ID_STATO_PROMEMORIA
        LEFT JOIN V_UTENTI_DIPENDENTI VUDP ON VUDP.ID_DIPENDENTE = DP.ID_ESECUTORE
        """;

    /// <summary>
    /// Files attached directly to an asset: DOC_ALTRI_FILE rows with ID_ORIGINE 22 matched on
    /// ID_CESPITE, with optional group, creator and stored-file size or compression data.
    /// </summary>
    private const string DocumentiAnagrafica =
        """

        SELECT CA.ID_CESPITE, CA.ID_CESPITE_PADRE, CA.COD_CESPITE, CA.DESCR_CESPITE,
          CTC.DESCR_TIPO_CESPITE, CTS.DESCR_STATO_CESPITE, CTU.DESCR_UBICAZIONE,
          CA.NRO_IDENTIFICAZIONE, CA.MODELLO, CA.MATRICOLA_COSTRUTTORE, CA.MARCA, CA.COSTRUTTORE,
          CA.DATA_ACQUISTO, CA.DATA_ENTRATA_FUNZIONE, CA.DATA_DISMISSIONE,
          GAP.RAGIONE_SOCIALE AS PROPRIETARIO, GAF.RAGIONE_SOCIALE AS FORNITORE,
          VUD.DESCR_DIPENDENTE AS RESPONSABILE, NUR.DESCR_UTENTE AS REFERENTE,
          CA.NOTE_TXT
        ,
          DAF.ID_FILE, DAF.ID_DOC_FILE, DAF.ESTENSIONE_FILE, DCG.DESCR_GRUPPO,
          DAF.DESCRIZIONE, DAF.DATA_CREAZIONE, DAF.DATA_ULTIMA_MOD,
          NUD.DESCR_UTENTE AS DESCR_CREATORE, DF.IS_COMPRESSED, DF.FILE_SIZE

        FROM CES_ANAGRAFICA CA
        INNER JOIN CES_TIPI_CESPITE CTC ON CTC.ID_TIPI_INFRSTR = CA.ID_TIPO_CESPITE
        LEFT JOIN CES_TAB_STATI CTS ON CTS.ID_STATO_CESPITE = CA.ID_STATO_CESPITE
        LEFT JOIN CES_TAB_UBICAZIONI CTU ON CTU.ID_UBICAZIONE = CA.ID_UBICAZIONE
        LEFT JOIN GCF_ANAGRAFICA GAP ON GAP.ID_CONTO = CA.ID_CONTO_PROPRIETA
        LEFT JOIN GCF_ANAGRAFICA GAF ON GAF.ID_CONTO = CA.ID_CONTO_FORNITORE
        LEFT JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = CA.ID_RESPONSABILE
        LEFT JOIN NGT_UTENTI NUR ON NUR.ID_UTENTE = CA.ID_REFERENTE
        INNER JOIN DOC_ALTRI_FILE DAF ON DAF.ID_ORIGINE = 22 AND DAF.ID_CESPITE = CA.ID_CESPITE
        LEFT JOIN DOC_COMM_GROUPS DCG ON DCG.ID_DOC_COMM_GROUP = DAF.ID_DOC_COMM_GROUP
        LEFT JOIN NGT_UTENTI NUD ON NUD.ID_UTENTE = DAF.ID_CREATORE
        LEFT JOIN DOC_FILES DF ON DF.ID_DOC_FILE = DAF.ID_DOC_FILE
        """;

    /// <summary>
    /// Documents linked to an asset through CES_DOCUMENTI. A link is listed only if
    /// V_DOC_REVISIONI_VALIDE has a row for that document; the view's location column is renamed so
    /// it does not clash with the asset's DESCR_UBICAZIONE.
    /// </summary>
    private const string CollegatiAnagrafica =
        """

        SELECT CA.ID_CESPITE, CA.ID_CESPITE_PADRE, CA.COD_CESPITE, CA.DESCR_CESPITE,
          CTC.DESCR_TIPO_CESPITE, CTS.DESCR_STATO_CESPITE, CTU.DESCR_UBICAZIONE,
          CA.NRO_IDENTIFICAZIONE, CA.MODELLO, CA.MATRICOLA_COSTRUTTORE, CA.MARCA, CA.COSTRUTTORE,
          CA.DATA_ACQUISTO, CA.DATA_ENTRATA_FUNZIONE, CA.DATA_DISMISSIONE,
          GAP.RAGIONE_SOCIALE AS PROPRIETARIO, GAF.RAGIONE_SOCIALE AS FORNITORE,
          VUD.DESCR_DIPENDENTE AS RESPONSABILE, NUR.DESCR_UTENTE AS REFERENTE,
          CA.NOTE_TXT
        ,
          CD.ID_DOCUMENTO, CD.ID_REVISIONE, CD.NOTE,
          VD.COD_DOCUMENTO, VD.DESCR_DOCUMENTO, VD.DESCR_TIPO_DOCUMENTO,
          VD.NRO_REVISIONE, VD.DATA_APPROVAZIONE, VD.ESTENSIONE_FILE,
          VD.DESCR_UBICAZIONE AS DESCR_UBICAZIONE_DOCUMENTO

        FROM CES_ANAGRAFICA CA
        INNER JOIN CES_TIPI_CESPITE CTC ON CTC.ID_TIPI_INFRSTR = CA.ID_TIPO_CESPITE
        LEFT JOIN CES_TAB_STATI CTS ON CTS.ID_STATO_CESPITE = CA.ID_STATO_CESPITE
        LEFT JOIN CES_TAB_UBICAZIONI CTU ON CTU.ID_UBICAZIONE = CA.ID_UBICAZIONE
        LEFT JOIN GCF_ANAGRAFICA GAP ON GAP.ID_CONTO = CA.ID_CONTO_PROPRIETA
        LEFT JOIN GCF_ANAGRAFICA GAF ON GAF.ID_CONTO = CA.ID_CONTO_FORNITORE
        LEFT JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = CA.ID_RESPONSABILE
        LEFT JOIN NGT_UTENTI NUR ON NUR.ID_UTENTE = CA.ID_REFERENTE
        INNER JOIN CES_DOCUMENTI CD ON CD.ID_CESPITE = CA.ID_CESPITE
        INNER JOIN V_DOC_REVISIONI_VALIDE VD ON VD.ID_DOCUMENTO = CD.ID_DOCUMENTO
        """;

    /// <summary>
    /// Files attached to interventions instead of the asset: DOC_ALTRI_FILE rows with ID_ORIGINE 23
    /// matched on ID_TESTATA_OP, one row per file per intervention.
    /// </summary>
    private const string DocumentiInterventi =
        """

        SELECT CA.ID_CESPITE, CA.ID_CESPITE_PADRE, CA.COD_CESPITE, CA.DESCR_CESPITE,
          CTC.DESCR_TIPO_CESPITE, CTS.DESCR_STATO_CESPITE, CTU.DESCR_UBICAZIONE,
          CA.NRO_IDENTIFICAZIONE, CA.MODELLO, CA.MATRICOLA_COSTRUTTORE, CA.MARCA, CA.COSTRUTTORE,
          CA.DATA_ACQUISTO, CA.DATA_ENTRATA_FUNZIONE, CA.DATA_DISMISSIONE,
          GAP.RAGIONE_SOCIALE AS PROPRIETARIO, GAF.RAGIONE_SOCIALE AS FORNITORE,
          VUD.DESCR_DIPENDENTE AS RESPONSABILE, NUR.DESCR_UTENTE AS REFERENTE,
          CA.NOTE_TXT
        ,
          MTO.ID_TESTATA_OP, MTO.DATA AS DATA_INTERVENTO, MTO.DESCR_OPERAZIONE_TXT,
          DAF.ID_FILE, DAF.ID_DOC_FILE, DAF.ESTENSIONE_FILE, DCG.DESCR_GRUPPO,
          DAF.DESCRIZIONE, DAF.DATA_CREAZIONE, DAF.DATA_ULTIMA_MOD

        FROM CES_ANAGRAFICA CA
        INNER JOIN CES_TIPI_CESPITE CTC ON CTC.ID_TIPI_INFRSTR = CA.ID_TIPO_CESPITE
        LEFT JOIN CES_TAB_STATI CTS ON CTS.ID_STATO_CESPITE = CA.ID_STATO_CESPITE
        LEFT JOIN CES_TAB_UBICAZIONI CTU ON CTU.ID_UBICAZIONE = CA.ID_UBICAZIONE
        LEFT JOIN GCF_ANAGRAFICA GAP ON GAP.ID_CONTO = CA.ID_CONTO_PROPRIETA
        LEFT JOIN GCF_ANAGRAFICA GAF ON GAF.ID_CONTO = CA.ID_CONTO_FORNITORE
        LEFT JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = CA.ID_RESPONSABILE
        LEFT JOIN NGT_UTENTI NUR ON NUR.ID_UTENTE = CA.ID_REFERENTE
        INNER JOIN MAN_TESTATA_OPERAZIONI MTO ON MTO.ID_CESPITE = CA.ID_CESPITE
        INNER JOIN DOC_ALTRI_FILE DAF ON DAF.ID_ORIGINE = 23 AND DAF.ID_TESTATA_OP = MTO.ID_TESTATA_OP
        LEFT JOIN DOC_COMM_GROUPS DCG ON DCG.ID_DOC_COMM_GROUP = DAF.ID_DOC_COMM_GROUP
        """;

    /// <summary>
    /// Documents linked to interventions through MAN_DOCUMENTI, joined to the valid-revision view;
    /// an intervention with no linked document, or with none in the view, yields no rows.
    /// </summary>
    private const string CollegatiInterventi =
        """

        SELECT CA.ID_CESPITE, CA.ID_CESPITE_PADRE, CA.COD_CESPITE, CA.DESCR_CESPITE,
          CTC.DESCR_TIPO_CESPITE, CTS.DESCR_STATO_CESPITE, CTU.DESCR_UBICAZIONE,
          CA.NRO_IDENTIFICAZIONE, CA.MODELLO, CA.MATRICOLA_COSTRUTTORE, CA.MARCA, CA.COSTRUTTORE,
          CA.DATA_ACQUISTO, CA.DATA_ENTRATA_FUNZIONE, CA.DATA_DISMISSIONE,
          GAP.RAGIONE_SOCIALE AS PROPRIETARIO, GAF.RAGIONE_SOCIALE AS FORNITORE,
          VUD.DESCR_DIPENDENTE AS RESPONSABILE, NUR.DESCR_UTENTE AS REFERENTE,
          CA.NOTE_TXT
        ,
          MTO.ID_TESTATA_OP, MTO.DATA AS DATA_INTERVENTO, MTO.DESCR_OPERAZIONE_TXT,
          MD.ID_DOCUMENTO, MD.ID_REVISIONE, MD.NOTE,
          VD.COD_DOCUMENTO, VD.DESCR_DOCUMENTO, VD.DESCR_TIPO_DOCUMENTO,
          VD.NRO_REVISIONE, VD.DATA_APPROVAZIONE, VD.ESTENSIONE_FILE

        FROM CES_ANAGRAFICA CA
        INNER JOIN CES_TIPI_CESPITE CTC ON CTC.ID_TIPI_INFRSTR = CA.ID_TIPO_CESPITE
        LEFT JOIN CES_TAB_STATI CTS ON CTS.ID_STATO_CESPITE = CA.ID_STATO_CESPITE
        LEFT JOIN CES_TAB_UBICAZIONI CTU ON CTU.ID_UBICAZIONE = CA.ID_UBICAZIONE
        LEFT JOIN GCF_ANAGRAFICA GAP ON GAP.ID_CONTO = CA.ID_CONTO_PROPRIETA
        LEFT JOIN GCF_ANAGRAFICA GAF ON GAF.ID_CONTO = CA.ID_CONTO_FORNITORE
        LEFT JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = CA.ID_RESPONSABILE
        LEFT JOIN NGT_UTENTI NUR ON NUR.ID_UTENTE = CA.ID_REFERENTE
        INNER JOIN MAN_TESTATA_OPERAZIONI MTO ON MTO.ID_CESPITE = CA.ID_CESPITE
        INNER JOIN MAN_DOCUMENTI MD ON MD.ID_TESTATA_OP = MTO.ID_TESTATA_OP
        INNER JOIN V_DOC_REVISIONI_VALIDE VD ON VD.ID_DOCUMENTO = MD.ID_DOCUMENTO
        """;

    /// <summary>
    /// Built once during type initialisation and reads the static fields above, so they must stay
    /// declared earlier in the file. Each tab gets a new criteria list and a new column list. Tabs
    /// are written in any order, then the array is sorted by `DelphiTabOrder`; `OrderBy` is stable,
    /// so the sort depends only on that list. The flags named "soloAnnoCorrente" select the
    /// half-open range from 1 January of the server's current year up to 1 January of the next. For
    /// Utilizzatori, that flag also needs a non-null end date CU.A_DATA.
    /// </summary>
    public static readonly ConsultazioneDescriptor Descriptor = new(
        Module: "altre-anagrafiche",
        Kord: Kord,
        Tabs: [.. new ConsultazioneTab[]
        {
            new("generale", "Dati anagrafici", Generale, "CA.ID_CESPITE",
                With(
                    CriterionDef.PrefixLike("marca", "CA.MARCA"),
                    CriterionDef.PrefixLike("matricolaCostruttore", "CA.MATRICOLA_COSTRUTTORE"),
                    CriterionDef.PrefixLike("modello", "CA.MODELLO"),
                    CriterionDef.PrefixLike("costruttore", "CA.COSTRUTTORE")),
                IncludeUserVisibility: true,
                VisibilityWhere: AssetVisibilityPers1,
                Columns: Columns(new ColumnSpec("NOTE_TXT", "Note", 230))),
            new("interventi", "Lista interventi",
                Interventi, "CA.ID_CESPITE",
                Beni(WithBasic(
                    CriterionDef.PrefixLike("descrizioneIntervento", "MTO.DESCR_OPERAZIONE"),
                    CriterionDef.DateFrom("dataInterventoDa", "MTO.DATA"),
                    CriterionDef.DateTo("dataInterventoA", "MTO.DATA"),
                    CriterionDef.Flag("soloAnnoCorrente", "MTO.DATA >= DATEFROMPARTS(YEAR(GETDATE()), 1, 1) AND MTO.DATA < DATEFROMPARTS(YEAR(GETDATE()) + 1, 1, 1)", true),
                    CriterionDef.Flag("soloInterventiAperti", "MTO.STATO IN ('A', 'R')", true),
                    CriterionDef.ResultMode(
                        "opzioniAvanzate",
                        ModeNessunFiltro, ModeDettagliChecklist, ModeDettagliRiferimenti))),
                IncludeUserVisibility: true,
                VisibilityWhere: AssetVisibilityPers2,
                Columns: Columns(
                    new ColumnSpec("ID_TESTATA_OP", "N. ro", 80),
                    new ColumnSpec("DESCR_TIPO_OPERAZIONE", "Tipo intervento", 170),
                    new ColumnSpec("DESCR_OPERAZIONE_TXT", "Descrizione intervento", 270),
                    new ColumnSpec("DATA", "Data", 105),
                    new ColumnSpec("ESECUTORE_INTERVENTO", "Esecutore", 170),
                    new ColumnSpec("STATO", "Stato intervento", 120),
                    new ColumnSpec("COSTO_TOTALE", "Costo totale", 110, Alignment: "right")),
                AdditionalCdataSources: [new("interventi", "Interventi", 23, "MTO.ID_TESTATA_OP")],
                Variants: InterventiVariants),
            new("programmi", "Programma interventi",
                Programmi, "CA.ID_CESPITE",
                Beni(WithBasic(
                    CriterionDef.DateFrom("dataScadenzaDa", "MPO.DATA_SCADENZA", CriterionDefaultValue.RelativeMonthFirstDay),
                    CriterionDef.DateTo("dataScadenzaA", "MPO.DATA_SCADENZA", CriterionDefaultValue.CurrentYearEnd),
                    CriterionDef.FlagOff("mostraSospesi", "MPO.SOSPESO = 'N'"),
                    CriterionDef.Flag("programmaCompleto", "1 = 1"),
                    CriterionDef.Flag("soloAnnoCorrente", "MPO.DATA_SCADENZA >= DATEFROMPARTS(YEAR(GETDATE()), 1, 1) AND MPO.DATA_SCADENZA < DATEFROMPARTS(YEAR(GETDATE()) + 1, 1, 1)", true))),
                IncludeUserVisibility: false,
                VisibilityWhere: AssetVisibilityPers2,
                Columns: Columns(
                    new ColumnSpec("ID_PROG_OPERAZIONE", "Id programma", null, null, false),
                    new ColumnSpec("DESCR_TIPO_OPERAZIONE", "Tipo intervento", 180),
                    new ColumnSpec("DATA_SCADENZA", "Scadenza", 105),
                    new ColumnSpec("DATA_ULTIMA", "Ultima registrazione", 125),
                    new ColumnSpec("FREQUENZA", "Frequenza", 100),
                    new ColumnSpec("SOSPESO", "Sospeso", 85, Alignment: "center", Format: "flagYN")),
                PostProcess: ExpandProgrammaCompleto),
            new("utilizzatori", "Utilizzatori",
                Utilizzatori, "CA.ID_CESPITE",
                WithBasic(
                    CriterionDef.DateFrom("utilizzoDa", "CU.DA_DATA", CriterionDefaultValue.RelativeMonthFirstDay),
                    CriterionDef.DateTo("utilizzoA", "CU.A_DATA", CriterionDefaultValue.CurrentYearEnd),
                    CriterionDef.Flag("soloAnnoCorrente", "CU.DA_DATA >= DATEFROMPARTS(YEAR(GETDATE()), 1, 1) AND CU.A_DATA < DATEFROMPARTS(YEAR(GETDATE()) + 1, 1, 1)", true)),
                IncludeUserVisibility: false,
                Columns: Columns(
                    new ColumnSpec("ID_UTILIZZATORE", "Id utilizzatore", null, null, false),
                    new ColumnSpec("UTILIZZATORE", "Utilizzatore", 210),
                    new ColumnSpec("DA_DATA", "Da data", 105),
                    new ColumnSpec("A_DATA", "A data", 105),
                    new ColumnSpec("NOTE", "Note", 220))),
            new("articoli", "Articoli",
                Articoli, "CA.ID_CESPITE",
                WithBasic(
                    CriterionDef.PrefixLike("codiceArticolo", "AA.COD_ARTICOLO"),
                    CriterionDef.PrefixLike("descrizioneArticolo", "AA.DESCR_ARTICOLO"),
                    CriterionDef.Flag("soloArticoliAttivi", "AA.STATO = 'A'").Captioned("Articolo attivi")),
                IncludeUserVisibility: false,
                Columns: Columns(
                    new ColumnSpec("ID_ARTICOLO", "Id articolo", null, null, false),
                    new ColumnSpec("COD_ARTICOLO", "Codice articolo", 140),
                    new ColumnSpec("DESCR_ARTICOLO", "Descrizione articolo", 260),
                    new ColumnSpec("DATA", "Data", 105),
                    new ColumnSpec("QTA", "Quantità", 90, Alignment: "right"),
                    new ColumnSpec("ART_ATTIVA", "Articolo attivo", 105, Alignment: "center", Format: "flagYN"),
                    new ColumnSpec("NOTE", "Note", 220))),
            new("costi", "Costi interventi",
                Costi, "CA.ID_CESPITE",
                Beni(WithBasic(
                    CriterionDef.DateFrom("dataInterventoDa", "MTO.DATA"),
                    CriterionDef.DateTo("dataInterventoA", "MTO.DATA"),
                    CriterionDef.DateFrom("dataCostoDa", "MC.DATA"),
                    CriterionDef.DateTo("dataCostoA", "MC.DATA"),
                    CriterionDef.PrefixLike("esecutoreCosto", "VUDC.DESCR_DIPENDENTE").Captioned("Costi esecutore"),
                    CriterionDef.Flag("soloAnnoCorrente", "MTO.DATA >= DATEFROMPARTS(YEAR(GETDATE()), 1, 1) AND MTO.DATA < DATEFROMPARTS(YEAR(GETDATE()) + 1, 1, 1)"),
                    CriterionDef.Flag("soloInterventiAperti", "MTO.STATO IN ('A', 'R')", true))),
                IncludeUserVisibility: false,
                VisibilityWhere: AssetVisibilityPers2,
                Columns: Columns(
                    new ColumnSpec("ID_TESTATA_OP", "N. ro intervento", 110),
                    new ColumnSpec("ID_MAN_COSTO", "Id costo", null, null, false),
                    new ColumnSpec("DATA_COSTO", "Data costo", 105),
                    new ColumnSpec("DESCR_TIPO_COSTO", "Tipo costo", 160),
                    new ColumnSpec("DESCR_COSTO", "Descrizione costo", 240),
                    new ColumnSpec("ESECUTORE_COSTO", "Esecutore", 170),
                    new ColumnSpec("QTA", "Quantità", 90, Alignment: "right"),
                    new ColumnSpec("PREZZO", "Prezzo", 100, Alignment: "right"),
                    new ColumnSpec("IMPORTO", "Importo", 110, Alignment: "right"))),
            new("promemoria", "Promemoria",
                Promemoria, "CA.ID_CESPITE",
                With(
                    CriterionDef.DateFrom("daDataInizio", "DP.DATA_INIZIO_PROMEMORIA"),
                    CriterionDef.DateTo("aDataInizio", "DP.DATA_INIZIO_PROMEMORIA"),
                    CriterionDef.DateFrom("daDataChiusura", "DP.DATA_CHIUSURA"),
                    CriterionDef.DateTo("aDataChiusura", "DP.DATA_CHIUSURA"),
                    CriterionDef.IdList("tipiPromemoria", "DP.ID_TIPO_PROMEMORIA"),
                    CriterionDef.IdList("statiPromemoria", "DP.ID_STATO_PROMEMORIA"),
                    Esecutore),
                IncludeUserVisibility: false,
                VisibilityWhere: PromemoriaVisibility,
                Columns: Columns(
                    new ColumnSpec("ID_PROMEMORIA", "N. ro", 80),
                    new ColumnSpec("DESCR_PROMEMORIA", "Descrizione", 250),
                    new ColumnSpec("DESCR_TIPO_PROMEMORIA", "Tipo", 150),
                    new ColumnSpec("DESCR_STATO_PROMEMORIA", "Stato", 150),
                    new ColumnSpec("DATA_INIZIO_PROMEMORIA", "Data", 105),
                    new ColumnSpec("DESCR_ESECUTORE", "Esecutore", 170))),
            new("documenti", "Doc. comunicazioni Anagrafica",
                DocumentiAnagrafica, "CA.ID_CESPITE",
                With(
                    CriterionDef.PrefixLike("gruppo", "DCG.DESCR_GRUPPO"),
                    CriterionDef.PrefixLike("descrizioneDocumento", "DAF.DESCRIZIONE")),
                IncludeUserVisibility: false,
                VisibilityWhere: AssetVisibilityPers1,
                Columns: Columns(
                    new ColumnSpec("ID_FILE", "Id file", null, null, false),
                    new ColumnSpec("ESTENSIONE_FILE", "Tipo file", 90, Alignment: "center", Format: "fileIcon"),
                    new ColumnSpec("DESCR_GRUPPO", "Gruppo", 140),
                    new ColumnSpec("DESCRIZIONE", "Descrizione documento", 280),
                    new ColumnSpec("DATA_CREAZIONE", "Creato il", 110))),
            new("docCollegati", "Doc. collegati Anagrafica",
                CollegatiAnagrafica, "CA.ID_CESPITE",
                With(CriterionDef.PrefixLike("descrizioneDocumento", "VD.DESCR_DOCUMENTO")),
                IncludeUserVisibility: false,
                VisibilityWhere: AssetVisibilityPers1,
                Columns: Columns(
                    new ColumnSpec("ID_DOCUMENTO", "Id documento", null, null, false),
                    new ColumnSpec("COD_DOCUMENTO", "Codice documento", 140),
                    new ColumnSpec("DESCR_DOCUMENTO", "Descrizione documento", 260),
                    new ColumnSpec("NRO_REVISIONE", "Rev.", 65, Alignment: "right"),
                    new ColumnSpec("NOTE", "Note", 220))),
            new("documentiInterventi", "Doc. comunicazioni Interventi",
                DocumentiInterventi, "CA.ID_CESPITE",
                Beni(WithBasic(
                    CriterionDef.DateFrom("dataInterventoDa", "MTO.DATA", CriterionDefaultValue.RelativeMonthFirstDay),
                    CriterionDef.DateTo("dataInterventoA", "MTO.DATA", CriterionDefaultValue.CurrentYearEnd),
                    CriterionDef.Flag("soloAnnoCorrente", "MTO.DATA >= DATEFROMPARTS(YEAR(GETDATE()), 1, 1) AND MTO.DATA < DATEFROMPARTS(YEAR(GETDATE()) + 1, 1, 1)", true),
                    CriterionDef.PrefixLike("gruppo", "DCG.DESCR_GRUPPO"),
                    CriterionDef.PrefixLike("descrizioneDocumento", "DAF.DESCRIZIONE"))),
                IncludeUserVisibility: false,
                VisibilityWhere: AssetVisibilityPers2,
                Columns: Columns(
                    new ColumnSpec("ID_TESTATA_OP", "N. ro intervento", 110),
                    new ColumnSpec("DESCR_OPERAZIONE_TXT", "Intervento", 230),
                    new ColumnSpec("ID_FILE", "Id file", null, null, false),
                    new ColumnSpec("ESTENSIONE_FILE", "Tipo file", 90, Alignment: "center", Format: "fileIcon"),
                    new ColumnSpec("DESCR_GRUPPO", "Gruppo", 140),
                    new ColumnSpec("DESCRIZIONE", "Descrizione documento", 270))),
            new("docCollegatiInterventi", "Doc. collegati Interventi",
                CollegatiInterventi, "CA.ID_CESPITE",
                Beni(WithBasic(
                    CriterionDef.DateFrom("dataInterventoDa", "MTO.DATA", CriterionDefaultValue.RelativeMonthFirstDay),
                    CriterionDef.DateTo("dataInterventoA", "MTO.DATA", CriterionDefaultValue.CurrentYearEnd),
                    CriterionDef.Flag("soloAnnoCorrente", "MTO.DATA >= DATEFROMPARTS(YEAR(GETDATE()), 1, 1) AND MTO.DATA < DATEFROMPARTS(YEAR(GETDATE()) + 1, 1, 1)", true),
                    CriterionDef.PrefixLike("descrizioneDocumento", "VD.DESCR_DOCUMENTO"))),
                IncludeUserVisibility: false,
                VisibilityWhere: AssetVisibilityPers2,
                Columns: Columns(
                    new ColumnSpec("ID_TESTATA_OP", "N. ro intervento", 110),
                    new ColumnSpec("DESCR_OPERAZIONE_TXT", "Intervento", 230),
                    new ColumnSpec("ID_DOCUMENTO", "Id documento", null, null, false),
                    new ColumnSpec("COD_DOCUMENTO", "Codice documento", 140),
                    new ColumnSpec("DESCR_DOCUMENTO", "Descrizione documento", 260),
                    new ColumnSpec("NRO_REVISIONE", "Rev.", 65, Alignment: "right"),
                    new ColumnSpec("NOTE", "Note", 220)))
        }.OrderBy(tab => Array.IndexOf(DelphiTabOrder, tab.Id)).ToList()],
        Title: "Altre anagrafiche",
        RecordIdColumn: "ID_CESPITE",
        VisibilityAlias: "CA",
        ScopeWhere: "CA.PROF_ID = 0 AND CA.ID_TEMPLATE IS NULL AND ((@subModuleId IS NULL AND CTC.ID_TIPO_CESPITE < 3) OR CTC.ID_TIPO_CESPITE = @subModuleId)");

    /// <summary>
    /// Post-processing step of the "programmi" tab. It runs only when the request sets
    /// "programmaCompleto"; that flag's SQL is "1 = 1", so its whole effect is here. For each
    /// repeating programme row it adds a copy for every later due date up to the "dataScadenzaA"
    /// limit, then sorts all rows by due date. For example, a due date of 10 January, repeating
    /// every 3 months with continuous repetition and the default year-end limit, adds rows for 10
    /// April, 10 July and 10 October.
    /// </summary>
    internal static IReadOnlyList<Dictionary<string, object?>> ExpandProgrammaCompleto(
        IReadOnlyList<Dictionary<string, object?>> rows,
        ConsultazioneRequest request)
    {
        // With the flag off, the same list instance is returned and keeps the database order.
        if (!CriterionBool(request, "programmaCompleto"))
            return rows;

        // Without a valid "dataScadenzaA", the limit is 31 December of the current year at
        // midnight, taken from the local clock; a computed date with a later time on that day
        // falls after the limit.
        var dataScadenzaA = CriterionDate(request, "dataScadenzaA") ?? new DateTime(DateTime.Today.Year, 12, 31);
        // Capacity is only a starting size; the list grows as synthetic rows are added.
        var expanded = new List<Dictionary<string, object?>>(rows.Count);
        foreach (var row in rows)
        {
            // The original row is always kept, including rows that cannot be expanded, so the
            // result has at least as many rows as the input.
            expanded.Add(row);
            // Expansion needs all of these: RIPETIZIONE 'Y', a frequency above zero, a readable
            // frequency type and a readable due date. A frequency of 0 would repeat the same date,
            // and a negative one would step backwards.
            if (!IsY(row, "RIPETIZIONE") ||
                !TryInt(row, "FREQUENZA", out var frequenza) || frequenza <= 0 ||
                !TryInt(row, "ID_TIPO_FREQUENZA", out var tipoFrequenza) ||
                !TryDate(row, "DATA_SCADENZA", out var scadenza))
                continue;

            // When repetition is continuous, only the "dataScadenzaA" limit ends the series and
            // RIPETI_FINO_A is ignored.
            var continua = IsY(row, "RIPETIZIONE_CONTINUA");
            // A missing or unreadable end date becomes null, which stops non-continuous series
            // before the first extra occurrence.
            var ripetiFinoA = TryDate(row, "RIPETI_FINO_A", out var fino) ? fino : (DateTime?)null;
            // A missing planned duration counts as 0 days, so DATA_FINE_PREVISTA of the added rows
            // then equals their due date.
            var giorniIntervento = TryInt(row, "GIORNI_INTERVENTO_PREVISTI", out var giorni) ? giorni : 0;
            // Upper bound of 10,000 added occurrences per row, so a tiny step against a distant
            // limit, such as daily steps over decades, cannot loop without end.
            for (var safety = 0; safety < 10_000; safety++)
            {
                DateTime next;
                try
                {
                    // Each step starts from the previous computed date, not from the original due
                    // date. Monthly steps from the 31st land on the last day of the next shorter
                    // month and keep that smaller day from then on. An unknown type gives
                    // `DateTime.MaxValue`, which is always beyond any "yyyy-MM-dd" limit, so
                    // nothing is added.
                    next = tipoFrequenza switch
                    {
                        1 => scadenza.AddYears(frequenza),
                        2 => scadenza.AddMonths(frequenza),
                        3 => scadenza.AddDays(7.0 * frequenza),
                        4 => scadenza.AddDays(frequenza),
                        _ => DateTime.MaxValue
                    };
                }
                catch (ArgumentOutOfRangeException)
                {
                    // Adding past year 9999 throws; the series simply ends there.
                    break;
                }

                // Dates equal to the limit are still added; only later ones end the series, and
                // because dates only increase, no later step could qualify.
                if (next > dataScadenzaA)
                    break;
                // For non-continuous series, a missing end date or one earlier than the next date
                // ends the series; an end date equal to the next date still lets that occurrence
                // through.
                if (!continua)
                {
                    if (ripetiFinoA is null)
                        break;
                    if (ripetiFinoA < next)
                        break;
                }

                // Copies every field of the source row, including ID_PROG_OPERAZIONE, so several
                // rows can carry the same programme id. The copy uses an ordinal key comparer
                // whatever the source dictionary used, and only the two date fields are replaced.
                var synthetic = new Dictionary<string, object?>(row, StringComparer.Ordinal)
                {
                    ["DATA_SCADENZA"] = next,
                    ["DATA_FINE_PREVISTA"] = next.AddDays(giorniIntervento)
                };
                // The synthetic row is appended right after its source and earlier siblings; the
                // final sort moves it into date order.
                expanded.Add(synthetic);
                // Advancing the base date is what moves the loop forward; without it every
                // iteration would compute the same date until the 10,000 cap.
                scadenza = next;
            }
        }

        // A stable ascending sort by DATA_SCADENZA. Rows whose date cannot be read go last, and
        // rows with equal dates keep the order in which they were added.
        return expanded
            .OrderBy(row => TryDate(row, "DATA_SCADENZA", out var value) ? value : DateTime.MaxValue)
            .ToList();
    }

    /// <summary>
    /// Reads a criterion from the request's JSON values. True means JSON true, the strings "Y" or
    /// "true" in any case, the string "1", or a whole number other than zero. For example "N", "0",
    /// 1.5, JSON false, null or a missing key all give false.
    /// </summary>
    private static bool CriterionBool(ConsultazioneRequest request, string name)
    {
        // The pattern match on `ValueKind` runs only when the key is found, so `value` is never
        // read in its default state.
        var found = request.CriteriaOrEmpty.TryGetValue(name, out var value);
        return found && value.ValueKind switch
        {
            System.Text.Json.JsonValueKind.True => true,
            System.Text.Json.JsonValueKind.String =>
                string.Equals(value.GetString(), "Y", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(value.GetString(), "true", StringComparison.OrdinalIgnoreCase) ||
                value.GetString() == "1",
            System.Text.Json.JsonValueKind.Number => value.TryGetInt32(out var number) && number != 0,
            _ => false
        };
    }

    /// <summary>
    /// Returns a date only for a JSON string in exact "yyyy-MM-dd" form read with the invariant
    /// culture. A single-digit month, a time part or a non-string value yields null, and the caller
    /// then falls back to its default.
    /// </summary>
    private static DateTime? CriterionDate(ConsultazioneRequest request, string name)
    {
        // `DateTimeStyles.None` gives a date with unspecified kind at midnight, which
        // `ExpandProgrammaCompleto` compares directly with row dates.
        return request.CriteriaOrEmpty.TryGetValue(name, out var value) &&
               value.ValueKind == System.Text.Json.JsonValueKind.String &&
               DateTime.TryParseExact(
                   value.GetString(),
                   "yyyy-MM-dd",
                   CultureInfo.InvariantCulture,
                   DateTimeStyles.None,
                   out var date)
            ? date
            : null;
    }

    /// <summary>
    /// True when the column exists and its invariant string form is "Y" or "y"; a missing column or
    /// a null value gives false, since null converts to an empty string.
    /// </summary>
    private static bool IsY(IReadOnlyDictionary<string, object?> row, string name)
    {
        // `Convert.ToString` also accepts a char, so a 'Y' stored as a single character passes as
        // well.
        return row.TryGetValue(name, out var value) &&
               string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture), "Y", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads an integer from a row value of any type through its invariant string form. Values that
    /// print as non-integers, such as a decimal 3.0 shown as "3.0", fail; so do numbers outside the
    /// int range and values that print as empty text.
    /// </summary>
    private static bool TryInt(IReadOnlyDictionary<string, object?> row, string name, out int value)
    {
        // Resets the output first so that every false result leaves 0, which the caller then
        // ignores.
        value = 0;
        // `NumberStyles.Integer` allows surrounding whitespace and a leading sign, and nothing
        // else.
        return row.TryGetValue(name, out var raw) &&
               raw is not null &&
               int.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Reads a date from a row value: a boxed `DateTime` is returned as is, and anything else is
    /// parsed from its invariant string form.
    /// </summary>
    private static bool TryDate(IReadOnlyDictionary<string, object?> row, string name, out DateTime value)
    {
        value = default;
        // A missing column or a null value is reported as "no date"; the final sort then places
        // such rows last.
        if (!row.TryGetValue(name, out var raw) || raw is null)
            return false;
        // The direct path avoids formatting a database date to text and parsing it back, which
        // keeps its exact value, kind included.
        if (raw is DateTime date)
        {
            value = date;
            return true;
        }

        // General invariant parse, looser than `CriterionDate`; a string that cannot be parsed
        // gives false and leaves `value` at its default.
        return DateTime.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
    }
}
