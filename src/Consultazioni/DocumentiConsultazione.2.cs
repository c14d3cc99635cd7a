/*
 * Describes the documents consultation as data: one descriptor with three tabs, each pairing a SQL
 * query with its key, search criteria, grid columns and a row-scope predicate. Every tab query
 * starts with the shared column list DocumentSelect. Collegati and Moduli continue that list after
 * a comma and then add their own joins, giving one row per document link or per module link.
 * Criteria and column lists come from small factory methods, and both link tabs share the
 * document-side criteria plus an operator criterion that names both sides. Generale is scoped by
 * RowScope and the link tabs by the stricter LinkRowScope.
 */
namespace Syrilio.Consultazioni;

/// <summary>
/// The documents browser: the grid of every document the user may see. Three tabs
/// share one document select: Generale, Collegamenti documenti (adding the linked
/// document) and Collegamenti moduli (a UNION ALL subquery over the module link
/// tables). Rows are scoped by the folder permissions and exclude templates.
/// </summary>
public static class DocumentiConsultazione
{
    /// <summary>
    /// Public so other code can refer to the same value that the Descriptor passes as its Kord
    /// argument.
    /// </summary>
    public const int Kord = 12;

    /// <summary>
    /// The join chain that Generale, Collegati and Moduli each write out in full after
    /// DocumentSelect. A change here is not carried into those strings, so any edit must be
    /// repeated in all three by hand.
    /// </summary>
    const string DocumentFrom = @"
FROM DOC_DOCUMENTI DD
LEFT JOIN DOC_REVISIONI REV ON REV.ID_DOCUMENTO = DD.ID_DOCUMENTO
INNER JOIN DOC_TIPI_DOCUMENTO DTD ON DTD.ID_TIPO_DOCUMENTO = DD.ID_TIPO_DOCUMENTO
INNER JOIN DOC_TIPI_SUPPORTO DTS ON DTS.ID_TIPO_SUPPORTO = DTD.ID_TIPO_SUPPORTO
LEFT JOIN DOC_UBICAZIONI DU ON DU.ID_UBICAZIONE = REV.ID_UBICAZIONE
LEFT JOIN DOC_CARTELLE DC ON DC.ID_CARTELLA = DD.ID_CARTELLA
LEFT JOIN V_DOC_REVISIONI_DISTRIB VDRD ON VDRD.ID_REVISIONE = REV.ID_REVISIONE
LEFT JOIN DOC_FILES DOF ON DOF.ID_DOC_FILE = REV.ID_DOC_FILE
LEFT JOIN DOC_VERIFICHE DV ON DV.ID_VERIFICA =
  (SELECT MAX(DV1.ID_VERIFICA) FROM DOC_VERIFICHE DV1 WHERE DV1.ID_REVISIONE = REV.ID_REVISIONE)
LEFT JOIN (SELECT COUNT(DV2.ID_REVISIONE) AS COUNT_VERIFICHE, DV2.ID_REVISIONE
           FROM DOC_VERIFICHE DV2 GROUP BY DV2.ID_REVISIONE) CNT ON CNT.ID_REVISIONE = REV.ID_REVISIONE";

