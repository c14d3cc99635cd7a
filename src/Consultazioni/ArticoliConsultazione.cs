/*
 * Describes the Articoli lookup screen as five read-only SQL queries, each joined from
 * ART_ANAGRAFICA (alias AA) and keyed on AA.ID_ARTICOLO. Each query comes with its own column list
 * and its own search criteria, and all are assembled into the single Descriptor. Every tab's
 * criteria start with the same core filters from CoreCriteria, and With appends the tab-specific
 * extras. Only the Promemoria tab gets an extra scope filter, which needs the @userId and @tutte
 * parameters. Descriptor reads EsecutoreCriterion during static initialization, so that field must
 * stay declared above it.
 */
using System.Collections.Generic;

namespace Syrilio.Consultazioni;

/// <summary>Consultazione Articoli: 5 tab (Generale, Promemoria, Documenti comunicazioni, Documenti collegati, Correlazioni), allineati su ID_ARTICOLO. Il tab "Documenti comunicazioni" usa DOC_ALTRI_FILE; il tab "Documenti collegati" usa ART_DOCUMENTI con la revisione bloccata (DOC_REVISIONI) o quella valida (V_DOC_REVISIONI_VALIDE).</summary>
public static class ArticoliConsultazione
{
    /// <summary>
    /// The queries below repeat the literal 4 in DAF.ID_ORIGINE = 4 and DP.KORD_APP = 4 instead of
    /// reading this constant. Changing Kord alone leaves those filters as they are.
    /// </summary>
    public const int Kord = 4;

    /// <summary>
    /// Returns one row per article. The inner joins on category, type and PRO_CUSTOMERS drop any
    /// article missing one of those rows. The left joins keep articles with no marca, famiglia,
    /// produttore or corresponding article, leaving those columns NULL. DESCR_CORR_ARTICOLO joins
    /// code and description with '+', so it comes out NULL when the AA1 join finds nothing.
    /// </summary>
    private const string GeneraleSelect = @"
SELECT
  AA.ID_ARTICOLO,
  AA.NOTE_TXT,
  AA.STATO,
  AA.COD_ARTICOLO,
  AA.DESCR_ARTICOLO,
  ATA.DESCR_TIPO_ARTICOLO,
  ACM.DESCR_CATEGORIA_MERCE,
  AA.ART_ACQUISTO,
  AA.ART_VENDITA,
  AA.COD_UM_ACQUISTO,
  AA.COD_UM_VENDITA,
  AA.COD_UM_GESTIONE,
  AA.PESO_ACQUISTO,
  AA.PESO_VENDITA,
  AA.PESO_GESTIONE,
  AA.LUNGHEZZA_GEST,
  AA.ALTEZZA_GEST,
  AA.LARGHEZZA_GEST,
  AA.PZZO_ACQUISTO,
  AA.PZZO_VENDITA,
  AA.INTERNAL_EXTERNAL,
  AM.DESCRIZIONE AS DESCR_MARCHE,
  AF.DESCRIZIONE AS DESCR_FAMIGLIE,
  VGA.RAGIONE_SOCIALE AS DESCR_PRODUTTORE,
  AA1.COD_ARTICOLO + ' ' + AA1.DESCR_ARTICOLO AS DESCR_CORR_ARTICOLO
FROM
  ART_ANAGRAFICA AA
  INNER JOIN ART_CATEGORIE_MERCE ACM ON ACM.ID_CATEGORIA_MERCE = AA.ID_CATEGORIA_MERCE
  INNER JOIN ART_TIPI_ARTICOLO ATA ON ATA.ID_TIPO_ARTICOLO = AA.ID_TIPO_ARTICOLO
  LEFT OUTER JOIN ART_MARCHE AM ON AA.ID_MARCHE = AM.ID_MARCHE
  LEFT OUTER JOIN ART_FAMIGLIE AF ON AA.ID_FAMIGLIE = AF.ID_FAMIGLIE
  LEFT OUTER JOIN GCF_ANAGRAFICA VGA ON VGA.ID_CONTO = AA.ID_PRODUTTORE
  LEFT OUTER JOIN ART_ANAGRAFICA AA1 ON AA1.ID_ARTICOLO = AA.ID_CORRISPONDENTE_ART
  INNER JOIN PRO_CUSTOMERS PC ON AA.PROF_ID = PC.PROF_ID";

