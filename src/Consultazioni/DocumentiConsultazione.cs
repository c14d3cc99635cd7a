/*
 * The three tab queries are assembled by string concatenation from one shared projection
 * (DocumentSelect) and one shared join block (DocumentFrom), with each link tab adding its own
 * columns and joins. Factory methods build a fresh criteria list for each tab, and the column
 * lists are built the same way. Everything is gathered into the static Descriptor, which reads the
 * static query and column fields declared above it. The moduli query draws its hidden-event-class
 * condition from HiddenClass.RowVisible, from the imported event domain namespace.
 */
using Syrilio.Evento.Domain;

namespace Syrilio.Consultazioni;

/// <summary>
/// "Gestione documentale / Documenti" — the quality-management documents list. Three tabs: the
/// general document list; the "documents linked to documents" (DOC_COLLEGATI); and the
/// "documents linked to modules" (article / customer / event / project / infrastructure / person /
/// function documents).
/// </summary>
public static class DocumentiConsultazione
{
    // The entity's KORD.
    public const int Kord = 12;
    /// <summary>
    /// These must stay equal to the names of the criteria that LinkSideCriteria builds, in the same
    /// order. Both link tabs pass this array to their operatore criterion as the document side, and
    /// the linked side is passed next to it.
    /// </summary>
    private static readonly string[] LinkSideNames =
        { "codice", "revisione", "descrizione", "contenuto", "cartella" };

    // The join block every tab shares, so the tabs differ only in their projection and in the
    // joins appended after it.
    private const string DocumentFrom = """

FROM DOC_DOCUMENTI DD
LEFT JOIN DOC_REVISIONI REV ON REV.ID_DOCUMENTO = DD.ID_DOCUMENTO
INNER JOIN DOC_TIPI_DOCUMENTO DTD ON DTD.ID_TIPO_DOCUMENTO = DD.ID_TIPO_DOCUMENTO
INNER JOIN DOC_TIPI_SUPPORTO DTS ON DTS.ID_TIPO_SUPPORTO = DTD.ID_TIPO_SUPPORTO
LEFT JOIN DOC_UBICAZIONI DU ON DU.ID_UBICAZIONE = REV.ID_UBICAZIONE
LEFT JOIN DOC_CARTELLE DC ON DC.ID_CARTELLA = DD.ID_CARTELLA
LEFT JOIN NGT_UTENTI NU ON NU.ID_UTENTE = REV.ID_UTENTE_ESTR
LEFT JOIN V_DOC_REVISIONI_DISTRIB VDRD ON VDRD.ID_REVISIONE = REV.ID_REVISIONE
LEFT JOIN DOC_FILES DOF ON DOF.ID_DOC_FILE = REV.ID_DOC_FILE
LEFT JOIN DOC_VERIFICHE DV ON DV.ID_VERIFICA =
  (SELECT MAX(DV1.ID_VERIFICA) FROM DOC_VERIFICHE DV1 WHERE DV1.ID_REVISIONE = REV.ID_REVISIONE)
LEFT JOIN (SELECT COUNT(DV2.ID_REVISIONE) AS COUNT_VERIFICHE, DV2.ID_REVISIONE
           FROM DOC_VERIFICHE DV2 GROUP BY DV2.ID_REVISIONE) CNT ON CNT.ID_REVISIONE = REV.ID_REVISIONE
""";