    /// <summary>
    /// Only the select list, with no FROM, so each tab can add its own joins. It ends on
    /// DOCUMENTI_COLLEGATI with no trailing comma, because Collegati and Moduli start their text
    /// with a comma to add more columns. STUFF(...,1,2,'') removes the leading ", " of the FOR XML
    /// concatenation, so ", A - x, B - y" becomes "A - x, B - y". A document with no links gets
    /// NULL. DISTINCT collapses only rows that are identical in every selected column.
    /// </summary>
    const string DocumentSelect = @"
SELECT DISTINCT DD.ID_DOCUMENTO, DD.ID_CARTELLA, DD.ID_TIPO_DOCUMENTO,
  DD.COD_DOCUMENTO, DD.DESCR_DOCUMENTO, DD.MODELLO, DD.STATO AS STATO_DOC,
  DD.NOTE, REV.ID_REVISIONE, REV.NRO_REVISIONE, REV.DATA_APPROVAZIONE,
  REV.DATA_VALIDITA, REV.ESTENSIONE_FILE, REV.ID_DOC_FILE,
  DTD.DESCR_TIPO_DOCUMENTO, DTD.INTERNO, DTS.GESTIONE_FILE,
  DU.DESCR_UBICAZIONE, DC.DESCR_CARTELLA,
  dbo.sf_CreaPathCartella(DD.ID_CARTELLA) AS PATH_COMPLETO,
  ISNULL(VDRD.DISTRIBUITA, 'N') AS DISTRIBUITA,
  DOF.IS_COMPRESSED, DOF.FILE_SIZE,
  -- The C/S Mostra-documenti-collegati column (chkbDocCollegati adds DD1 to the join and shows
  -- code - description). Computed per document rather than joined, so switching it on cannot multiply
  -- rows the way the C/S join does; the client just shows or hides the column.
  STUFF((SELECT ', ' + DDX.COD_DOCUMENTO + ' - ' + DDX.DESCR_DOCUMENTO
         FROM DOC_COLLEGATI DCX
           INNER JOIN DOC_DOCUMENTI DDX ON DDX.ID_DOCUMENTO = DCX.ID_DOCUMENTO
         WHERE DCX.ID_DOC = DD.ID_DOCUMENTO
         ORDER BY DDX.COD_DOCUMENTO FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'),
        1, 2, '') AS DOCUMENTI_COLLEGATI
";

    /// <summary>
    /// DocumentSelect plus the plain join chain. REV is a LEFT JOIN with no revision filter, so a
    /// document yields one row per revision, and a document with no revision still appears with
    /// NULL revision columns. The INNER JOINs to type and support drop documents whose type row is
    /// missing. DV (the highest ID_VERIFICA of the revision) and CNT (its verification count) are
    /// not selected. They are joined so that the statoRevisione criterion can test them.
    /// </summary>
    static readonly string Generale = DocumentSelect + @"
FROM DOC_DOCUMENTI DD
LEFT JOIN DOC_REVISIONI REV ON REV.ID_DOCUMENTO = DD.ID_DOCUMENTO
INNER JOIN DOC_TIPI_DOCUMENTO DTD ON DTD.ID_TIPO_DOCUMENTO = DD.ID_TIPO_DOCUMENTO
INNER JOIN DOC_TIPI_SUPPORTO DTS ON DTS.ID_TIPO_SUPPORTO = DTD.ID_TIPO_SUPPORTO
LEFT JOIN DOC_UBICAZIONI DU ON DU.ID_UBICAZIONE = REV.ID_UBICAZIONE
LEFT JOIN DOC_CARTELLE DC ON DC.ID_CARTELLA = DD.ID_CARTELLA
LEFT JOIN V_DOC_REVISIONI_DISTRIB VDRD ON VDRD.ID_REVISIONE = REV.ID_REVISIONE
LEFT JOIN DOC_FILES DOF ON DOF.ID_DOC_FILE = REV.ID_DOC_FILE
LEFT JOIN DOC_VERIFICHE DV ON DV.ID_VERIFICA =
  (SELECT MAX(DV1.ID_VERIFICA) FROM DOC_VERIFICHE DV1 WHERE DV1.ID_REVISIONE = REV.ID_REVISIONE)
LEFT JOIN (SELECT COUNT(DV2.ID_REVISIONE) AS COUNT_VERIFICHE, DV2.ID_REVISIONE
           FROM DOC_VERIFICHE DV2 GROUP BY DV2.ID_REVISIONE) CNT ON CNT.ID_REVISIONE = REV.ID_REVISIONE";

    /// <summary>
    /// One row per DOC_COLLEGATI row whose ID_DOC is the shown document, with DDC as the linked
    /// document. This is the same orientation the DOCUMENTI_COLLEGATI subquery uses. The outer DV2
    /// alias does not clash with the DV2 inside the CNT derived table, because that one is scoped
    /// to its own subquery.
    /// </summary>
    static readonly string Collegati = DocumentSelect + @"
,
  DCL.ID_DOCUMENTO AS ID_DOCUMENTO_COLLEGATO,
  DDC.COD_DOCUMENTO AS COD_DOCUMENTO_COLLEGATO,
  DDC.DESCR_DOCUMENTO AS DESCR_DOCUMENTO_COLLEGATO,
  RV2.NRO_REVISIONE AS REVISIONE_COLLEGATA, DCC.DESCR_CARTELLA AS CARTELLA_COLLEGATA

FROM DOC_DOCUMENTI DD
LEFT JOIN DOC_REVISIONI REV ON REV.ID_DOCUMENTO = DD.ID_DOCUMENTO
INNER JOIN DOC_TIPI_DOCUMENTO DTD ON DTD.ID_TIPO_DOCUMENTO = DD.ID_TIPO_DOCUMENTO
INNER JOIN DOC_TIPI_SUPPORTO DTS ON DTS.ID_TIPO_SUPPORTO = DTD.ID_TIPO_SUPPORTO
LEFT JOIN DOC_UBICAZIONI DU ON DU.ID_UBICAZIONE = REV.ID_UBICAZIONE
LEFT JOIN DOC_CARTELLE DC ON DC.ID_CARTELLA = DD.ID_CARTELLA
LEFT JOIN V_DOC_REVISIONI_DISTRIB VDRD ON VDRD.ID_REVISIONE = REV.ID_REVISIONE
LEFT JOIN DOC_FILES DOF ON DOF.ID_DOC_FILE = REV.ID_DOC_FILE
LEFT JOIN DOC_VERIFICHE DV ON DV.ID_VERIFICA =
  (SELECT MAX(DV1.ID_VERIFICA) FROM DOC_VERIFICHE DV1 WHERE DV1.ID_REVISIONE = REV.ID_REVISIONE)
LEFT JOIN (SELECT COUNT(DV2.ID_REVISIONE) AS COUNT_VERIFICHE, DV2.ID_REVISIONE
           FROM DOC_VERIFICHE DV2 GROUP BY DV2.ID_REVISIONE) CNT ON CNT.ID_REVISIONE = REV.ID_REVISIONE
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
  (SELECT MAX(DV3.ID_VERIFICA) FROM DOC_VERIFICHE DV3 WHERE DV3.ID_REVISIONE = RV2.ID_REVISIONE)";

    /// <summary>Tab Collegamenti moduli: the module link tables as a UNION ALL subquery that
    /// discriminates the target module. Events of a hidden class are left out.</summary>
    static readonly string Moduli = DocumentSelect + @"
,
  LM.ID_KORD, LM.MODULO, LM.TIPO, LM.ID_RECORD_MODULO, LM.DESCRIZIONE_RECORD

FROM DOC_DOCUMENTI DD
LEFT JOIN DOC_REVISIONI REV ON REV.ID_DOCUMENTO = DD.ID_DOCUMENTO
INNER JOIN DOC_TIPI_DOCUMENTO DTD ON DTD.ID_TIPO_DOCUMENTO = DD.ID_TIPO_DOCUMENTO
INNER JOIN DOC_TIPI_SUPPORTO DTS ON DTS.ID_TIPO_SUPPORTO = DTD.ID_TIPO_SUPPORTO
LEFT JOIN DOC_UBICAZIONI DU ON DU.ID_UBICAZIONE = REV.ID_UBICAZIONE
LEFT JOIN DOC_CARTELLE DC ON DC.ID_CARTELLA = DD.ID_CARTELLA
LEFT JOIN V_DOC_REVISIONI_DISTRIB VDRD ON VDRD.ID_REVISIONE = REV.ID_REVISIONE
LEFT JOIN DOC_FILES DOF ON DOF.ID_DOC_FILE = REV.ID_DOC_FILE
LEFT JOIN DOC_VERIFICHE DV ON DV.ID_VERIFICA =
  (SELECT MAX(DV1.ID_VERIFICA) FROM DOC_VERIFICHE DV1 WHERE DV1.ID_REVISIONE = REV.ID_REVISIONE)
LEFT JOIN (SELECT COUNT(DV2.ID_REVISIONE) AS COUNT_VERIFICHE, DV2.ID_REVISIONE
           FROM DOC_VERIFICHE DV2 GROUP BY DV2.ID_REVISIONE) CNT ON CNT.ID_REVISIONE = REV.ID_REVISIONE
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
  WHERE " + Syrilio.Evento.Domain.HiddenClass.RowVisible("ETE") + @"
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
) LM ON LM.ID_DOCUMENTO = DD.ID_DOCUMENTO";