    /// <summary>
    /// Returns one row per DOC_ALTRI_FILE entry attached to an article with ID_ORIGINE = 4, so
    /// articles without such files do not appear. DOC_FILES is left-joined, so IS_COMPRESSED and
    /// FILE_SIZE are NULL when the entry has no stored file. A missing group or user gives NULL
    /// descriptions rather than dropping the row.
    /// </summary>
    private const string DocumentiSelect = @"
SELECT
  AA.ID_ARTICOLO, AA.STATO, AA.COD_ARTICOLO, AA.DESCR_ARTICOLO,
  ATA.DESCR_TIPO_ARTICOLO, ACM.DESCR_CATEGORIA_MERCE,
  AA.ART_ACQUISTO, AA.ART_VENDITA, AA.INTERNAL_EXTERNAL,
  DAF.ID_FILE, DAF.ID_ORIGINE, DAF.ID_CREATORE, DAF.ID_UTENTE_ULT_MOD,
  DAF.ESTENSIONE_FILE, DCG.DESCR_GRUPPO, DAF.DESCRIZIONE,
  DAF.DATA_CREAZIONE, NU1.DESCR_UTENTE AS DESCR_UT_CREATORE,
  DAF.DATA_ULTIMA_MOD, NU2.DESCR_UTENTE AS DESCR_UT_ULT_MOD,
  DAF.ID_DOC_FILE, DOF.IS_COMPRESSED, DOF.FILE_SIZE
FROM
  ART_ANAGRAFICA AA
  INNER JOIN ART_CATEGORIE_MERCE ACM ON ACM.ID_CATEGORIA_MERCE = AA.ID_CATEGORIA_MERCE
  INNER JOIN ART_TIPI_ARTICOLO ATA ON ATA.ID_TIPO_ARTICOLO = AA.ID_TIPO_ARTICOLO
  INNER JOIN DOC_ALTRI_FILE DAF ON DAF.ID_ARTICOLO = AA.ID_ARTICOLO AND DAF.ID_ORIGINE = 4
  LEFT OUTER JOIN DOC_COMM_GROUPS DCG ON DCG.ID_DOC_COMM_GROUP = DAF.ID_DOC_COMM_GROUP
  LEFT OUTER JOIN NGT_UTENTI NU1 ON NU1.ID_UTENTE = DAF.ID_CREATORE
  LEFT OUTER JOIN NGT_UTENTI NU2 ON NU2.ID_UTENTE = DAF.ID_UTENTE_ULT_MOD
  INNER JOIN PRO_CUSTOMERS PC ON AA.PROF_ID = PC.PROF_ID
  LEFT OUTER JOIN DOC_FILES DOF ON DOF.ID_DOC_FILE = DAF.ID_DOC_FILE";

