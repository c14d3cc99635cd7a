/*
 * Builds the Eventi consultation as static data: the SQL text, search criteria and grid columns
 * for six tabs, all gathered into the public Descriptor. Every query starts with EventSelect and
 * may add tab-specific columns. It then appends EventFrom, followed by the tab's own joins, so
 * each detail tab returns one row per child record joined to its event header. Criteria lists
 * start from Core, either captioned through BoxedCriteria or bare through With. Column lists start
 * from GeneraleColumns or EventColumns, and Columns then appends the tab's own. Each helper builds
 * a fresh list on every call, which lets Boxed, With and Columns append in place without one tab's
 * additions reaching another.
 */
using System.Collections.Generic;

namespace Syrilio.Consultazioni;

/// <summary>La sezione Consultazioni / Eventi: sei schede (Generale / Disposizioni / Promemoria / Costi /
///     Documenti comunicazioni / Documenti collegati), ciascuna con la sua query, i criteri di ricerca e le colonne.
///     Tutte le query condividono la stessa testa eventi e lo stesso ramo FROM; le schede di dettaglio aggiungono
///     colonne e join propri.</summary>
public static class EventiConsultazione
{
    /// <summary>Kord “Eventi”.</summary>
    public const int Kord = 14;

    /// <summary>Criterio «Esecutore» della scheda Promemoria: senza esecutore, non attuati (senza data di chiusura),
    /// attuati (con data di chiusura).</summary>
    private static readonly CriterionDef Esecutore = CriterionDef.TriStateSet("esecutore",
    [
        ("senza", "DP.ID_ESECUTORE IS NULL"),
        ("nonAttuati", "DP.ID_ESECUTORE IS NOT NULL AND DP.DATA_CHIUSURA IS NULL"),
        ("attuati", "DP.ID_ESECUTORE IS NOT NULL AND DP.DATA_CHIUSURA IS NOT NULL"),
    ]);

    /// <summary>Ramo FROM condiviso da tutte le schede: teste eventi con le relative decodifiche.</summary>
    private const string EventFrom =
        "\r\nFROM EVA_TESTATA_EVENTO ETE" +
        "\r\nINNER JOIN EVA_CLASSI_EVENTO EC ON EC.ID_CLASSE = ETE.ID_CLASSE" +
        "\r\nLEFT JOIN EVA_AMBITI_EVENTO EA ON EA.ID_AMBITO = ETE.ID_AMBITO" +
        "\r\nLEFT JOIN EVA_TIPOLOGIE_EVENTO ET ON ET.ID_TIPOLOGIA = ETE.ID_TIPOLOGIA" +
        "\r\nLEFT JOIN EVA_STATI_EVENTO ESE ON ESE.ID_STATO_EVENTO = ETE.ID_STATO_EVENTO" +
        "\r\nLEFT JOIN EVA_TEMPL_TESTATA ETT ON ETT.ID_TEMPLATE_EVENTO = ETE.ID_TEMPLATE_EVENTO" +
        "\r\nLEFT JOIN NGT_UTENTI NU ON NU.ID_UTENTE = ETE.ID_UTENTE_RESP" +
        "\r\nLEFT JOIN NGT_UTENTI NU1 ON NU1.ID_UTENTE = ETE.ID_UTENTE_INS" +
        "\r\nLEFT JOIN NGT_UTENTI NU2 ON NU2.ID_UTENTE = ETE.ID_UTENTE_CHIUS" +
        "\r\nLEFT JOIN EVA_GRAVITA_EVENTO EGE ON EGE.ID_GRAVITA = ETE.ID_GRAVITA" +
        "\r\nLEFT JOIN PER_ANAGRAFICA PA1 ON PA1.ID_DIPENDENTE = ETE.ID_DIP_AVVIO";