    /// <summary>
    /// The string ends on a column with no trailing comma, and DocumentFrom begins with a newline,
    /// so two things work. Collegati and Moduli can append ",\n extra columns" and then the FROM
    /// block. Generale can concatenate the projection and the joins directly. DISTINCT collapses
    /// only fully identical rows. REV.ID_REVISIONE is projected, so a document with three revisions
    /// still yields three rows. DISTRIBUITA is never NULL here, because a revision with no
    /// distribution row gets 'N'.
    /// </summary>
    private const string DocumentSelect = """

SELECT DISTINCT DD.ID_DOCUMENTO, DD.ID_CARTELLA, DD.ID_TIPO_DOCUMENTO,
  DD.COD_DOCUMENTO, DD.DESCR_DOCUMENTO, DD.MODELLO, DD.STATO AS STATO_DOC,
  DD.NOTE, REV.ID_REVISIONE, REV.NRO_REVISIONE, REV.DATA_APPROVAZIONE,
  REV.DATA_VALIDITA, REV.ESTENSIONE_FILE, REV.ID_DOC_FILE,
  DTD.DESCR_TIPO_DOCUMENTO, DTD.INTERNO, DTS.GESTIONE_FILE,
  DU.DESCR_UBICAZIONE, DC.DESCR_CARTELLA, NU.DESCR_UTENTE,
  dbo.sf_CreaPathCartella(DD.ID_CARTELLA) AS PATH_COMPLETO,
  ISNULL(VDRD.DISTRIBUITA, 'N') AS DISTRIBUITA,
  DOF.IS_COMPRESSED, DOF.FILE_SIZE

""";

    // The general tab's optional column: the linked documents of one document, "code - description"
    // joined by ", " and ordered by code. It sits in the projection only, so it is computed per row
    // when chosen.
    private static readonly ConsultazioneOptionalColumn[] DocCollegatiColumn =
    {
        new("DOCUMENTI_COLLEGATI", "docCollegati",
            "STUFF((SELECT ', ' + DDX.COD_DOCUMENTO + ' - ' + DDX.DESCR_DOCUMENTO\r\n" +
            "         FROM DOC_COLLEGATI DCX\r\n" +
            "           INNER JOIN DOC_DOCUMENTI DDX ON DDX.ID_DOCUMENTO = DCX.ID_DOCUMENTO\r\n" +
            "         WHERE DCX.ID_DOC = TEMPTABLE.ID_DOCUMENTO\r\n" +
            "         ORDER BY DDX.COD_DOCUMENTO FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'),\r\n" +
            "        1, 2, '')"),
    };

    // The general tab: the shared projection over the shared joins.
    private static readonly string Generale = DocumentSelect + DocumentFrom;

    // The collegamenti tab: the general tab's joins, each document row repeated once per
    // DOC_COLLEGATI row it links to, with the linked document's latest revision and folder.
    private static readonly string Collegati = DocumentSelect + """
,
  DCL.ID_DOCUMENTO AS ID_DOCUMENTO_COLLEGATO,
  DDC.COD_DOCUMENTO AS COD_DOCUMENTO_COLLEGATO,
  DDC.DESCR_DOCUMENTO AS DESCR_DOCUMENTO_COLLEGATO,
  RV2.NRO_REVISIONE AS REVISIONE_COLLEGATA, DCC.DESCR_CARTELLA AS CARTELLA_COLLEGATA

""" + DocumentFrom + """

INNER JOIN DOC_COLLEGATI DCL ON DCL.ID_DOC = DD.ID_DOCUMENTO
INNER JOIN DOC_DOCUMENTI DDC ON DDC.ID_DOCUMENTO = DCL.ID_DOCUMENTO
-- The linked document's LATEST revision, which is the one the C/S shows (sqlDocCol joins DOC_REVISIONI
-- REV1 keyed on MAX(ID_REVISIONE) for that document). V_DOC_REVISIONI_VALIDE was the wrong source: it
-- answers a different question and can match more than one revision, multiplying the rows of a link.
LEFT JOIN DOC_REVISIONI RV2 ON RV2.ID_DOCUMENTO = DDC.ID_DOCUMENTO
  AND RV2.ID_REVISIONE = (SELECT MAX(R3.ID_REVISIONE) FROM DOC_REVISIONI R3
                          WHERE R3.ID_DOCUMENTO = DDC.ID_DOCUMENTO)
LEFT JOIN DOC_CARTELLE DCC ON DCC.ID_CARTELLA = DDC.ID_CARTELLA
-- The C/S keys an INNER join on the LINKED revision's last verifica (sqlDocCol DV2). Everything else on
-- that side is an outer join, so this is what turns the query into a list of links at all — without it
-- the C/S returns every document (507 here, against 35 with it). It also drops links whose linked
-- revision was never verified: 3 of them on the dev database. Measured 2026-09-07, web 35 = C/S 35.
INNER JOIN DOC_VERIFICHE DV2 ON DV2.ID_VERIFICA =
  (SELECT MAX(DV3.ID_VERIFICA) FROM DOC_VERIFICHE DV3 WHERE DV3.ID_REVISIONE = RV2.ID_REVISIONE)
""";