    /// <summary>
    /// Returns one row per ART_DOCUMENTI link whose document appears in V_DOC_REVISIONI_VALIDE.
    /// When the link has its own ID_REVISIONE, the DOC_REVISIONI row (REV) and its file take
    /// precedence through ISNULL, and REV_IS_LOCKED is 'Y'. Otherwise REV is NULL, every value
    /// falls back to the valid revision (VDRV), and the flag is 'N'. If neither side has a revision
    /// number, NRO_REVISIONE becomes -2. ID_TIPO_SUPPORTO, STATO_DOC, DESCR_TIPO_DOCUMENTO and
    /// ID_FILE always come from VDRV.
    /// </summary>
    private const string DocCollegatiSelect = @"
SELECT
  AA.ID_ARTICOLO, AA.STATO, AA.COD_ARTICOLO, AA.DESCR_ARTICOLO,
  ATA.DESCR_TIPO_ARTICOLO, ACM.DESCR_CATEGORIA_MERCE,
  AA.ART_ACQUISTO, AA.ART_VENDITA, AA.INTERNAL_EXTERNAL,
  AD.ID_DOCUMENTO, AD.NOTE, VDRV.COD_DOCUMENTO, VDRV.DESCR_DOCUMENTO,
  ISNULL(REV.NRO_REVISIONE, ISNULL(VDRV.NRO_REVISIONE, -2)) AS NRO_REVISIONE,
  ISNULL(REV.ID_REVISIONE, VDRV.ID_REVISIONE) AS ID_REVISIONE,
  ISNULL(REV.DATA_APPROVAZIONE, VDRV.DATA_APPROVAZIONE) AS DATA_APPROVAZIONE,
  ISNULL(REV.ESTENSIONE_FILE, VDRV.ESTENSIONE_FILE) AS ESTENSIONE_FILE,
  VDRV.ID_TIPO_SUPPORTO,
  ISNULL(DU.DESCR_UBICAZIONE, VDRV.DESCR_UBICAZIONE) AS DESCR_UBICAZIONE,
  VDRV.STATO_DOC,
  CAST(ISNULL(REV.NOTE, VDRV.NOTE_REV) AS NVARCHAR(MAX)) AS NOTE_REV,
  ISNULL(LOCKEDDOF.IS_COMPRESSED, DOF.IS_COMPRESSED) AS IS_COMPRESSED,
  ISNULL(LOCKEDDOF.FILE_SIZE, DOF.FILE_SIZE) AS FILE_SIZE,
  VDRV.DESCR_TIPO_DOCUMENTO,
  CASE WHEN AD.ID_REVISIONE IS NOT NULL THEN 'Y' ELSE 'N' END AS REV_IS_LOCKED,
  VDRV.ID_FILE
FROM
  ART_ANAGRAFICA AA
  INNER JOIN ART_CATEGORIE_MERCE ACM ON ACM.ID_CATEGORIA_MERCE = AA.ID_CATEGORIA_MERCE
  INNER JOIN ART_TIPI_ARTICOLO ATA ON ATA.ID_TIPO_ARTICOLO = AA.ID_TIPO_ARTICOLO
  INNER JOIN ART_DOCUMENTI AD ON AD.ID_ARTICOLO = AA.ID_ARTICOLO
  INNER JOIN V_DOC_REVISIONI_VALIDE VDRV ON AD.ID_DOCUMENTO = VDRV.ID_DOCUMENTO
  INNER JOIN PRO_CUSTOMERS PC ON AA.PROF_ID = PC.PROF_ID
  LEFT OUTER JOIN DOC_FILES DOF ON DOF.ID_DOC_FILE = VDRV.ID_FILE
  LEFT OUTER JOIN DOC_REVISIONI REV ON REV.ID_REVISIONE = AD.ID_REVISIONE
  LEFT OUTER JOIN DOC_FILES LOCKEDDOF ON REV.ID_DOC_FILE = LOCKEDDOF.ID_DOC_FILE
  LEFT OUTER JOIN DOC_UBICAZIONI DU ON DU.ID_UBICAZIONE = REV.ID_UBICAZIONE";