    /// <summary>Row scoping: the caller sees a document when it is a document administrator
    /// or the folder carries a row of DOC_PERMESSI with L='Y' for it.</summary>
    const string FolderAcl = "1 = @docAdmin OR EXISTS (SELECT 1 FROM DOC_PERMESSI DP WHERE " +
        "DP.ID_CARTELLA = DD.ID_CARTELLA AND DP.ID_UTENTE = @idUtente AND DP.L = 'Y')";

    const string RowScope = "(" + FolderAcl + ") AND DD.ID_TEMPLATE IS NULL";

    /// <summary>
    /// Applies to the source document's revision (REV), not the linked one. Because REV is
    /// left-joined, rows whose revision is missing or not yet approved have a NULL
    /// DATA_APPROVAZIONE and are dropped. Rows of a conserved revision are dropped as well. This is
    /// the same expression passed as the last argument of statoRevisione.
    /// </summary>
    const string LinkRowScope = RowScope +
        " AND REV.DATA_APPROVAZIONE IS NOT NULL AND REV.DATA_CONSERVAZIONE IS NULL";

    /// <summary>
    /// Kept identical, in names and order, to the criteria LinkSideCriteria declares. A criterion
    /// renamed there must be renamed here too.
    /// </summary>
    static readonly string[] LinkSideNames = { "codice", "revisione", "descrizione", "contenuto", "cartella" };