    /// <summary>Colonne di testa evento comuni a tutte le schede.</summary>
    private const string EventSelect =
        "\r\nSELECT ETE.ID_EVENTO, ETE.NRO_EVENTO, ETE.DATA_EVENTO, ETE.DESCR_TITOLO," +
        "\r\n  ETE.DESCR_EVENTO_TXT, ETE.DATA_CHIUSURA, ETE.COSTO_TOTALE, ETE.ID_STATO_EVENTO," +
        "\r\n  ESE.DESCR_STATO_EVENTO, EC.DESCR_CLASSE, EA.DESCR_AMBITO, ET.DESCR_TIPOLOGIA," +
        "\r\n  NU.DESCR_UTENTE AS RESPONSABILE, NU1.DESCR_UTENTE AS UTENTE_INS," +
        "\r\n  NU2.DESCR_UTENTE AS UTENTE_CHIUS, EGE.DESCR_GRAVITA," +
        "\r\n  LTRIM(ISNULL(PA1.COGNOME, '') + ' ' + ISNULL(PA1.NOME, '')) AS DESCR_DIP_AVVIO," +
        "\r\n  ETE.WORKFLOW_TYPE, ETT.DESCR_TEMPLATE\r\n";

    /// <summary>
    /// Generale is the bare header query with no detail join, so it returns one row per event.
    /// Because the join on EVA_CLASSI_EVENTO is INNER, it includes only events whose ID_CLASSE
    /// finds a row there. Static readonly fields are initialized in textual order, so this field,
    /// Esecutore and the other query strings must stay declared above Descriptor, which reads them.
    /// If they were moved below it, they would still be null when the tabs are built.
    /// </summary>
    private static readonly string Generale = EventSelect + EventFrom;

    /// <summary>Esito di una disposizione: descrizione del risultato di workflow per gli eventi di tipo 'C',
    /// altrimenti Positivo / Negativo dal flag Y/N.</summary>
    internal const string DisposizioneEsitoSql =
        "CASE WHEN ETE.WORKFLOW_TYPE = 'C'\r\n" +
        "         THEN (SELECT RESULT_DESCRIPTION FROM WKF_RESULTS WHERE ID_RESULT = EAT.ID_RESULT)\r\n" +
        "         ELSE CASE WHEN EAT.ESITO = 'Y' THEN 'Positivo' WHEN EAT.ESITO = 'N' THEN 'Negativo' ELSE NULL END END AS ESITO";

    /// <summary>
    /// EventSelect ends its column list without a trailing comma, so each detail query opens with a
    /// comma to continue the same SELECT. It then inserts EventFrom and adds joins that use the ETE
    /// alias defined there. The INNER JOIN on EVA_ATTIVITA gives one row per disposition and drops
    /// events that have none. DESCR_RESP takes MSQ_FUNZIONI when IS_FUNCTION is 'Y' and the
    /// employee view otherwise. The VUD join only matches IS_FUNCTION = 'N', so any other flag
    /// value leaves DESCR_RESP null. DisposizioneEsitoSql is spliced in unchanged and needs the ETE
    /// and EAT aliases.
    /// </summary>
    private static readonly string Disposizioni = EventSelect +
        ",\r\n  EAT.ID_ATTIVITA, EAT.NRO_RIGA, EAT.DESCR_ATTIVITA, EAT.DATA_PREVISTA," +
        "\r\n  EAT.DATA_EFFETTIVA, EAT.ORA_PREVISTA, EAT.ORARIO_FINE, EAT.ORE," +
        "\r\n  EAT.NOTE_CHIUSURA, " + DisposizioneEsitoSql + ", ETA.DESCR_TIPO_ATTIVITA," +
        "\r\n  CASE WHEN EAT.IS_FUNCTION = 'Y' THEN MF.DESCR_FUNZIONE ELSE VUD.DESCR_DIPENDENTE END AS DESCR_RESP\r\n" +
        EventFrom +
        "\r\nINNER JOIN EVA_ATTIVITA EAT ON EAT.ID_EVENTO = ETE.ID_EVENTO" +
        "\r\nLEFT JOIN EVA_TIPI_ATTIVITA ETA ON ETA.ID_TIPO_ATTIVITA = EAT.ID_TIPO_ATTIVITA" +
        "\r\nLEFT JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = EAT.ID_RESP_ATTIVITA AND EAT.IS_FUNCTION = 'N'" +
        "\r\nLEFT JOIN MSQ_FUNZIONI MF ON MF.ID_FUNZIONE = EAT.ID_RESP_ATTIVITA AND EAT.IS_FUNCTION = 'Y'";