    /// <summary>
    /// Starts from DIS_PROMEMORIA and keeps only reminders with KORD_APP = 4 whose ID_ITEM is an
    /// article, one row per reminder. A reminder with an unknown type is dropped by the DTP inner
    /// join, while a missing status, executor or user only yields NULL. DESCR_PROMEMORIA is cut to
    /// its first 5000 characters. ESITO maps 'Y' and 'N' to captions and anything else to NULL.
    /// </summary>
    private const string PromemoriaSelect = @"
SELECT
  AA.ID_ARTICOLO, AA.STATO, AA.COD_ARTICOLO, AA.DESCR_ARTICOLO,
  ATA.DESCR_TIPO_ARTICOLO, ACM.DESCR_CATEGORIA_MERCE, AA.INTERNAL_EXTERNAL,
  AF.DESCRIZIONE AS DESCR_FAMIGLIE,
  DP.ID_PROMEMORIA, DP.PROMEMORIA_GRUPPO,
  DTP.DESCR_TIPO_PROMEMORIA, DSP.DESCR_STATO_PROMEMORIA,
  DP.DATA_INIZIO_PROMEMORIA, DP.ORARIO_INIZIO, DP.ORARIO_FINE,
  CONVERT(float, DP.DATA_FINE_PROMEMORIA - DP.DATA_INIZIO_PROMEMORIA) * 24 AS DURATION,
  SUBSTRING(DP.DESCR_PROMEMORIA, 1, 5000) AS DESCR_PROMEMORIA,
  DP.DATA_INS, DP.DATA_ULTIMA_MOD,
  DP.DATA_CHIUSURA AS DATA_CHIUSURA_PROMEMORIA,
  DP.NOTE_CHIUSURA, CASE DP.ESITO WHEN 'Y' THEN 'Positivo' WHEN 'N' THEN 'Negativo' ELSE NULL END AS ESITO,
  NU3.DESCR_UTENTE AS DESCR_UTENTE_INS,
  NU4.DESCR_UTENTE AS DESCR_UTENTE_ULT_MOD,
  NU5.DESCR_UTENTE AS DESCR_UTENTE_CHIUSURA,
  VUD.DESCR_DIPENDENTE AS DESCR_ESECUTORE
FROM
  DIS_PROMEMORIA DP
  INNER JOIN ART_ANAGRAFICA AA ON DP.KORD_APP = 4 AND DP.ID_ITEM = AA.ID_ARTICOLO
  INNER JOIN ART_CATEGORIE_MERCE ACM ON ACM.ID_CATEGORIA_MERCE = AA.ID_CATEGORIA_MERCE
  INNER JOIN ART_TIPI_ARTICOLO ATA ON ATA.ID_TIPO_ARTICOLO = AA.ID_TIPO_ARTICOLO
  LEFT OUTER JOIN ART_FAMIGLIE AF ON AA.ID_FAMIGLIE = AF.ID_FAMIGLIE
  INNER JOIN DIS_TIPI_PROMEMORIA DTP ON DTP.ID_TIPO_PROMEMORIA = DP.ID_TIPO_PROMEMORIA
  LEFT OUTER JOIN DIS_STATI_PROMEMORIA DSP ON DSP.ID_STATO_PROMEMORIA = DP.ID_STATO_PROMEMORIA
  LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = DP.ID_ESECUTORE
  LEFT OUTER JOIN NGT_UTENTI NU3 ON NU3.ID_UTENTE = DP.ID_UTENTE_INS
  LEFT OUTER JOIN NGT_UTENTI NU4 ON NU4.ID_UTENTE = DP.ID_UTENTE_ULT_MOD
  LEFT OUTER JOIN NGT_UTENTI NU5 ON NU5.ID_UTENTE = DP.ID_UTENTE_CHIUSURA
  INNER JOIN PRO_CUSTOMERS PC ON AA.PROF_ID = PC.PROF_ID";

    private const string PromemoriaScope =
        "(VUD.ID_UTENTE = @userId OR DP.ID_UTENTE_INS = @userId OR " +
        "DP.ID_UTENTE_ULT_MOD = @userId OR 1 = @tutte)";

    /// <summary>
    /// The three options split all reminders without overlap: no executor; an executor but no
    /// DATA_CHIUSURA; an executor and a DATA_CHIUSURA. Descriptor reads this field during static
    /// initialization, which runs in declaration order, so it must stay declared above Descriptor.
    /// </summary>
    private static readonly CriterionDef EsecutoreCriterion = CriterionDef.TriStateSet(
        "esecutore",
        new[]
        {
            ("senza", "DP.ID_ESECUTORE IS NULL"),
            ("nonAttuati", "(DP.ID_ESECUTORE IS NOT NULL) AND (DP.DATA_CHIUSURA IS NULL)"),
            ("attuati", "(DP.ID_ESECUTORE IS NOT NULL) AND (DP.DATA_CHIUSURA IS NOT NULL)"),
        });