    // The moduli tab: each document joined to the module records it is linked to — one UNION ALL
    // block per module. Events of a hidden class are left out.
    private static readonly string Moduli = DocumentSelect + """
,
  LM.ID_KORD, LM.MODULO, LM.TIPO, LM.ID_RECORD_MODULO, LM.DESCRIZIONE_RECORD

""" + DocumentFrom + """

INNER JOIN (
  SELECT AD.ID_DOCUMENTO, 4 ID_KORD, 'Articoli' MODULO, ATA.DESCR_TIPO_ARTICOLO TIPO,
    AA.ID_ARTICOLO ID_RECORD_MODULO, AA.COD_ARTICOLO + ' ' + AA.DESCR_ARTICOLO DESCRIZIONE_RECORD
  FROM ART_DOCUMENTI AD INNER JOIN ART_ANAGRAFICA AA ON AA.ID_ARTICOLO=AD.ID_ARTICOLO
  LEFT JOIN ART_TIPI_ARTICOLO ATA ON ATA.ID_TIPO_ARTICOLO=AA.ID_TIPO_ARTICOLO
  UNION ALL
  SELECT GD.ID_DOCUMENTO, 5, 'Clienti e Fornitori', GTC.DESCR_TIPO_CONTO,
    GA.ID_CONTO, GA.RAGIONE_SOCIALE
  FROM GCF_DOCUMENTI GD INNER JOIN GCF_ANAGRAFICA GA ON GA.ID_CONTO=GD.ID_CONTO
  LEFT JOIN GCF_TIPI_CONTO GTC ON GTC.ID_TIPI_CLIFOR=GA.ID_TIPO_CONTO
  UNION ALL
  SELECT PD.ID_DOCUMENTO, 7, 'Personale', PTA.DESCR_TIPO_ANAGR,
    PA.ID_DIPENDENTE, PA.COGNOME + ' ' + PA.NOME
  FROM PER_DOCUMENTI PD INNER JOIN PER_ANAGRAFICA PA ON PA.ID_DIPENDENTE=PD.ID_DIPENDENTE
  LEFT JOIN PER_TIPI_ANAGR PTA ON PTA.ID_TIPO_ANAGR=PA.ID_TIPO_ANAGR
  UNION ALL
  SELECT FD.ID_DOCUMENTO, 6, 'Funzioni', MF.COD_FUNZIONE,
    MF.ID_FUNZIONE, MF.COD_FUNZIONE + ' ' + MF.DESCR_FUNZIONE
  FROM FUN_DOCUMENTI FD INNER JOIN MSQ_FUNZIONI MF ON MF.ID_FUNZIONE=FD.ID_FUNZIONE
  UNION ALL
  SELECT ED.ID_DOCUMENTO, 14, 'Eventi', ISNULL(ECE.DESCR_CLASSE,''),
    ETE.ID_EVENTO, CONVERT(NVARCHAR(20),ETE.ID_EVENTO) + ' - ' + ISNULL(ETE.DESCR_TITOLO,'')
  FROM EVA_DOCUMENTI ED INNER JOIN EVA_TESTATA_EVENTO ETE ON ETE.ID_EVENTO=ED.ID_EVENTO
  LEFT JOIN EVA_CLASSI_EVENTO ECE ON ECE.ID_CLASSE=ETE.ID_CLASSE
  -- Hidden event classes (spec §4.9): an evento of a hidden class is not listed.
""" + "\r\n  WHERE " + HiddenClass.RowVisible("ETE") + """

  UNION ALL
  SELECT PD.ID_DOCUMENTO, 38, 'Progetti', PTP.DESCR_TIPO_PROGETTO,
    PP.ID_PROGETTO, PP.COD_PROGETTO + ' ' + PP.DESCR_PROGETTO
  FROM PRG_DOCUMENTI PD INNER JOIN PRG_PROGETTI PP ON PP.ID_PROGETTO=PD.ID_PROGETTO
  LEFT JOIN PRG_TIPI_PROGETTO PTP ON PTP.ID_TIPO_PROGETTO=PP.ID_TIPO_PROGETTO
  UNION ALL
  SELECT CD.ID_DOCUMENTO, 22, 'Infrastrutture e strumenti', CTC.DESCR_TIPO_CESPITE,
    CA.ID_CESPITE, CA.COD_CESPITE + ' ' + CA.DESCR_CESPITE
  FROM CES_DOCUMENTI CD INNER JOIN CES_ANAGRAFICA CA ON CA.ID_CESPITE=CD.ID_CESPITE
  LEFT JOIN CES_TIPI_CESPITE CTC ON CTC.ID_TIPI_INFRSTR=CA.ID_TIPO_CESPITE
  UNION ALL
  SELECT CD.ID_DOCUMENTO, 46, 'Privati', CTA.DESCR_TIPO_ANAGR,
    CA.ID_CITTADINI, CA.COGNOME + ' ' + CA.NOME
  FROM CIS_DOCUMENTI CD INNER JOIN CIT_ANAGRAFICA CA ON CA.ID_CITTADINI=CD.ID_CITTADINI
  LEFT JOIN CIT_TIPI_ANAGR CTA ON CTA.ID_TIPO_ANAGR=CA.ID_TIPO_ANAGR
) LM ON LM.ID_DOCUMENTO = DD.ID_DOCUMENTO
""";