    /// <summary>
    /// The INNER JOIN on EVA_COSTI gives one row per cost, and events without costs do not appear.
    /// As a result, the header's COSTO_TOTALE repeats on every cost row of the same event. ECO.DATA
    /// and ECO.NOTE are returned as DATA_COSTO and NOTE_COSTO, the names the Costi columns use,
    /// while the date criteria filter on ECO.DATA directly. The VUDC alias is the one the
    /// esecutoreCosto criterion matches against, and ECO.ORE is displayed under the caption Qt.
    /// </summary>
    private static readonly string Costi = EventSelect +
        ",\r\n  ECO.ID_COSTO, ETC.DESCR_TIPO_COSTO, ECO.DATA AS DATA_COSTO," +
        "\r\n  ECO.ORE, ECO.PREZZO, ECO.COD_UM, ECO.NOTE AS NOTE_COSTO," +
        "\r\n  VUDC.DESCR_DIPENDENTE, ART.COD_ARTICOLO, ART.DESCR_ARTICOLO\r\n" +
        EventFrom +
        "\r\nINNER JOIN EVA_COSTI ECO ON ECO.ID_EVENTO = ETE.ID_EVENTO" +
        "\r\nLEFT JOIN EVA_TIPI_COSTO ETC ON ETC.ID_TIPO_COSTO = ECO.ID_TIPO_COSTO" +
        "\r\nLEFT JOIN V_UTENTI_DIPENDENTI VUDC ON VUDC.ID_DIPENDENTE = ECO.ID_DIPENDENTE" +
        "\r\nLEFT JOIN ART_ANAGRAFICA ART ON ART.ID_ARTICOLO = ECO.ID_ARTICOLO";

    /// <summary>
    /// DP rows are tied to the event by two conditions: KORD_APP = 14 and ID_ITEM = ETE.ID_EVENTO.
    /// The 14 is the same value as Kord but is written as literal text, so the two must be kept
    /// equal by hand. DP.DATA_CHIUSURA is renamed DATA_CHIUSURA_PROMEMORIA because EventSelect
    /// already returns the event's own DATA_CHIUSURA. ESITO maps 'Y' to Positivo, 'N' to Negativo,
    /// and anything else, including null, to NULL. The Esecutore criterion and the tab's InnerWhere
    /// refer to the DP and VUDP aliases, so renaming either alias here means changing those too.
    /// </summary>
    private static readonly string Promemoria = EventSelect +
        ",\r\n  DP.ID_PROMEMORIA, DP.PROMEMORIA_GRUPPO, DP.DESCR_PROMEMORIA," +
        "\r\n  DTP.DESCR_TIPO_PROMEMORIA, DSP.DESCR_STATO_PROMEMORIA," +
        "\r\n  DP.DATA_INIZIO_PROMEMORIA, DP.ORARIO_INIZIO, DP.ORARIO_FINE," +
        "\r\n  DP.DATA_CHIUSURA AS DATA_CHIUSURA_PROMEMORIA, DP.NOTE_CHIUSURA, CASE DP.ESITO WHEN 'Y' THEN 'Positivo' WHEN 'N' THEN 'Negativo' ELSE NULL END AS ESITO," +
        "\r\n  VUDP.DESCR_DIPENDENTE AS DESCR_ESECUTORE\r\n" +
        EventFrom +
        "\r\nINNER JOIN DIS_PROMEMORIA DP ON DP.KORD_APP = 14 AND DP.ID_ITEM = ETE.ID_EVENTO" +
        "\r\nLEFT JOIN DIS_TIPI_PROMEMORIA DTP ON DTP.ID_TIPO_PROMEMORIA = DP.ID_TIPO_PROMEMORIA" +
        "\r\nLEFT JOIN DIS_STATI_PROMEMORIA DSP ON DSP.ID_STATO_PROMEMORIA = DP.ID_STATO_PROMEMORIA" +
        "\r\nLEFT JOIN V_UTENTI_DIPENDENTI VUDP ON VUDP.ID_DIPENDENTE = DP.ID_ESECUTORE";