    /// <summary>
    /// Returns one row per ART_CORRISPONDENZE entry, so articles with no alternative codes do not
    /// appear. GCF_ANAGRAFICA is joined twice: VGA (inner) is the customer or supplier of the
    /// correspondence, and VGA1 (left) is the article's producer. This is the only one of the five
    /// queries without a join on PRO_CUSTOMERS.
    /// </summary>
    private const string CorrelazioniSelect = @"
SELECT
  AA.ID_ARTICOLO, AA.COD_ARTICOLO, AA.DESCR_ARTICOLO, AA.STATO,
  AA.COD_UM_GESTIONE, AA.COD_UM_ACQUISTO, AA.COD_UM_VENDITA,
  AA.PZZO_ACQUISTO, AA.PZZO_VENDITA, AA.ART_ACQUISTO, AA.ART_VENDITA,
  ACM.DESCR_CATEGORIA_MERCE, ATA.DESCR_TIPO_ARTICOLO,
  AC.ID_CORRISPONDENTE, AC.COD_ART_CORRISPONDENTE, AC.DESCR_ART_CORRISPONDENTE,
  VGA.ID_CONTO, VGA.RAGIONE_SOCIALE, AA.INTERNAL_EXTERNAL,
  AM.DESCRIZIONE AS DESCR_MARCHE, AF.DESCRIZIONE AS DESCR_FAMIGLIE,
  VGA1.RAGIONE_SOCIALE AS DESCR_PRODUTTORE,
  AA1.COD_ARTICOLO + ' ' + AA1.DESCR_ARTICOLO AS DESCR_CORR_ARTICOLO
FROM
  ART_ANAGRAFICA AA
  INNER JOIN ART_CATEGORIE_MERCE ACM ON ACM.ID_CATEGORIA_MERCE = AA.ID_CATEGORIA_MERCE
  INNER JOIN ART_TIPI_ARTICOLO ATA ON ATA.ID_TIPO_ARTICOLO = AA.ID_TIPO_ARTICOLO
  INNER JOIN ART_CORRISPONDENZE AC ON AC.ID_ARTICOLO = AA.ID_ARTICOLO
  INNER JOIN GCF_ANAGRAFICA VGA ON VGA.ID_CONTO = AC.ID_CONTO
  LEFT OUTER JOIN ART_MARCHE AM ON AA.ID_MARCHE = AM.ID_MARCHE
  LEFT OUTER JOIN ART_FAMIGLIE AF ON AA.ID_FAMIGLIE = AF.ID_FAMIGLIE
  LEFT OUTER JOIN ART_ANAGRAFICA AA1 ON AA1.ID_ARTICOLO = AA.ID_CORRISPONDENTE_ART
  LEFT OUTER JOIN GCF_ANAGRAFICA VGA1 ON VGA1.ID_CONTO = AA.ID_PRODUTTORE";

    /// <summary>
    /// Builds a new list on every call, so With can append tab-specific criteria without one tab's
    /// extras leaking into another tab's list. The aziendale and concorrenza flags test
    /// INTERNAL_EXTERNAL against 1 and 2 respectively.
    /// </summary>
    private static List<CriterionDef> CoreCriteria() => new()
    {
        CriterionDef.PrefixLike("codice", "AA.COD_ARTICOLO"),
        CriterionDef.PrefixLike("descrizione", "AA.DESCR_ARTICOLO"),
        CriterionDef.PrefixLike("categoria", "ACM.DESCR_CATEGORIA_MERCE", "categorie"),
        CriterionDef.PrefixLike("tipoArticolo", "ATA.DESCR_TIPO_ARTICOLO", "tipiArticolo"),
        CriterionDef.Flag("soloAttivi", "AA.STATO = 'A'", true).Captioned("Solo articoli attivi"),
        CriterionDef.Flag("soloAcquisto", "AA.ART_ACQUISTO = 'Y'", false),
        CriterionDef.Flag("soloVendita", "AA.ART_VENDITA = 'Y'", false),
        CriterionDef.Flag("aziendale", "AA.INTERNAL_EXTERNAL = 1", true),
        CriterionDef.Flag("concorrenza", "AA.INTERNAL_EXTERNAL = 2", false),
    };

    /// <summary>
    /// Each key must match an output name of GeneraleSelect. All 25 selected columns are listed
    /// here, and only ID_ARTICOLO is hidden. NOTE_TXT gives no width, so it takes ColumnSpec's
    /// default.
    /// </summary>
    private static List<ColumnSpec> GeneraleColumns() => new()
    {
        new("ID_ARTICOLO", "Id articolo", 60, Visible: false),
        new("INTERNAL_EXTERNAL", "Aziend./Conc.", 89, "center", Format: "internalExternal"),
        new("STATO", "Stato", 60, "center", Format: "stato"),
        new("COD_ARTICOLO", "Codice", 117),
        new("DESCR_ARTICOLO", "Descrizione articolo", 297),
        new("DESCR_TIPO_ARTICOLO", "Tipo articolo", 170),
        new("DESCR_CATEGORIA_MERCE", "Categoria", 189),
        new("DESCR_FAMIGLIE", "Famiglia", 189),
        new("DESCR_PRODUTTORE", "Produttore", 189),
        new("DESCR_CORR_ARTICOLO", "Corrispondente articolo aziendale", 209),
        new("DESCR_MARCHE", "Marca", 189),
        new("ART_ACQUISTO", "Acquisto", 80, "center", Format: "flagYN"),
        new("ART_VENDITA", "Vendita", 80, "center", Format: "flagYN"),
        new("COD_UM_ACQUISTO", "Um acq.", 74),
        new("COD_UM_VENDITA", "Um ven.", 74),
        new("COD_UM_GESTIONE", "Um gest.", 74),
        new("PESO_ACQUISTO", "Peso acquisto", 115, "right"),
        new("PESO_VENDITA", "Peso vendita", 115, "right"),
        new("PESO_GESTIONE", "Peso gestione", 115, "right"),
        new("LUNGHEZZA_GEST", "Lunghezza", 98, "right"),
        new("ALTEZZA_GEST", "Altezza", 98, "right"),
        new("LARGHEZZA_GEST", "Larghezza", 98, "right"),
        new("PZZO_VENDITA", "Prezzo vendita", 115, "right"),
        new("PZZO_ACQUISTO", "Prezzo acquisto", 115, "right"),
        new("NOTE_TXT", "Note"),
    };