    // Read permission on the document's folder, unless the user is a document administrator.
    private const string FolderAcl =
        "1 = @docAdmin OR EXISTS (SELECT 1 FROM DOC_PERMESSI DP WHERE " +
        "DP.ID_CARTELLA = DD.ID_CARTELLA AND DP.ID_UTENTE = @idUtente AND DP.L = 'Y')";

    private const string RowScope = "(" + FolderAcl + ") AND DD.ID_TEMPLATE IS NULL";

    // The link tabs show only documents whose revision is approved and not archived.
    private const string LinkRowScope = RowScope +
        " AND REV.DATA_APPROVAZIONE IS NOT NULL AND REV.DATA_CONSERVAZIONE IS NULL";

    // The criteria collected by the filters panel.
    private static List<CriterionDef> DocumentCriteria() => new()
    {
        CriterionDef.ContainsLike("codice", "DD.COD_DOCUMENTO"),
        CriterionDef.ContainsLike("descrizione", "DD.DESCR_DOCUMENTO"),
        CriterionDef.ContainsLike("contenuto", "SUBSTRING(DD.NOTE, 1, 1024)"),
        CriterionDef.ContainsLike("cartella", "DC.DESCR_CARTELLA"),
        CriterionDef.ContainsLike("percorsoCompleto", "dbo.sf_CreaPathCartella(DD.ID_CARTELLA)"),
        CriterionDef.PrefixLike("revisione", "CONVERT(NVARCHAR(20), REV.NRO_REVISIONE)"),
        CriterionDef.PairFlag("interni", "DTD.INTERNO = 'Y'", "DTD.INTERNO = 'N'"),
        CriterionDef.PairFlag("modelli", "DD.MODELLO = 'Y'", "DD.MODELLO = 'N'"),
        CriterionDef.PairFlag("elettronici", "DTS.GESTIONE_FILE = 'Y'", "DTS.GESTIONE_FILE = 'N'"),
        CriterionDef.PairFlag("obsoleti", "DD.STATO = 'O'", "DD.STATO <> 'O'", "no"),
        CriterionDef.PairFlag("scaduti",
            "REV.DATA_VALIDITA <= DATEADD(day, -1, GETDATE())",
            "REV.DATA_VALIDITA IS NULL OR REV.DATA_VALIDITA > DATEADD(day, -1, GETDATE())",
            "no"),
        CriterionDef.PairFlag("distribuiti",
            "(ISNULL(VDRD.DISTRIBUITA, 'N') = 'Y') AND REV.DATA_CONSERVAZIONE IS NULL",
            "(REV.DATA_APPROVAZIONE IS NOT NULL AND REV.DATA_CONSERVAZIONE IS NULL) AND " +
            "VDRD.DISTRIBUITA IS NULL"),
        // Multi-select id lists.
        CriterionDef.IdList("tipiDocumento", "DD.ID_TIPO_DOCUMENTO", "tipiDocumento"),
        CriterionDef.IdList("ubicazioni", "REV.ID_UBICAZIONE", "ubicazioni"),
        CriterionDef.IdList("cartelle", "DD.ID_CARTELLA", "cartelle"),
        // Tags: `tipiTag` makes a document carry any of the selected tags, `tipiTagTutte` all of
        // them (distinct tags, COUNT = the number of selected tags).
        CriterionDef.IdList(
"tipiTag", "DD.ID_DOCUMENTO IN (SELECT ID_DOCUMENTO FROM DOC_TAGS WHERE ID_TIPO_TAG IN ({0}))",
            "tipiTag"),
        CriterionDef.IdList(
            "tipiTagTutte",
            "(SELECT COUNT(DISTINCT DT.ID_TIPO_TAG) FROM DOC_TAGS DT " +
            "WHERE DT.ID_DOCUMENTO = DD.ID_DOCUMENTO AND DT.ID_TIPO_TAG IN ({0})) = {1}",
            "tipiTag"),
        // The revision's stage; with no option chosen, the approved and not archived revisions.
        CriterionDef.OptionSetAny("statoRevisione", new[]
        {
            ("daCreare",
                "REV.DATA_CREAZIONE IS NULL AND REV.DATA_VERIFICA IS NULL AND DV.DATA_VERIFICA IS " +
                "NULL AND REV.DATA_APPROVAZIONE IS NULL"),
            ("daVerificare",
                "REV.DATA_CREAZIONE IS NOT NULL AND REV.DATA_VERIFICA IS NULL AND DV.DATA_VERIFICA " +
                "IS NULL AND REV.DATA_APPROVAZIONE IS NULL"),
            ("inMultiVerifica",
                "ISNULL(CNT.COUNT_VERIFICHE, 0) >= 1 AND (ISNULL(CNT.COUNT_VERIFICHE, 0) < " +
                "DTD.NRO_VERIFICHE OR DTD.USE_ROLES_FOR_MULTI_VER = 'Y') AND REV.DATA_APPROVAZIONE " +
                "IS NULL AND REV.DATA_CONSERVAZIONE IS NULL"),
            ("daApprovare",
                "REV.DATA_CREAZIONE IS NOT NULL AND (REV.DATA_VERIFICA IS NOT NULL OR " +
                "DV.DATA_VERIFICA IS NOT NULL) AND REV.DATA_APPROVAZIONE IS NULL AND " +
                "ISNULL(CNT.COUNT_VERIFICHE, 0) = DTD.NRO_VERIFICHE"),
            ("inUso", "REV.ID_UTENTE_ESTR IS NOT NULL"),
        },
            "REV.DATA_APPROVAZIONE IS NOT NULL AND REV.DATA_CONSERVAZIONE IS NULL"),
    };