    /// <summary>
    /// Files are linked to the event by DAF.ID_ORIGINE = 14, again the Kord value as a literal,
    /// together with DAF.ID_EVENTO. NGT_UTENTI is joined twice: NUD1 for the creator and NUD2 for
    /// the last editor. These aliases are kept distinct from NU, NU1 and NU2, which EventFrom
    /// already uses. DOC_FILES is a LEFT JOIN, so a file record without a matching stored file
    /// still appears, with IS_COMPRESSED and FILE_SIZE null.
    /// </summary>
    private static readonly string Documenti = EventSelect +
        ",\r\n  DAF.ID_FILE, DAF.ID_DOC_FILE, DAF.ESTENSIONE_FILE, DCG.DESCR_GRUPPO," +
        "\r\n  DAF.DESCRIZIONE, DAF.DATA_CREAZIONE, DAF.DATA_ULTIMA_MOD," +
        "\r\n  NUD1.DESCR_UTENTE AS DESCR_UT_CREATORE, NUD2.DESCR_UTENTE AS DESCR_UT_ULT_MOD," +
        "\r\n  DF.IS_COMPRESSED, DF.FILE_SIZE\r\n" +
        EventFrom +
        "\r\nINNER JOIN DOC_ALTRI_FILE DAF ON DAF.ID_ORIGINE = 14 AND DAF.ID_EVENTO = ETE.ID_EVENTO" +
        "\r\nLEFT JOIN DOC_COMM_GROUPS DCG ON DCG.ID_DOC_COMM_GROUP = DAF.ID_DOC_COMM_GROUP" +
        "\r\nLEFT JOIN NGT_UTENTI NUD1 ON NUD1.ID_UTENTE = DAF.ID_CREATORE" +
        "\r\nLEFT JOIN NGT_UTENTI NUD2 ON NUD2.ID_UTENTE = DAF.ID_UTENTE_ULT_MOD" +
        "\r\nLEFT JOIN DOC_FILES DF ON DF.ID_DOC_FILE = DAF.ID_DOC_FILE";

    /// <summary>
    /// Both joins are INNER, so a linked document appears only if EVA_DOCUMENTI has a row for the
    /// event and V_DOC_REVISIONI_VALIDE has a row for that ID_DOCUMENTO. If the view holds several
    /// rows for one document, the link is repeated once per row. ID_REVISIONE comes from the link
    /// table, while NRO_REVISIONE comes from the view.
    /// </summary>
    private static readonly string Collegati = EventSelect +
        ",\r\n  ED.ID_DOCUMENTO, ED.ID_REVISIONE, ED.NOTE," +
        "\r\n  V.COD_DOCUMENTO, V.DESCR_DOCUMENTO, V.DESCR_TIPO_DOCUMENTO," +
        "\r\n  V.NRO_REVISIONE, V.DATA_APPROVAZIONE, V.ESTENSIONE_FILE, V.DESCR_UBICAZIONE\r\n" +
        EventFrom +
        "\r\nINNER JOIN EVA_DOCUMENTI ED ON ED.ID_EVENTO = ETE.ID_EVENTO" +
        "\r\nINNER JOIN V_DOC_REVISIONI_VALIDE V ON V.ID_DOCUMENTO = ED.ID_DOCUMENTO";

    /// <summary>Il sottomodulo (classe di eventi): null = intera consultazione.</summary>
    public const string ClassScope = "(@subModuleId IS NULL OR ETE.ID_CLASSE = @subModuleId)";