    /// <summary>
    /// Static readonly fields are initialized in textual order. Generale, Collegati, Moduli and
    /// LinkSideNames are declared above, so they are already set when this initializer runs. Moving
    /// the Descriptor above them would build tabs from null strings. Each tab calls Columns and its
    /// criteria factory separately, so no list is shared between tabs.
    /// </summary>
    public static readonly ConsultazioneDescriptor Descriptor = new(
        Filename: "documenti",
        Kord: Kord,
        Tabs: new[]
        {
            new ConsultazioneTab("generale", "Generale", Generale, "DD.ID_DOCUMENTO",
                DocumentCriteria(), false, false, null, Columns(), "DESCR_DOCUMENTO", null, null, RowScope),
            new ConsultazioneTab("collegamentiDocumenti", "Collegamenti documenti", Collegati, "DD.ID_DOCUMENTO",
                LinkedDocumentCriteria(), false, false, null, Columns(
                    new ColumnSpec("COD_DOCUMENTO_COLLEGATO", "Codice collegato", Width: 145, Centered: true),
                    new ColumnSpec("DESCR_DOCUMENTO_COLLEGATO", "Documento collegato", Width: 260, Centered: true),
                    new ColumnSpec("REVISIONE_COLLEGATA", "Rev. collegata", Width: 100, Align: "right", Centered: true),
                    new ColumnSpec("CARTELLA_COLLEGATA", "Cartella collegata", Width: 170, Centered: true)),
                null, null, null, LinkRowScope),
            // The module link tables as one UNION ALL subquery that discriminates the target
            // module, showing Modulo, Tipo and Record collegato.
            new ConsultazioneTab("collegamentiModuli", "Collegamenti moduli", Moduli, "DD.ID_DOCUMENTO",
                ModuleLinkCriteria(), false, false, null, Columns(
                    new ColumnSpec("MODULO", "Modulo", Width: 170, Centered: true),
                    new ColumnSpec("TIPO", "Tipo", Width: 170, Centered: true),
                    new ColumnSpec("DESCRIZIONE_RECORD", "Record collegato", Width: 280, Centered: true)),
                null, null, null, LinkRowScope)
        },
        LeftAnchor: null, Label: "Documenti", Key: "ID_DOCUMENTO", FromAlias: "DC",
        NoProbing: false, ClientFunction: null);