    /// <summary>
    /// Keys must match DocumentiSelect output names. ID_FILE, ID_ORIGINE, ID_CREATORE and
    /// ID_UTENTE_ULT_MOD are selected but have no column entry here. ID_DOC_FILE and ID_ARTICOLO
    /// are listed but hidden.
    /// </summary>
    private static List<ColumnSpec> DocumentiColumns() => new()
    {
        new("ID_DOC_FILE", "Id doc file", 60, Visible: false),
        new("INTERNAL_EXTERNAL", "Aziend./Conc.", 69, "center", Format: "internalExternal"),
        new("STATO", "Stato", 60, "center", Format: "stato"),
        new("COD_ARTICOLO", "Codice articolo", 117),
        new("DESCR_ARTICOLO", "Descrizione articolo", 297),
        new("DESCR_TIPO_ARTICOLO", "Tipo articolo", 170),
        new("DESCR_CATEGORIA_MERCE", "Categoria", 189),
        new("ART_ACQUISTO", "Acquisto", 80, "center", Format: "flagYN"),
        new("ART_VENDITA", "Vendita", 80, "center", Format: "flagYN"),
        new("ESTENSIONE_FILE", "Tipo file", 90, "center", Format: "fileIcon"),
        new("DESCR_GRUPPO", "Gruppo", 115),
        new("DESCRIZIONE", "Descrizione documento", 267),
        new("DATA_CREAZIONE", "Creato il", 99),
        new("DESCR_UT_CREATORE", "Creato da", 162),
        new("DATA_ULTIMA_MOD", "Ultima modifica", 126),
        new("DESCR_UT_ULT_MOD", "Modificato da", 162),
        new("ID_ARTICOLO", "Id articolo", Visible: false),
        new("IS_COMPRESSED", "Compresso", 83),
        new("FILE_SIZE", "Dimensione", 89, "right"),
    };

    /// <summary>
    /// REV_IS_LOCKED uses the flagYN format because the query produces only 'Y' or 'N' for it.
    /// NRO_REVISIONE can show -2 when no revision number exists on either side. The hidden
    /// ID_REVISIONE and ID_FILE carry whichever revision and file the query chose.
    /// </summary>
    private static List<ColumnSpec> DocCollegatiColumns() => new()
    {
        new("ID_ARTICOLO", "Id articolo", Visible: false),
        new("STATO", "Stato", 60, "center", Format: "stato"),
        new("INTERNAL_EXTERNAL", "Aziend./Conc.", 69, "center", Format: "internalExternal"),
        new("COD_ARTICOLO", "Codice articolo", 117),
        new("DESCR_ARTICOLO", "Descrizione articolo", 297),
        new("DESCR_TIPO_ARTICOLO", "Tipo articolo", 170),
        new("DESCR_CATEGORIA_MERCE", "Categoria", 189),
        new("ART_ACQUISTO", "Acquisto", 80, "center", Format: "flagYN"),
        new("ART_VENDITA", "Vendita", 80, "center", Format: "flagYN"),
        new("ID_DOCUMENTO", "Id documento", Visible: false),
        new("NOTE", "Note doc. collegati", 299),
        new("DESCR_TIPO_DOCUMENTO", "Tipo documento", 214),
        new("ESTENSIONE_FILE", "Tipo file", 93, "center", Format: "fileIcon"),
        new("COD_DOCUMENTO", "Codice documento", 133),
        new("DESCR_DOCUMENTO", "Descrizione documento", 236),
        new("NRO_REVISIONE", "Rev.", 64, "right"),
        new("REV_IS_LOCKED", "Revisione bloccata", 115, "center", Format: "flagYN"),
        new("ID_REVISIONE", "Id revisione", Visible: false),
        new("DATA_APPROVAZIONE", "del", 105),
        new("ID_TIPO_SUPPORTO", "Id tipo supporto", Visible: false),
        new("DESCR_UBICAZIONE", "Ubicazione", 230),
        new("STATO_DOC", "Stato documento", 124, "center"),
        new("NOTE_REV", "Note di revisione", 192),
        new("IS_COMPRESSED", "Compresso", 74),
        new("FILE_SIZE", "Dimensione", Alignment: "right"),
        new("ID_FILE", "Id file", Visible: false),
    };