    /// <summary>Descrittore della consultazione Eventi con le sue sei schede.</summary>
    public static readonly ConsultazioneDescriptor Descriptor = new(
        "eventi", Kord,
        [
            new ConsultazioneTab(
                "generale", "Generale", Generale, RecordIdExpression: "ETE.ID_EVENTO", HeadKeyCol: "ETE.ID_EVENTO", Criteria: BoxedCriteria(),
               
                Columns: GeneraleColumns(),
                OrderBy: "DATA_EVENTO, ID_EVENTO"),
            new ConsultazioneTab(
                "disposizioni", "Disposizioni", Disposizioni, RecordIdExpression: "ETE.ID_EVENTO", HeadKeyCol: "ETE.ID_EVENTO",
                Criteria: BoxedCriteria(),
                Columns: Columns(EventColumns(modello: true, gravita: "Esito evento"),
                    new ColumnSpec("ID_ATTIVITA", "Id disposizione", Key: false),
                    new ColumnSpec("NRO_RIGA", "Riga", Width: 70, CellAlign: "right"),
                    new ColumnSpec("ESITO", "Esito", Width: 100),
                    new ColumnSpec("DESCR_TIPO_ATTIVITA", "Tipo", Width: 160),
                    new ColumnSpec("DESCR_ATTIVITA", "Descrizione disposizione", Width: 280),
                    new ColumnSpec("DATA_PREVISTA", "da attuare il", Width: 110),
                    new ColumnSpec("ORA_PREVISTA", "Dalle ore", Width: 90, CellAlign: "center"),
                    new ColumnSpec("ORARIO_FINE", "Alle ore", Width: 90, CellAlign: "center"),
                    new ColumnSpec("ORE", "Ore", Width: 70, CellAlign: "right"),
                    new ColumnSpec("DESCR_RESP", "Esecutore", Width: 170),
                    new ColumnSpec("DATA_EFFETTIVA", "Chiusa il", Width: 110),
                    new ColumnSpec("NOTE_CHIUSURA", "Note di chiusura", Width: 220)),
                OrderBy: "DATA_EVENTO, ID_EVENTO, NRO_RIGA"),
            new ConsultazioneTab(
                "promemoria", "Promemoria", Promemoria, RecordIdExpression: "ETE.ID_EVENTO", HeadKeyCol: "ETE.ID_EVENTO",
                Criteria: With(
                    CriterionDef.DateFrom("daDataInizio", "DP.DATA_INIZIO_PROMEMORIA"),
                    CriterionDef.DateTo("aDataInizio", "DP.DATA_INIZIO_PROMEMORIA"),
                    CriterionDef.DateFrom("daDataChiusura", "DP.DATA_CHIUSURA"),
                    CriterionDef.DateTo("aDataChiusura", "DP.DATA_CHIUSURA"),
                    CriterionDef.IdList("tipiPromemoria", "DP.ID_TIPO_PROMEMORIA"),
                    CriterionDef.IdList("statiPromemoria", "DP.ID_STATO_PROMEMORIA"),
                    Esecutore),
                InnerWhere: "(VUDP.ID_UTENTE = @userId OR DP.ID_UTENTE_INS = @userId OR DP.ID_UTENTE_ULT_MOD = @userId OR 1 = @tutte)",
                Columns: Columns(EventColumns(),
                    new ColumnSpec("ID_PROMEMORIA", "N. ro", Width: 80, CellAlign: "right", Key: false),
                    new ColumnSpec("DESCR_PROMEMORIA", "Descrizione", Width: 250),
                    new ColumnSpec("PROMEMORIA_GRUPPO", "Gruppo", Width: 140),
                    new ColumnSpec("DESCR_TIPO_PROMEMORIA", "Tipo", Width: 150),
                    new ColumnSpec("DESCR_STATO_PROMEMORIA", "Stato", Width: 150),
                    new ColumnSpec("DATA_INIZIO_PROMEMORIA", "Data", Width: 105),
                    new ColumnSpec("ORARIO_INIZIO", "Ora di inizio", Width: 100, CellAlign: "center"),
                    new ColumnSpec("ORARIO_FINE", "Ora di fine", Width: 100, CellAlign: "center"),
                    new ColumnSpec("DESCR_ESECUTORE", "Esecutore", Width: 170),
                    new ColumnSpec("DATA_CHIUSURA_PROMEMORIA", "Data chiusura prom.", Width: 130),
                    new ColumnSpec("NOTE_CHIUSURA", "Note di chiusura", Width: 220),
                    new ColumnSpec("ESITO", "Esito", Width: 100)),
                OrderBy: "DATA_EVENTO, ID_EVENTO"),
            new ConsultazioneTab(
                "costi", "Costi", Costi, RecordIdExpression: "ETE.ID_EVENTO", HeadKeyCol: "ETE.ID_EVENTO",
                Criteria: Boxed(
                    CriterionDef.DateFrom("dataCostoDa", "ECO.DATA").Captioned("Dal"),
                    CriterionDef.DateTo("dataCostoA", "ECO.DATA").Captioned("al"),
                    CriterionDef.PrefixLike("esecutoreCosto", "VUDC.DESCR_DIPENDENTE").Captioned("Esecutore")),
                Columns: Columns(EventColumns(avviatoDa: true),
                    new ColumnSpec("ID_COSTO", "Id costo", Key: false),
                    new ColumnSpec("DATA_COSTO", "Data costo", Width: 110),
                    new ColumnSpec("DESCR_TIPO_COSTO", "Tipo costo", Width: 170),
                    new ColumnSpec("DESCR_DIPENDENTE", "Esecutore", Width: 170),
                    new ColumnSpec("COD_UM", "UM", Width: 70, CellAlign: "center"),
                    new ColumnSpec("COD_ARTICOLO", "Cod.articolo", Width: 120),
                    new ColumnSpec("DESCR_ARTICOLO", "Articolo", Width: 220),
                    new ColumnSpec("ORE", "Qt.", Width: 80, CellAlign: "right"),
                    new ColumnSpec("PREZZO", "Prezzo", Width: 100, CellAlign: "right"),
                    new ColumnSpec("NOTE_COSTO", "Note", Width: 220),
                    new ColumnSpec("COSTO_TOTALE", "Costo totale", Width: 110, CellAlign: "right")),
                OrderBy: "DATA_EVENTO, ID_EVENTO"),
            new ConsultazioneTab(
                "documenti", "Documenti comunicazioni", Documenti, RecordIdExpression: "ETE.ID_EVENTO", HeadKeyCol: "ETE.ID_EVENTO",
                Criteria: With(
                    CriterionDef.PrefixLike("gruppo", "DCG.DESCR_GRUPPO"),
                    CriterionDef.PrefixLike("descrizioneDocumento", "DAF.DESCRIZIONE")),
                Columns: Columns(EventColumns(avviatoDa: true),
                    new ColumnSpec("ID_FILE", "Id file", Key: false),
                    new ColumnSpec("ESTENSIONE_FILE", "Tipo", Width: 90, CellAlign: "center",
                        Cell: "fileIcon"),
                    new ColumnSpec("DESCRIZIONE", "Descrizione", Width: 280),
                    new ColumnSpec("DESCR_GRUPPO", "Gruppo", Width: 140),
                    new ColumnSpec("DESCR_UT_CREATORE", "Inserito da", Width: 160),
                    new ColumnSpec("DATA_CREAZIONE", "Inserito il", Width: 110),
                    new ColumnSpec("DESCR_UT_ULT_MOD", "Autore ultima modifica", Width: 175),
                    new ColumnSpec("DATA_ULTIMA_MOD", "Modificato il", Width: 115),
                    new ColumnSpec("IS_COMPRESSED", "Compresso", Width: 100, CellAlign: "center",
                        Cell: "flagYN"),
                    new ColumnSpec("FILE_SIZE", "Dimensione", Width: 110, CellAlign: "right")),
                OrderBy: "DATA_EVENTO"),
            new ConsultazioneTab(
                "docCollegati", "Documenti collegati", Collegati, RecordIdExpression: "ETE.ID_EVENTO", HeadKeyCol: "ETE.ID_EVENTO",
                Criteria: With(CriterionDef.PrefixLike("descrizioneDocumento", "V.DESCR_DOCUMENTO")),
                Columns: Columns(EventColumns(avviatoDa: true),
                    new ColumnSpec("ID_DOCUMENTO", "Id documento", Key: false),
                    new ColumnSpec("NOTE", "Note doc. collegati", Width: 220),
                    new ColumnSpec("ESTENSIONE_FILE", "Tipo file", Width: 90, CellAlign: "center",
                        Cell: "fileIcon"),
                    new ColumnSpec("DESCR_TIPO_DOCUMENTO", "Tipo documento", Width: 180),
                    new ColumnSpec("COD_DOCUMENTO", "Codice documento", Width: 140),
                    new ColumnSpec("DESCR_DOCUMENTO", "Descrizione documento", Width: 260),
                    new ColumnSpec("NRO_REVISIONE", "Rev.", Width: 65, CellAlign: "right"),
                    new ColumnSpec("ID_REVISIONE", "Id revisione", Key: false),
                    new ColumnSpec("DATA_APPROVAZIONE", "del", Width: 115),
                    new ColumnSpec("DESCR_UBICAZIONE", "Ubicazione", Width: 160)),
                OrderBy: "DATA_EVENTO, ID_EVENTO"),
        ],
        "EVENTI", "Eventi", "ID_EVENTO", "ETE", true, ClassScope);