    /// <summary>
    /// These are the document-side filters shared by both link tabs. They reference only aliases
    /// from DocumentFrom (DD, REV, DC), so they are valid in either query. A new list is returned
    /// on each call, so one tab can append to its copy without changing the other's.
    /// </summary>
    private static List<CriterionDef> LinkSideCriteria() => new()
    {
        CriterionDef.ContainsLike("codice", "DD.COD_DOCUMENTO"),
        CriterionDef.PrefixLike("revisione", "CONVERT(NVARCHAR(20), REV.NRO_REVISIONE)"),
        CriterionDef.ContainsLike("descrizione", "DD.DESCR_DOCUMENTO"),
        CriterionDef.ContainsLike("contenuto", "SUBSTRING(DD.NOTE, 1, 1024)"),
        CriterionDef.ContainsLike("cartella", "DC.DESCR_CARTELLA"),
    };

    /// <summary>
    /// Adds the docCollegati projection criterion to the list and returns it. The list is mutated
    /// in place, and the same instance is returned.
    /// </summary>
    private static List<CriterionDef> WithDocCollegati(List<CriterionDef> criteria)
    {
        // "docCollegati" matches the key given to DocCollegatiColumn. That match ties this
        // criterion to the optional STUFF/FOR XML column and to the hidden DOCUMENTI_COLLEGATI
        // grid column of the general tab.
        criteria.Add(CriterionDef.Projection("docCollegati"));
        return criteria;
    }