    /// <summary>
    /// Returns a new list on each call. Scaduti compares against now minus 24 hours: a validity
    /// date of yesterday at midnight counts as expired, while one of today at midnight does not.
    /// Its negative side includes NULL dates, so the two sides split all rows. The two sides of
    /// distribuiti do not split all rows: a revision with a view row saying 'N' matches neither
    /// side. statoRevisione compares CNT.COUNT_VERIFICHE with DTD.NRO_VERIFICHE, for example 1 of 2
    /// is inMultiVerifica and 2 of 2 is daApprovare.
    /// </summary>
    static List<CriterionDef> DocumentCriteria() => new()
    {
        CriterionDef.PrefixLike("codice", "DD.COD_DOCUMENTO"),
        CriterionDef.PrefixLike("descrizione", "DD.DESCR_DOCUMENTO"),
        CriterionDef.PrefixLike("contenuto", "SUBSTRING(DD.NOTE, 1, 1024)"),
        CriterionDef.PrefixLike("cartella", "DC.DESCR_CARTELLA"),
        CriterionDef.PrefixLike("percorsoCompleto", "dbo.sf_CreaPathCartella(DD.ID_CARTELLA)"),
        CriterionDef.PrefixLike("revisione", "CONVERT(NVARCHAR(20), REV.NRO_REVISIONE)"),
        CriterionDef.PairFlag("interni", "DTD.INTERNO = 'Y'", "DTD.INTERNO = 'N'"),
        CriterionDef.PairFlag("modelli", "DD.MODELLO = 'Y'", "DD.MODELLO = 'N'"),
        CriterionDef.PairFlag("elettronici", "DTS.GESTIONE_FILE = 'Y'", "DTS.GESTIONE_FILE = 'N'"),
        CriterionDef.PairFlag("obsoleti", "DD.STATO = 'O'", "DD.STATO <> 'O'", alt: new[] { "no" }),
        CriterionDef.PairFlag("scaduti",
            "REV.DATA_VALIDITA <= DATEADD(day, -1, GETDATE())",
            "REV.DATA_VALIDITA IS NULL OR REV.DATA_VALIDITA > DATEADD(day, -1, GETDATE())",
            alt: new[] { "no" }),
        CriterionDef.PairFlag("distribuiti",
            "(ISNULL(VDRD.DISTRIBUITA, 'N') = 'Y') AND REV.DATA_CONSERVAZIONE IS NULL",
            "(REV.DATA_APPROVAZIONE IS NOT NULL AND REV.DATA_CONSERVAZIONE IS NULL) AND VDRD.DISTRIBUITA IS NULL"),
        CriterionDef.IdList("tipiDocumento", "DD.ID_TIPO_DOCUMENTO", "tipiDocumento"),
        CriterionDef.IdList("ubicazioni", "REV.ID_UBICAZIONE", "ubicazioni"),
        CriterionDef.IdList("cartelle", "DD.ID_CARTELLA", "cartelle"),
        CriterionDef.IdList("tipiTag", "DD.ID_DOCUMENTO IN (SELECT ID_DOCUMENTO FROM DOC_TAGS WHERE ID_TIPO_TAG IN ({0}))", "tipiTag"),
        CriterionDef.IdList("tipiTagTutte",
            "(SELECT COUNT(DISTINCT DT.ID_TIPO_TAG) FROM DOC_TAGS DT WHERE DT.ID_DOCUMENTO = DD.ID_DOCUMENTO AND DT.ID_TIPO_TAG IN ({0})) = {1}",
            "tipiTag"),
        // Revision state: Da creare / Da verificare / In multi-verifica / Da approvare / In uso.
        CriterionDef.OptionSetAny("statoRevisione", new[]
        {
            ("daCreare", "REV.DATA_CREAZIONE IS NULL AND REV.DATA_VERIFICA IS NULL AND DV.DATA_VERIFICA IS NULL AND REV.DATA_APPROVAZIONE IS NULL"),
            ("daVerificare", "REV.DATA_CREAZIONE IS NOT NULL AND REV.DATA_VERIFICA IS NULL AND DV.DATA_VERIFICA IS NULL AND REV.DATA_APPROVAZIONE IS NULL"),
            ("inMultiVerifica", "ISNULL(CNT.COUNT_VERIFICHE, 0) >= 1 AND (ISNULL(CNT.COUNT_VERIFICHE, 0) < DTD.NRO_VERIFICHE OR DTD.USE_ROLES_FOR_MULTI_VER = 'Y') AND REV.DATA_APPROVAZIONE IS NULL AND REV.DATA_CONSERVAZIONE IS NULL"),
            ("daApprovare", "REV.DATA_CREAZIONE IS NOT NULL AND (REV.DATA_VERIFICA IS NOT NULL OR DV.DATA_VERIFICA IS NOT NULL) AND REV.DATA_APPROVAZIONE IS NULL AND ISNULL(CNT.COUNT_VERIFICHE, 0) = DTD.NRO_VERIFICHE"),
            ("inUso", "REV.ID_UTENTE_ESTR IS NOT NULL"),
        }, "REV.DATA_APPROVAZIONE IS NOT NULL AND REV.DATA_CONSERVAZIONE IS NULL"),
    };

    /// <summary>The document-side criteria shared by both link tabs.</summary>
    static List<CriterionDef> LinkSideCriteria() => new()
    {
        CriterionDef.PrefixLike("codice", "DD.COD_DOCUMENTO"),
        CriterionDef.PrefixLike("revisione", "CONVERT(NVARCHAR(20), REV.NRO_REVISIONE)"),
        CriterionDef.PrefixLike("descrizione", "DD.DESCR_DOCUMENTO"),
        CriterionDef.PrefixLike("contenuto", "SUBSTRING(DD.NOTE, 1, 1024)"),
        CriterionDef.PrefixLike("cartella", "DC.DESCR_CARTELLA"),
    };