    /// <summary>
    /// DURATION holds the hours computed in PromemoriaSelect. Two entries are captioned "Stato":
    /// STATO holds the article status and DESCR_STATO_PROMEMORIA the reminder status. ORARIO_INIZIO
    /// and ORARIO_FINE use the orario format.
    /// </summary>
    private static List<ColumnSpec> PromemoriaColumns() => new()
    {
        new("ID_ARTICOLO", "Id articolo", 60, Visible: false),
        new("INTERNAL_EXTERNAL", "Aziend./Conc.", 87, "center", Format: "internalExternal"),
        new("STATO", "Stato", 60, "center", Format: "stato"),
        new("COD_ARTICOLO", "Codice", 117),
        new("DESCR_ARTICOLO", "Descrizione articolo", 297),
        new("DESCR_TIPO_ARTICOLO", "Tipo articolo", 170),
        new("DESCR_CATEGORIA_MERCE", "Categoria", 189),
        new("DESCR_FAMIGLIE", "Famiglia", 189),
        new("ID_PROMEMORIA", "N. ro", 80),
        new("PROMEMORIA_GRUPPO", "Gruppo", 138),
        new("DESCR_PROMEMORIA", "Descrizione", 138),
        new("DESCR_TIPO_PROMEMORIA", "Tipo", 138),
        new("DESCR_STATO_PROMEMORIA", "Stato", 138),
        new("DATA_INIZIO_PROMEMORIA", "Data", 138),
        new("ORARIO_INIZIO", "Ora di inizio", Alignment: "center", Format: "orario"),
        new("ORARIO_FINE", "Ora di fine", Alignment: "center", Format: "orario"),
        new("DURATION", "Durata", Alignment: "right"),
        new("DESCR_ESECUTORE", "Esecutore", 138),
        new("DATA_INS", "Inserito il", 138),
        new("DESCR_UTENTE_INS", "Inserito da", 138),
        new("DATA_ULTIMA_MOD", "Data ultima modifica", 138),
        new("DESCR_UTENTE_ULT_MOD", "Ultima modifica", 138),
        new("DATA_CHIUSURA_PROMEMORIA", "Data chiusura prom.", 138),
        new("DESCR_UTENTE_CHIUSURA", "Attuata da", 138),
        new("NOTE_CHIUSURA", "Note di chiusura", 138),
        new("ESITO", "Esito", 138),
    };

    /// <summary>
    /// ID_CORRISPONDENTE and ID_CONTO are selected by CorrelazioniSelect but have no column entry.
    /// RAGIONE_SOCIALE is the correspondence counterpart, while DESCR_PRODUTTORE comes from the
    /// second GCF_ANAGRAFICA join.
    /// </summary>
    private static List<ColumnSpec> CorrelazioniColumns() => new()
    {
        new("ID_ARTICOLO", "Id articolo", 62, Visible: false),
        new("INTERNAL_EXTERNAL", "Aziend./Conc.", 115, "center", Format: "internalExternal"),
        new("STATO", "Stato", 60, "center", Format: "stato"),
        new("COD_ARTICOLO", "Codice", 117),
        new("DESCR_ARTICOLO", "Descrizione", 297),
        new("RAGIONE_SOCIALE", "Cliente/Fornitore", 253),
        new("COD_ART_CORRISPONDENTE", "Codice alternativo", 150),
        new("DESCR_ART_CORRISPONDENTE", "Descrizione alternativo", 207),
        new("COD_UM_GESTIONE", "Um Gest.", 60),
        new("COD_UM_ACQUISTO", "Um acq.", 60),
        new("COD_UM_VENDITA", "Um ven.", 60),
        new("ART_ACQUISTO", "Acquisto", 60, "center", Format: "flagYN"),
        new("ART_VENDITA", "Vendita", 60, "center", Format: "flagYN"),
        new("DESCR_CATEGORIA_MERCE", "Categoria", 189),
        new("DESCR_TIPO_ARTICOLO", "Tipo articolo", 170),
        new("DESCR_MARCHE", "Marca", 170),
        new("DESCR_FAMIGLIE", "Famiglia", 170),
        new("DESCR_PRODUTTORE", "Produttore", 170),
        new("DESCR_CORR_ARTICOLO", "Corrispondente articolo aziendale", 170),
    };