    /// <summary>
    /// Builds the criteria for the collegamenti tab in three parts: document-side criteria, then
    /// the operatore criterion, then linked-side criteria. The linked-side criteria use the aliases
    /// DDC, RV2 and DCC, which exist only in the Collegati query, so this list is valid only for
    /// that tab.
    /// </summary>
    private static List<CriterionDef> LinkedDocumentCriteria()
    {
        // The revisioneCollegata filter reads RV2, which is only the linked document's latest
        // revision. An older revision number of the linked document therefore matches nothing.
        CriterionDef[] linked =
        {
            CriterionDef.ContainsLike("codiceCollegato", "DDC.COD_DOCUMENTO"),
            CriterionDef.PrefixLike("revisioneCollegata",
"CONVERT(NVARCHAR(20), RV2.NRO_REVISIONE)"),
            CriterionDef.ContainsLike("descrizioneCollegato", "DDC.DESCR_DOCUMENTO"),
            CriterionDef.ContainsLike("contenutoCollegato", "SUBSTRING(DDC.NOTE, 1, 1024)"),
            CriterionDef.ContainsLike("cartellaCollegato", "DCC.DESCR_CARTELLA"),
        };
        // The document-side part comes first, named to match LinkSideNames.
        var criteria = LinkSideCriteria();
        // Operator receives the document-side names (LinkSideNames) and the linked-side names
        // taken from the array above. Renaming a linked criterion therefore updates this list
        // automatically, but renaming a document-side one also requires changing LinkSideNames.
        criteria.Add(CriterionDef.Operator("operatore", LinkSideNames,
                linked.Select(c => c.Name).ToList()));
        // The linked-side criteria are appended after the operatore entry.
        criteria.AddRange(linked);
        // Result order: the five document-side criteria, operatore, then the five linked-side
        // criteria.
        return criteria;
    }

    /// <summary>
    /// This is the counterpart of LinkedDocumentCriteria for the moduli tab. Its linked side
    /// filters on the LM derived table, which exists only in the Moduli query.
    /// </summary>
    private static List<CriterionDef> ModuleLinkCriteria()
    {
        // The moduli filter compares LM.ID_KORD with the selected ids. ID_KORD is the numeric
        // literal each UNION ALL block writes into its rows; for example, choosing 38 keeps only
        // rows from the PRG_DOCUMENTI block. A new block needs its own number before this filter
        // can pick it.
        CriterionDef[] linked =
        {
            CriterionDef.ContainsLike("recordCollegato", "LM.DESCRIZIONE_RECORD"),
            CriterionDef.IdList("moduli", "LM.ID_KORD", "moduli"),
        };
        // The same shared document-side list as the collegamenti tab, again as a fresh instance.
        var criteria = LinkSideCriteria();
        // The operatore criterion here pairs the document-side names with recordCollegato and
        // moduli.
        criteria.Add(CriterionDef.Operator("operatore", LinkSideNames,
                linked.Select(c => c.Name).ToList()));
        // The linked-side criteria follow the operatore entry, as in the collegamenti tab.
        criteria.AddRange(linked);
        // Result order: document-side criteria, operatore, then recordCollegato and moduli.
        return criteria;
    }