    /// <summary>Criteri di testa con didascalie, seguiti dai criteri aggiuntivi della scheda.</summary>
    private static List<CriterionDef> Boxed(params CriterionDef[] extra)
    {
        // BoxedCriteria returns a new list on each call, so appending the extras here changes only
        // this tab's list. For Costi this gives the nine captioned head criteria followed by the
        // three cost criteria, whose captions the caller has already set.
        var criteria = BoxedCriteria();
        criteria.AddRange(extra);
        // Head criteria come first and the extras follow in argument order; the caller receives
        // the list and owns it.
        return criteria;
    }

    /// <summary>Criteri di testa con le didascalie del riquadro di ricerca.</summary>
    private static List<CriterionDef> BoxedCriteria()
    {
        // Core yields nine criteria in a new list. The loop below replaces seven of them, matched
        // by name, with captioned copies. soloAnnoCorrente and soloAperti have no entry in the
        // dictionary, so they stay as Core built them.
        var criteria = Core();
        // Keys must match the Name given in Core exactly. A key that matches no criterion is
        // simply never used, and a criterion renamed in Core loses its caption without any error.
        var captions = new Dictionary<string, string>
        {
            ["idEventoDa"] = "Dal",
            ["idEventoA"] = "Al",
            ["dataEventoDa"] = "Dal",
            ["dataEventoA"] = "Al",
            ["riferimentoEvento"] = "Riferimento",
            ["titolo"] = "Titolo",
            ["descrizione"] = "Descrizione",
        };
        // An indexed loop is needed because each element is replaced by assignment, which a
        // foreach over the same list would not allow.
        for (var i = 0; i < criteria.Count; i++)
        {
            // The value returned by Captioned is stored back at the same index, so the order Core
            // produced is preserved.
            if (captions.TryGetValue(criteria[i].Name, out var caption))
                criteria[i] = criteria[i].Captioned(caption);
        }
        // The order stays as Core built it: the id range, reference, date range, title,
        // description and then the two flags.
        return criteria;
    }