    /// <summary>
    /// Returns a fresh CoreCriteria list with the given extras appended after it, so the core
    /// filters always come first and each tab owns its own list.
    /// </summary>
    private static List<CriterionDef> With(params CriterionDef[] extra)
    {
        var all = CoreCriteria();
        all.AddRange(extra);
        return all;
    }

    /// <summary>
    /// Static readonly and initialized once. Every tab passes AA.ID_ARTICOLO as its key expression
    /// and its own select, criteria and columns. PromemoriaScope is passed only to the Promemoria
    /// tab; Documenti comunicazioni and Documenti collegati pass null in that position.
    /// Correlazioni omits the two booleans and the trailing arguments. The docCollegati tab adds
    /// its own descrizioneDocumento filter on VDRV, distinct from the one on DAF in the Documenti
    /// comunicazioni tab.
    /// </summary>
    public static readonly ConsultazioneDescriptor Descriptor = new(
        Module: "articoli",
        Kord: Kord,
        Tabs: new List<ConsultazioneTab>
        {
            new("generale", "Generale", GeneraleSelect, "AA.ID_ARTICOLO",
                CoreCriteria(), true, true,
                Columns: GeneraleColumns()),
            new("promemoria", "Promemoria", PromemoriaSelect, "AA.ID_ARTICOLO",
                With(
                    CriterionDef.DateFrom("daDataInizio", "DP.DATA_INIZIO_PROMEMORIA"),
                    CriterionDef.DateTo("aDataInizio", "DP.DATA_INIZIO_PROMEMORIA"),
                    CriterionDef.DateFrom("daDataChiusura", "DP.DATA_CHIUSURA"),
                    CriterionDef.DateTo("aDataChiusura", "DP.DATA_CHIUSURA"),
                    CriterionDef.IdList("tipiPromemoria", "DP.ID_TIPO_PROMEMORIA"),
                    CriterionDef.IdList("statiPromemoria", "DP.ID_STATO_PROMEMORIA"),
                    EsecutoreCriterion),
                false, false, PromemoriaScope, Columns: PromemoriaColumns(), "ID_ARTICOLO"),
            new("documenti", "Documenti comunicazioni", DocumentiSelect, "AA.ID_ARTICOLO",
                With(
                    CriterionDef.PrefixLike("gruppo", "DCG.DESCR_GRUPPO"),
                    CriterionDef.PrefixLike("descrizioneDocumento", "DAF.DESCRIZIONE")),
                false, false, null, DocumentiColumns(), "ID_ARTICOLO"),
            new("docCollegati", "Documenti collegati", DocCollegatiSelect, "AA.ID_ARTICOLO",
                With(CriterionDef.PrefixLike("descrizioneDocumento", "VDRV.DESCR_DOCUMENTO")),
                false, false, null, DocCollegatiColumns(), "ID_ARTICOLO"),
            new("correlazioni", "Correlazioni", CorrelazioniSelect, "AA.ID_ARTICOLO",
                With(
                    CriterionDef.PrefixLike("codiceAlternativo", "AC.COD_ART_CORRISPONDENTE"),
                    CriterionDef.PrefixLike("clifor", "VGA.RAGIONE_SOCIALE")),
                Columns: CorrelazioniColumns()),
        },
        Title: "Articoli",
        RecordIdColumn: "ID_ARTICOLO",
        VisibilityAlias: "AA");
}