    /// <summary>
    /// This is the column layout for both link tabs. Every base column binds an alias from
    /// DocumentSelect, so renaming a projected column means renaming it here too.
    /// </summary>
    private static List<ColumnSpec> Columns(params ColumnSpec[] extra)
    {
        // The key column is carried in every row but hidden, with no width given.
        var id = new ColumnSpec("ID_DOCUMENTO", "Id", null, Visible: false);
        var revision = new ColumnSpec("NRO_REVISIONE", "Rev.", 65, "right");
        // Binds STATO_DOC, which DocumentSelect takes from DD.STATO.
        var statoRevisione = new ColumnSpec("STATO_DOC", "Stato", 75, "center", Style: "statoDocumenti");
        // ESTENSIONE_FILE comes from the revision row and drives the fileIcon style.
        var fileIcon = new ColumnSpec("ESTENSIONE_FILE", "File", 70, "center", Style: "fileIcon");
        var codice = new ColumnSpec("COD_DOCUMENTO", "Codice", 145);
        var descrizione = new ColumnSpec("DESCR_DOCUMENTO", "Descrizione", 280);
        var tipo = new ColumnSpec("DESCR_TIPO_DOCUMENTO", "Tipo documento", 180);
        var cartella = new ColumnSpec("DESCR_CARTELLA", "Cartella", 170);
        // PATH_COMPLETO is computed per row by dbo.sf_CreaPathCartella in the projection, not read
        // from a table.
        var percorso = new ColumnSpec("PATH_COMPLETO", "Percorso completo", 260);
        var dataApproval = new ColumnSpec("DATA_APPROVAZIONE", "Data approvazione", 125);
        var dataValidita = new ColumnSpec("DATA_VALIDITA", "Data validità", 110);
        var ubicazione = new ColumnSpec("DESCR_UBICAZIONE", "Ubicazione", 160);
        // This is never NULL, because DocumentSelect's ISNULL turns a missing distribution row
        // into 'N'.
        var distribuito = new ColumnSpec("DISTRIBUITA", "Distribuito", 95, "center",
            Style: "flagYN");
        // FILE_SIZE comes from the DOC_FILES left join, so it is NULL for a revision with no file.
        // Unlike ReviewedColumns, no fileSize style is set here.
        var fileSize = new ColumnSpec("FILE_SIZE", "Dimensione", 100, "right");
        // Display order comes from this array, not from the declaration order above: Rev. sits
        // after Codice, and the hidden id column comes first.
        var tail =
            new[]
            {
                id, statoRevisione, fileIcon, codice, revision, descrizione, tipo, cartella, percorso, dataApproval,
                dataValidita, ubicazione, distribuito, fileSize,
            };
        // The tab's own columns come after the base ones, for example the four linked-document
        // columns on the collegamenti tab.
        return tail.Concat(extra).ToList();
    }