    /// <summary>Criteri sulla testa evento comuni a tutte le schede.</summary>
    private static List<CriterionDef> Core() =>
    [
        CriterionDef.NumberFrom("idEventoDa", "ETE.ID_EVENTO"),
        CriterionDef.NumberTo("idEventoA", "ETE.ID_EVENTO"),
        CriterionDef.PrefixLike("riferimentoEvento", "ETE.NRO_EVENTO"),
        CriterionDef.DateFrom("dataEventoDa", "ETE.DATA_EVENTO"),
        CriterionDef.DateTo("dataEventoA", "ETE.DATA_EVENTO"),
        CriterionDef.ContainsLike("titolo", "ETE.DESCR_TITOLO"),
        CriterionDef.ContainsLike("descrizione", "ETE.DESCR_EVENTO_TXT"),
        CriterionDef.Flag("soloAnnoCorrente",
            "ETE.DATA_EVENTO >= DATEFROMPARTS(YEAR(GETDATE()), 1, 1) AND ETE.DATA_EVENTO < DATEFROMPARTS(YEAR(GETDATE()) + 1, 1, 1)",
            false),
        CriterionDef.Flag("soloAperti", "ETE.ID_STATO_EVENTO < 9", true),
    ];

    /// <summary>Criteri di testa (senza didascalie) seguiti dai criteri aggiuntivi della scheda.</summary>
    private static List<CriterionDef> With(params CriterionDef[] extra)
    {
        // Core builds a new list on each call, so With can append in place; tabs that use it get
        // the nine head criteria without captions. Among them, soloAnnoCorrente covers dates from
        // January 1 of the current year Y up to, but not including, January 1 of Y + 1. The
        // half-open range includes every time of day on December 31.
        var criteria = Core();
        // Extras follow the head criteria in argument order. For Promemoria this gives the nine
        // head criteria, then six date, type and state criteria, then Esecutore, for sixteen in
        // total.
        criteria.AddRange(extra);
        return criteria;
    }