    /// <summary>
    /// Produces the criteria for the Collegamenti documenti tab, in this order: the source-side
    /// criteria, then the operator, then the linked-side criteria.
    /// </summary>
    static List<CriterionDef> LinkedDocumentCriteria()
    {
        // Same fields as the source side, but read from the linked aliases DDC, RV2 and DCC, which
        // exist only in the Collegati query.
        var docOnly = new[]
        {
            CriterionDef.PrefixLike("codiceCollegato", "DDC.COD_DOCUMENTO"),
            CriterionDef.PrefixLike("revisioneCollegata", "CONVERT(NVARCHAR(20), RV2.NRO_REVISIONE)"),
            CriterionDef.PrefixLike("descrizioneCollegato", "DDC.DESCR_DOCUMENTO"),
            CriterionDef.PrefixLike("contenutoCollegato", "SUBSTRING(DDC.NOTE, 1, 1024)"),
            CriterionDef.PrefixLike("cartellaCollegato", "DCC.DESCR_CARTELLA"),
        };
        // LinkSideCriteria builds a fresh list on each call, so the Add and AddRange below do not
        // affect the Moduli tab's criteria.
        var list = LinkSideCriteria();
        // The names of the linked side are taken from docOnly itself, so a criterion added to
        // docOnly is included in the operator without further edits.
        list.Add(CriterionDef.Operator("operatore", LinkSideNames, docOnly.Select(c => c.Name).ToList()));
        list.AddRange(docOnly);
        return list;
    }

    /// <summary>
    /// Produces the criteria for the Collegamenti moduli tab, built the same way as
    /// LinkedDocumentCriteria but with module-side criteria.
    /// </summary>
    static List<CriterionDef> ModuleLinkCriteria()
    {
        // Both criteria read columns of the LM subquery, which exists only in the Moduli query.
        // The moduli filter matches the literal ID_KORD numbers that each UNION ALL branch of that
        // subquery selects.
        var moduleOnly = new[]
        {
            CriterionDef.ContainsLike("recordCollegato", "LM.DESCRIZIONE_RECORD"),
            CriterionDef.IdList("moduli", "LM.ID_KORD", "moduli"),
        };
        var list = LinkSideCriteria();
        // The operator's second side lists recordCollegato and moduli, taken from moduleOnly.
        list.Add(CriterionDef.Operator("operatore", LinkSideNames, moduleOnly.Select(c => c.Name).ToList()));
        list.AddRange(moduleOnly);
        return list;
    }

    /// <summary>
    /// Builds a fresh base list of fifteen columns on each call, so tabs never share or alter one
    /// another's columns.
    /// </summary>
    static List<ColumnSpec> Columns(params ColumnSpec[] extra)
    {
        var list = new List<ColumnSpec>
        {
            new("ID_DOCUMENTO", "Id"),
            new("STATO_DOC", "Stato", Width: 75, Align: "center", Centered: true, Render: "stato"),
            new("ESTENSIONE_FILE", "File", Width: 70, Align: "center", Centered: true, Render: "fileIcon"),
            new("COD_DOCUMENTO", "Codice", Width: 145, Centered: true),
            new("NRO_REVISIONE", "Rev.", Width: 65, Align: "right", Centered: true),
            new("DESCR_DOCUMENTO", "Descrizione", Width: 280, Centered: true),
            new("DESCR_TIPO_DOCUMENTO", "Tipo documento", Width: 180, Centered: true),
            new("DESCR_CARTELLA", "Cartella", Width: 170, Centered: true),
            new("PATH_COMPLETO", "Percorso completo", Width: 260, Centered: true),
            new("DATA_APPROVAZIONE", "Data approvazione", Width: 125, Centered: true),
            new("DATA_VALIDITA", "Data validità", Width: 110, Centered: true),
            new("DESCR_UBICAZIONE", "Ubicazione", Width: 160, Centered: true),
            new("DISTRIBUITA", "Distribuito", Width: 95, Align: "center", Centered: true, Render: "flagYN"),
            new("FILE_SIZE", "Dimensione", Width: 100, Align: "right", Centered: true),
            new("DOCUMENTI_COLLEGATI", "Documenti collegati", Width: 280),
        };
        // Extra columns go after DOCUMENTI_COLLEGATI, so each link tab's columns appear at the end
        // of the grid. With no arguments, only the base columns are returned.
        list.AddRange(extra);
        return list;
    }

}