    // The reviewed document columns, then the caller's extra columns, then the hidden id columns.
    public static IReadOnlyList<ColumnSpec> ReviewedColumns(params ColumnSpec[] extra)
    {
        // Each name binds a column projected by DocumentSelect, including MODELLO, INTERNO,
        // DESCR_UTENTE and NOTE, which the link-tab layout leaves out.
        var head = new List<ColumnSpec>
        {
            new("STATO_DOC", "Stato", 90, "center", Style: "statoDocumenti"),
            new("ESTENSIONE_FILE", "Tipo", 90, "center", Style: "fileIcon"),
            new("COD_DOCUMENTO", "Codice", 190),
            new("DESCR_DOCUMENTO", "Descrizione", 620, Style: "fullText"),
            new("DESCR_TIPO_DOCUMENTO", "Tipo documento", 190),
            new("NRO_REVISIONE", "Revisione", 100, "center"),
            new("DATA_APPROVAZIONE", "Data", 115),
            new("DATA_VALIDITA", "Valido fino al", 125),
            new("DESCR_UBICAZIONE", "Ubicazione", 180),
            new("DISTRIBUITA", "Distribuita", 105, "center", Style: "flagYN"),
            new("MODELLO", "Modello", 95, "center", Style: "flagYN"),
            new("INTERNO", "Interno", 90, "center", Style: "flagYN"),
            new("DESCR_CARTELLA", "Cartella", 200),
            new("PATH_COMPLETO", "Percorso completo", 300),
            new("FILE_SIZE", "Dimensione", 115, "right", Style: "fileSize"),
            new("DESCR_UTENTE", "In uso da", 180),
            new("NOTE", "Contenuto", 320, Style: "fullText"),
        };

        // The caller's columns sit between the visible document columns and the hidden ids. On the
        // general tab this places DOCUMENTI_COLLEGATI there.
        head.AddRange(extra);
        // These three ids are projected and kept in each row but never shown.
        head.AddRange(new ColumnSpec[]
        { new("ID_CARTELLA", "Id Cartella", 110, "right", Visible: false),
            new("ID_DOC_FILE", "Id doc File", 110, "right", Visible: false),
            new("ID_DOCUMENTO", "Id Documento", 120, "right", Visible: false) });
        // The mutable list is returned typed as IReadOnlyList.
        return head;
    }

    /// <summary>
    /// C# initialises static fields in textual order, so Generale, Collegati, Moduli and
    /// DocCollegatiColumn must stay declared above this field; if moved below it, they would still
    /// be null here. All three tabs pass DD.ID_DOCUMENTO. Only the general tab uses RowScope, which
    /// admits every revision stage so its statoRevisione filter can select stages. It is also the
    /// only tab with DocCollegatiColumn and a non-null DESCR_DOCUMENTO argument. The two link tabs
    /// use LinkRowScope, which additionally requires an approved and not-archived revision.
    /// </summary>
    public static readonly ConsultazioneDescriptor Descriptor = new(
        "documenti", Kord, new ConsultazioneTab[]
        {
            // Tab 1: the general list, with the linked documents as an optional column.
            new(
                "generale", "Generale", Generale,
                "DD.ID_DOCUMENTO", WithDocCollegati(DocumentCriteria()),
                false, false, null,
                ReviewedColumns(
                    new ColumnSpec("DOCUMENTI_COLLEGATI", "Documenti collegati", 280, Visible: false)),
                "DESCR_DOCUMENTO", null, null, RowScope, null, DocCollegatiColumn, false),

            // Tab 2: the documents linked to documents.
            new(
                "collegamentiDocumenti", "Collegamenti documenti", Collegati,
                "DD.ID_DOCUMENTO", LinkedDocumentCriteria(),
                false, false, null,
                Columns(
                    new ColumnSpec("COD_DOCUMENTO_COLLEGATO", "Codice collegato", 145),
                    new ColumnSpec("DESCR_DOCUMENTO_COLLEGATO", "Documento collegato", 260),
                    new ColumnSpec("REVISIONE_COLLEGATA", "Rev. collegata", 100, "right"),
                    new ColumnSpec("CARTELLA_COLLEGATA", "Cartella collegata", 170)),
                null, null, null, LinkRowScope, null, null, false),

            // Tab 3: the documents linked to module records.
            new(
                "collegamentiModuli", "Collegamenti moduli", Moduli,
                "DD.ID_DOCUMENTO", ModuleLinkCriteria(),
                false, false, null,
                Columns(
                    new ColumnSpec("MODULO", "Modulo", 170),
                    new ColumnSpec("TIPO", "Tipo", 170),
                    new ColumnSpec("DESCRIZIONE_RECORD", "Record collegato", 280)),
                null, null, null, LinkRowScope, null, null, false),
        },
        null, "Documenti", "ID_DOCUMENTO", "DC", false, null);
}