    /// <summary>Colonne della scheda Generale.</summary>
    private static List<ColumnSpec> GeneraleColumns() =>
    [
        new ColumnSpec("ID_EVENTO", "N.ro evento", Width: 105, CellAlign: "right"),
        new ColumnSpec("NRO_EVENTO", "Rif.", Width: 130),
        new ColumnSpec("DESCR_STATO_EVENTO", "Stato evento", Width: 140),
        new ColumnSpec("DATA_EVENTO", "Data evento", Width: 110),
        new ColumnSpec("WORKFLOW_TYPE", "Comportamento", Width: 125, CellAlign: "center", Cell: "comportamento"),
        new ColumnSpec("DESCR_CLASSE", "Classe", Width: 160),
        new ColumnSpec("DESCR_AMBITO", "Ambito", Width: 160),
        new ColumnSpec("DESCR_TIPOLOGIA", "Tipologia", Width: 170),
        new ColumnSpec("DESCR_TITOLO", "Titolo", Width: 230),
        new ColumnSpec("DESCR_TEMPLATE", "Modello", Width: 180),
        new ColumnSpec("COSTO_TOTALE", "Costo totale", Width: 110, CellAlign: "right"),
        new ColumnSpec("DESCR_GRAVITA", "Esito", Width: 130),
        new ColumnSpec("DATA_CHIUSURA", "Data chiusura", Width: 115),
        new ColumnSpec("RESPONSABILE", "Responsabile evento", Width: 170),
        new ColumnSpec("DESCR_DIP_AVVIO", "Proposto da", Width: 170),
        new ColumnSpec("UTENTE_INS", "Utente inserimento", Width: 160),
        new ColumnSpec("UTENTE_CHIUS", "Utente Chiusura", Width: 160),
        new ColumnSpec("DESCR_EVENTO_TXT", "Descrizione evento", Width: 280),
    ];

    /// <summary>Colonne di testa evento delle schede di dettaglio.</summary>
    private static List<ColumnSpec> EventColumns(bool modello = false, string gravita = "Esito", bool avviatoDa = false) =>
    [
        new ColumnSpec("ID_EVENTO", "N.ro evento", Width: 105, CellAlign: "right"),
        new ColumnSpec("NRO_EVENTO", "Rif.", Width: 130),
        new ColumnSpec("DESCR_STATO_EVENTO", "Stato evento", Width: 140),
        new ColumnSpec("DATA_EVENTO", "Data evento", Width: 110),
        new ColumnSpec("DESCR_EVENTO_TXT", "Descrizione evento", Width: 260),
        new ColumnSpec("WORKFLOW_TYPE", "Comportamento", Width: 125, CellAlign: "center", Cell: "comportamento"),
        new ColumnSpec("DESCR_CLASSE", "Classe", Width: 160),
        new ColumnSpec("DESCR_AMBITO", "Ambito", Width: 160),
        new ColumnSpec("DESCR_TIPOLOGIA", "Tipologia", Width: 170),
        new ColumnSpec("DESCR_TITOLO", "Titolo", Width: 230),
        new ColumnSpec("DESCR_TEMPLATE", "Modello", Width: 180, Key: modello),
        new ColumnSpec("DESCR_GRAVITA", gravita, Width: 130),
        new ColumnSpec("DATA_CHIUSURA", "Data chiusura", Width: 115),
        new ColumnSpec("RESPONSABILE", "Responsabile evento", Width: 170),
        new ColumnSpec("DESCR_DIP_AVVIO", avviatoDa ? "Avviato da" : "Proposto da", Width: 170),
        new ColumnSpec("UTENTE_INS", "Utente inserimento", Width: 160),
        new ColumnSpec("UTENTE_CHIUS", "Utente Chiusura", Width: 160),
    ];

    /// <summary>Accoda alle colonne di testa quelle proprie della scheda.</summary>
    private static List<ColumnSpec> Columns(List<ColumnSpec> head, params ColumnSpec[] extra)
    {
        // head is changed in place and returned, which is sound only because every caller passes a
        // list just built by EventColumns. The extra columns follow the head columns in argument
        // order. For example, Disposizioni gets 17 head columns plus 12 of its own, 29 columns in
        // all.
        head.AddRange(extra);
        // The same list instance that was passed in is returned, not a copy.
        return head;
    }
}
