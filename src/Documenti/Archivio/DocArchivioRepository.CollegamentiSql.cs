/*
 * Holds the SQL text and row shapes this part of DocArchivioRepository uses for an archive
 * document. CollegamentiSql is interpolated once, when the type initialises, with
 * HiddenClass.RowVisible fragments. It gathers the records linking @idDocumento from module
 * junction tables, from type-18 custom-data fields whose VALUE equals the id, and from discussion
 * messages on its revisions, all merged by UNION ALL. The outer filter reads only parameters and
 * the document's folder, so it keeps either all rows or none: all when @isAdmin is 1, the user's
 * NGT_UTENTI flags fit the folder, or DOC_PERMESSI grants L or M. The three version strings come
 * from ChildListVersion.Sql for permissions, tags and auto-distribution, and KnownFileExts matches
 * extensions ignoring case.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;
using Syrilio.Common;
using Syrilio.Evento.Domain;

namespace Syrilio.Documenti.Archivio;

/// <summary>
/// Document archive — data-access layer for the <c>Documenti/Archivio</c> slices.
/// </summary>
public sealed partial class DocArchivioRepository
{
    // ── Links of a document. Each row is a module that links THIS document: (TipoCollegamento, Moduli, Tipo,
    // IdModule, IdKord, Descrizione, NroRevisione). NroRevisione = ISNULL(the linked revision's number,
    // V_DOC_REVISIONI_VALIDE.NRO_REVISIONE). Sorted Moduli, Descrizione; rows are returned to admins, to users
    // entitled through NGT_UTENTI (TEMPLATES / IS_PROF_ADMIN on the folder kind) or holding DOC_PERMESSI L/M on
    // the document's folder.
    //
    // Hidden event classes (spec §4.9): a document linked to an evento / modello evento of a hidden class is NOT
    // listed through that link, via the shared Syrilio.Evento.Domain.HiddenClass. Only the event branches carry the
    // guard: the direct evento / modello evento branches ("ETE") and both CDATA joins (EVA_TESTATA_EVENTO "HE",
    // EVA_TEMPL_TESTATA "HT"); parameters stay @idDocumento @isAdmin @userId.
    private static readonly string CollegamentiSql = $"""

        SELECT * FROM (
        SELECT 'Doc. Collegato' AS TipoCollegamento, 'Articoli' AS Moduli,
               ATA.DESCR_TIPO_ARTICOLO AS Tipo, AA.ID_ARTICOLO AS IdModule, 4 AS IdKord,
               AA.COD_ARTICOLO + ' ' + AA.DESCR_ARTICOLO AS Descrizione,
               ISNULL(REV.NRO_REVISIONE, DR.NRO_REVISIONE) AS NroRevisione
        FROM ART_DOCUMENTI AD
          INNER JOIN ART_ANAGRAFICA AA ON AA.ID_ARTICOLO = AD.ID_ARTICOLO
          INNER JOIN ART_TIPI_ARTICOLO ATA ON ATA.ID_TIPO_ARTICOLO = AA.ID_TIPO_ARTICOLO
          INNER JOIN DOC_DOCUMENTI DOC ON DOC.ID_DOCUMENTO = AD.ID_DOCUMENTO
          LEFT JOIN DOC_REVISIONI REV ON REV.ID_REVISIONE = AD.ID_REVISIONE AND REV.ID_DOCUMENTO = DOC.ID_DOCUMENTO
          LEFT JOIN V_DOC_REVISIONI_VALIDE DR ON DR.ID_DOCUMENTO = DOC.ID_DOCUMENTO
        WHERE AD.ID_DOCUMENTO = @idDocumento

        UNION ALL

        SELECT 'Doc. Collegato' AS TipoCollegamento, 'Clienti e Fornitori' AS Moduli,
               GTC.DESCR_TIPO_CONTO AS Tipo, GA.ID_CONTO AS IdModule, 5 AS IdKord,
               GA.RAGIONE_SOCIALE AS Descrizione,
               ISNULL(REV.NRO_REVISIONE, DR.NRO_REVISIONE) AS NroRevisione
        FROM GCF_DOCUMENTI GD
          INNER JOIN GCF_ANAGRAFICA GA ON GA.ID_CONTO = GD.ID_CONTO
          INNER JOIN GCF_TIPI_CONTO GTC ON GTC.ID_TIPI_CLIFOR = GA.ID_TIPO_CONTO
          INNER JOIN DOC_DOCUMENTI DOC ON DOC.ID_DOCUMENTO = GD.ID_DOCUMENTO
          LEFT JOIN DOC_REVISIONI REV ON REV.ID_REVISIONE = GD.ID_REVISIONE AND REV.ID_DOCUMENTO = DOC.ID_DOCUMENTO
          LEFT JOIN V_DOC_REVISIONI_VALIDE DR ON DR.ID_DOCUMENTO = DOC.ID_DOCUMENTO
        WHERE GD.ID_DOCUMENTO = @idDocumento

        UNION ALL

        SELECT 'Doc. Collegato' AS TipoCollegamento, 'Progetti' AS Moduli,
               PTP.DESCR_TIPO_PROGETTO AS Tipo, PP.ID_PROGETTO AS IdModule, 38 AS IdKord,
               PP.COD_PROGETTO + ' ' + PP.DESCR_PROGETTO AS Descrizione,
               ISNULL(REV.NRO_REVISIONE, DR.NRO_REVISIONE) AS NroRevisione
        FROM PRG_DOCUMENTI PD
          INNER JOIN PRG_PROGETTI PP ON PP.ID_PROGETTO = PD.ID_PROGETTO
          INNER JOIN PRG_TIPI_PROGETTO PTP ON PTP.ID_TIPO_PROGETTO = PP.ID_TIPO_PROGETTO
          INNER JOIN DOC_DOCUMENTI DOC ON DOC.ID_DOCUMENTO = PD.ID_DOCUMENTO
          LEFT JOIN DOC_REVISIONI REV ON REV.ID_REVISIONE = PD.ID_REVISIONE AND REV.ID_DOCUMENTO = DOC.ID_DOCUMENTO
          LEFT JOIN V_DOC_REVISIONI_VALIDE DR ON DR.ID_DOCUMENTO = DOC.ID_DOCUMENTO
        WHERE PD.ID_DOCUMENTO = @idDocumento

        UNION ALL

        SELECT 'Doc. Collegato' AS TipoCollegamento, 'Eventi' AS Moduli,
               ISNULL(ECE.DESCR_CLASSE,'') + ' - ' + ISNULL(EAE.DESCR_AMBITO,'') + ' - ' + ISNULL(ETLE.DESCR_TIPOLOGIA,'') AS Tipo,
               ETE.ID_EVENTO AS IdModule, 14 AS IdKord,
               CAST(ETE.ID_EVENTO AS NVARCHAR(10)) + ' - ' + ISNULL(ETE.NRO_EVENTO,'') + ' - ' + ISNULL(ETE.DESCR_TITOLO,'') AS Descrizione,
               ISNULL(REV.NRO_REVISIONE, DR.NRO_REVISIONE) AS NroRevisione
        FROM EVA_DOCUMENTI ED
          INNER JOIN EVA_TESTATA_EVENTO ETE ON ETE.ID_EVENTO = ED.ID_EVENTO
          INNER JOIN DOC_DOCUMENTI DOC ON DOC.ID_DOCUMENTO = ED.ID_DOCUMENTO
          LEFT JOIN DOC_REVISIONI REV ON REV.ID_REVISIONE = ED.ID_REVISIONE AND REV.ID_DOCUMENTO = DOC.ID_DOCUMENTO
          LEFT JOIN EVA_CLASSI_EVENTO ECE ON ECE.ID_CLASSE = ETE.ID_CLASSE
          LEFT JOIN EVA_AMBITI_EVENTO EAE ON EAE.ID_AMBITO = ETE.ID_AMBITO
          LEFT JOIN EVA_TIPOLOGIE_EVENTO ETLE ON ETLE.ID_TIPOLOGIA = ETE.ID_TIPOLOGIA
          LEFT JOIN V_DOC_REVISIONI_VALIDE DR ON DR.ID_DOCUMENTO = DOC.ID_DOCUMENTO
        -- Hidden event classes (spec §4.9): an evento of a hidden class is not listed.
        WHERE ED.ID_DOCUMENTO = @idDocumento AND {HiddenClass.RowVisible("ETE")}

        UNION ALL

        SELECT 'Doc. Collegato' AS TipoCollegamento, 'Personale' AS Moduli,
               PTA.DESCR_TIPO_ANAGR AS Tipo, PA.ID_DIPENDENTE AS IdModule, 7 AS IdKord,
               VUD.DESCR_DIPENDENTE AS Descrizione,
               ISNULL(REV.NRO_REVISIONE, DR.NRO_REVISIONE) AS NroRevisione
        FROM PER_DOCUMENTI PD
          INNER JOIN PER_ANAGRAFICA PA ON PA.ID_DIPENDENTE = PD.ID_DIPENDENTE
          INNER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = PA.ID_DIPENDENTE
          INNER JOIN PER_TIPI_ANAGR PTA ON PTA.ID_TIPO_ANAGR = PA.ID_TIPO_ANAGR
          INNER JOIN DOC_DOCUMENTI DOC ON DOC.ID_DOCUMENTO = PD.ID_DOCUMENTO
          LEFT JOIN DOC_REVISIONI REV ON REV.ID_REVISIONE = PD.ID_REVISIONE AND REV.ID_DOCUMENTO = DOC.ID_DOCUMENTO
          LEFT JOIN V_DOC_REVISIONI_VALIDE DR ON DR.ID_DOCUMENTO = DOC.ID_DOCUMENTO
        WHERE PD.ID_DOCUMENTO = @idDocumento

        UNION ALL

        SELECT 'Doc. Collegato' AS TipoCollegamento, 'Infr. e Strumenti' AS Moduli,
               CTC.DESCR_TIPO_CESPITE AS Tipo, CA.ID_CESPITE AS IdModule, 22 AS IdKord,
               CA.COD_CESPITE + ' ' + CA.DESCR_CESPITE AS Descrizione,
               ISNULL(REV.NRO_REVISIONE, DR.NRO_REVISIONE) AS NroRevisione
        FROM CES_DOCUMENTI CD
          INNER JOIN CES_ANAGRAFICA CA ON CA.ID_CESPITE = CD.ID_CESPITE
          INNER JOIN CES_TIPI_CESPITE CTC ON CTC.ID_TIPI_INFRSTR = CA.ID_TIPO_CESPITE
          INNER JOIN DOC_DOCUMENTI DOC ON DOC.ID_DOCUMENTO = CD.ID_DOCUMENTO
          LEFT JOIN DOC_REVISIONI REV ON REV.ID_REVISIONE = CD.ID_REVISIONE AND REV.ID_DOCUMENTO = DOC.ID_DOCUMENTO
          LEFT JOIN V_DOC_REVISIONI_VALIDE DR ON DR.ID_DOCUMENTO = DOC.ID_DOCUMENTO
        WHERE CD.ID_DOCUMENTO = @idDocumento

        UNION ALL

        SELECT 'Doc. Collegato' AS TipoCollegamento, 'Privati' AS Moduli,
               CTA.DESCR_TIPO_ANAGR AS Tipo, CA.ID_CITTADINI AS IdModule, 46 AS IdKord,
               CA.COGNOME + ' ' + CA.NOME AS Descrizione,
               ISNULL(REV.NRO_REVISIONE, DR.NRO_REVISIONE) AS NroRevisione
        FROM CIS_DOCUMENTI CD
          INNER JOIN CIT_ANAGRAFICA CA ON CA.ID_CITTADINI = CD.ID_CITTADINI
          INNER JOIN CIT_TIPI_ANAGR CTA ON CTA.ID_TIPO_ANAGR = CA.ID_TIPO_ANAGR
          INNER JOIN DOC_DOCUMENTI DOC ON DOC.ID_DOCUMENTO = CD.ID_DOCUMENTO
          LEFT JOIN DOC_REVISIONI REV ON REV.ID_REVISIONE = CD.ID_REVISIONE AND REV.ID_DOCUMENTO = DOC.ID_DOCUMENTO
          LEFT JOIN V_DOC_REVISIONI_VALIDE DR ON DR.ID_DOCUMENTO = DOC.ID_DOCUMENTO
        WHERE CD.ID_DOCUMENTO = @idDocumento

        UNION ALL

        -- Delphi's own label for this branch is 'intervento' (lowercase singular) — QBintervento in
        -- CommonMessages.pas — not a typo introduced here.
        SELECT 'Doc. Collegato' AS TipoCollegamento, 'intervento' AS Moduli,
               MTO.DESCR_TIPO_OPERAZIONE AS Tipo, MT.ID_TESTATA_OP AS IdModule, 23 AS IdKord,
               MT.DESCR_TITOLO_OPERAZIONE AS Descrizione,
               ISNULL(REV.NRO_REVISIONE, DR.NRO_REVISIONE) AS NroRevisione
        FROM MAN_DOCUMENTI MD
          INNER JOIN MAN_TESTATA_OPERAZIONI MT ON MT.ID_TESTATA_OP = MD.ID_TESTATA_OP
          INNER JOIN MAN_TIPI_OPERAZIONI MTO ON MTO.ID_TIPO_OPERAZIONE = MT.ID_TIPO_OPERAZIONE
          INNER JOIN DOC_DOCUMENTI DOC ON DOC.ID_DOCUMENTO = MD.ID_DOCUMENTO
          LEFT JOIN DOC_REVISIONI REV ON REV.ID_REVISIONE = MD.ID_REVISIONE AND REV.ID_DOCUMENTO = DOC.ID_DOCUMENTO
          LEFT JOIN V_DOC_REVISIONI_VALIDE DR ON DR.ID_DOCUMENTO = DOC.ID_DOCUMENTO
        WHERE MD.ID_DOCUMENTO = @idDocumento

        UNION ALL

        SELECT 'Doc. Collegato' AS TipoCollegamento, 'Funzioni' AS Moduli,
               MF.COD_FUNZIONE AS Tipo, MF.ID_FUNZIONE AS IdModule, 6 AS IdKord,
               MF.COD_FUNZIONE + ' ' + MF.DESCR_FUNZIONE AS Descrizione,
               ISNULL(REV.NRO_REVISIONE, DR.NRO_REVISIONE) AS NroRevisione
        FROM FUN_DOCUMENTI FD
          INNER JOIN MSQ_FUNZIONI MF ON MF.ID_FUNZIONE = FD.ID_FUNZIONE
          INNER JOIN DOC_DOCUMENTI DOC ON DOC.ID_DOCUMENTO = FD.ID_DOCUMENTO
          LEFT JOIN DOC_REVISIONI REV ON REV.ID_REVISIONE = FD.ID_REVISIONE AND REV.ID_DOCUMENTO = DOC.ID_DOCUMENTO
          LEFT JOIN V_DOC_REVISIONI_VALIDE DR ON DR.ID_DOCUMENTO = DOC.ID_DOCUMENTO
        WHERE FD.ID_DOCUMENTO = @idDocumento

        UNION ALL

        SELECT DISTINCT 'Doc. Collegato' AS TipoCollegamento, 'Modelli evento' AS Moduli,
               ISNULL(ECE.DESCR_CLASSE,'') + ' - ' + ISNULL(EAE.DESCR_AMBITO,'') + ' - ' + ISNULL(ETLE.DESCR_TIPOLOGIA,'') AS Tipo,
               ETE.ID_TEMPLATE_EVENTO AS IdModule, 15 AS IdKord,
               CAST(ETE.ID_TEMPLATE_EVENTO AS NVARCHAR(10)) + ' - ' + ISNULL(ETE.DESCR_TITOLO,'') AS Descrizione,
               DR.NRO_REVISIONE AS NroRevisione
        FROM EVA_TEMPL_DOCUMENTI ED
          INNER JOIN EVA_TEMPL_TESTATA ETE ON ETE.ID_TEMPLATE_EVENTO = ED.ID_TEMPLATE_EVENTO
          INNER JOIN DOC_DOCUMENTI DOC ON DOC.ID_DOCUMENTO = ED.ID_DOCUMENTO
          LEFT JOIN EVA_CLASSI_EVENTO ECE ON ECE.ID_CLASSE = ETE.ID_CLASSE
          LEFT JOIN EVA_AMBITI_EVENTO EAE ON EAE.ID_AMBITO = ETE.ID_AMBITO
          LEFT JOIN EVA_TIPOLOGIE_EVENTO ETLE ON ETLE.ID_TIPOLOGIA = ETE.ID_TIPOLOGIA
          LEFT JOIN V_DOC_REVISIONI_VALIDE DR ON DR.ID_DOCUMENTO = DOC.ID_DOCUMENTO
        -- Hidden event classes (spec §4.9): a modello evento of a hidden class is not listed.
        WHERE ED.ID_DOCUMENTO = @idDocumento AND {HiddenClass.RowVisible("ETE")}

        UNION ALL

        -- 'Dati personalizzati' links: a custom-data field of type 18 (document reference) on ANOTHER module's
        -- record whose VALUE points at THIS document. Faithful to the Delphi CUSTOMDATA branch of
        -- sqlKordCollegamenti (dmDocumenti.dfm): CDATA_MODULE_VALUES.VALUE = the doc id, CDATA_SECTIONS.KORD_APP =
        -- the owning module, CMV.ISMODELLO splits evento (kord 14) from modello-evento (kord 15). This is the
        -- branch that was missing — it is how e.g. an event's ''Sintesi Offerta'' field links a document.
        SELECT DISTINCT 'Dati personalizzati' AS TipoCollegamento,
               CASE CS.KORD_APP
                 WHEN 4 THEN 'Articoli' WHEN 5 THEN 'Clienti e Fornitori' WHEN 38 THEN 'Progetti'
                 WHEN 14 THEN CASE WHEN CMV.ISMODELLO = 'Y' THEN 'Modelli evento' ELSE 'Eventi' END
                 WHEN 7 THEN 'Personale' WHEN 6 THEN 'Funzioni' WHEN 22 THEN 'Infr. e Strumenti'
                 WHEN 46 THEN 'Privati' WHEN 23 THEN 'intervento' END AS Moduli,
               CASE CS.KORD_APP
                 WHEN 4 THEN (SELECT ATA.DESCR_TIPO_ARTICOLO FROM ART_ANAGRAFICA AA INNER JOIN ART_TIPI_ARTICOLO ATA ON ATA.ID_TIPO_ARTICOLO = AA.ID_TIPO_ARTICOLO WHERE AA.ID_ARTICOLO = CMV.ID_MODULE_REC_ID)
                 WHEN 5 THEN (SELECT GTC.DESCR_TIPO_CONTO FROM GCF_ANAGRAFICA GA INNER JOIN GCF_TIPI_CONTO GTC ON GTC.ID_TIPI_CLIFOR = GA.ID_TIPO_CONTO WHERE GA.ID_CONTO = CMV.ID_MODULE_REC_ID)
                 WHEN 38 THEN (SELECT PTP.DESCR_TIPO_PROGETTO FROM PRG_PROGETTI PP INNER JOIN PRG_TIPI_PROGETTO PTP ON PTP.ID_TIPO_PROGETTO = PP.ID_TIPO_PROGETTO WHERE PP.ID_PROGETTO = CMV.ID_MODULE_REC_ID)
                 WHEN 14 THEN CASE WHEN CMV.ISMODELLO = 'Y'
                    THEN (SELECT ISNULL(ECE.DESCR_CLASSE,'') + ' - ' + ISNULL(EAE.DESCR_AMBITO,'') + ' - ' + ISNULL(ETLE.DESCR_TIPOLOGIA,'') FROM EVA_TEMPL_TESTATA ETE LEFT JOIN EVA_CLASSI_EVENTO ECE ON ECE.ID_CLASSE = ETE.ID_CLASSE LEFT JOIN EVA_AMBITI_EVENTO EAE ON EAE.ID_AMBITO = ETE.ID_AMBITO LEFT JOIN EVA_TIPOLOGIE_EVENTO ETLE ON ETLE.ID_TIPOLOGIA = ETE.ID_TIPOLOGIA WHERE ETE.ID_TEMPLATE_EVENTO = CMV.ID_MODULE_REC_ID)
                    ELSE (SELECT ISNULL(ECE.DESCR_CLASSE,'') + ' - ' + ISNULL(EAE.DESCR_AMBITO,'') + ' - ' + ISNULL(ETLE.DESCR_TIPOLOGIA,'') FROM EVA_TESTATA_EVENTO ETE LEFT JOIN EVA_CLASSI_EVENTO ECE ON ECE.ID_CLASSE = ETE.ID_CLASSE LEFT JOIN EVA_AMBITI_EVENTO EAE ON EAE.ID_AMBITO = ETE.ID_AMBITO LEFT JOIN EVA_TIPOLOGIE_EVENTO ETLE ON ETLE.ID_TIPOLOGIA = ETE.ID_TIPOLOGIA WHERE ETE.ID_EVENTO = CMV.ID_MODULE_REC_ID) END
                 WHEN 7 THEN (SELECT PTA.DESCR_TIPO_ANAGR FROM PER_ANAGRAFICA PA INNER JOIN PER_TIPI_ANAGR PTA ON PTA.ID_TIPO_ANAGR = PA.ID_TIPO_ANAGR WHERE PA.ID_DIPENDENTE = CMV.ID_MODULE_REC_ID)
                 WHEN 22 THEN (SELECT CTC.DESCR_TIPO_CESPITE FROM CES_ANAGRAFICA CA INNER JOIN CES_TIPI_CESPITE CTC ON CTC.ID_TIPI_INFRSTR = CA.ID_TIPO_CESPITE WHERE CA.ID_CESPITE = CMV.ID_MODULE_REC_ID)
                 WHEN 46 THEN (SELECT CTA.DESCR_TIPO_ANAGR FROM CIT_ANAGRAFICA CA INNER JOIN CIT_TIPI_ANAGR CTA ON CTA.ID_TIPO_ANAGR = CA.ID_TIPO_ANAGR WHERE CA.ID_CITTADINI = CMV.ID_MODULE_REC_ID)
                 WHEN 23 THEN (SELECT MTO.DESCR_TIPO_OPERAZIONE FROM MAN_TESTATA_OPERAZIONI MT INNER JOIN MAN_TIPI_OPERAZIONI MTO ON MTO.ID_TIPO_OPERAZIONE = MT.ID_TIPO_OPERAZIONE WHERE MT.ID_TESTATA_OP = CMV.ID_MODULE_REC_ID)
                 WHEN 6 THEN (SELECT MF.COD_FUNZIONE FROM MSQ_FUNZIONI MF WHERE MF.ID_FUNZIONE = CMV.ID_MODULE_REC_ID) END AS Tipo,
               CMV.ID_MODULE_REC_ID AS IdModule,
               CASE WHEN CS.KORD_APP = 14 AND CMV.ISMODELLO = 'Y' THEN 15 ELSE CS.KORD_APP END AS IdKord,
               CASE CS.KORD_APP
                 WHEN 4 THEN (SELECT COD_ARTICOLO + ' ' + DESCR_ARTICOLO FROM ART_ANAGRAFICA WHERE ID_ARTICOLO = CMV.ID_MODULE_REC_ID)
                 WHEN 5 THEN (SELECT RAGIONE_SOCIALE FROM GCF_ANAGRAFICA WHERE ID_CONTO = CMV.ID_MODULE_REC_ID)
                 WHEN 38 THEN (SELECT COD_PROGETTO + ' ' + DESCR_PROGETTO FROM PRG_PROGETTI WHERE ID_PROGETTO = CMV.ID_MODULE_REC_ID)
                 WHEN 14 THEN CASE WHEN CMV.ISMODELLO = 'Y'
                    THEN (SELECT ISNULL(DESCR_TITOLO,'') FROM EVA_TEMPL_TESTATA WHERE ID_TEMPLATE_EVENTO = CMV.ID_MODULE_REC_ID)
                    ELSE (SELECT CAST(ID_EVENTO AS NVARCHAR(10)) + ' - ' + ISNULL(NRO_EVENTO,'') + ' - ' + ISNULL(DESCR_TITOLO,'') FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO = CMV.ID_MODULE_REC_ID) END
                 WHEN 7 THEN (SELECT TOP 1 VUD.DESCR_DIPENDENTE FROM PER_ANAGRAFICA PA INNER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = PA.ID_DIPENDENTE WHERE PA.ID_DIPENDENTE = CMV.ID_MODULE_REC_ID)
                 WHEN 22 THEN (SELECT COD_CESPITE + ' ' + DESCR_CESPITE FROM CES_ANAGRAFICA WHERE ID_CESPITE = CMV.ID_MODULE_REC_ID)
                 WHEN 46 THEN (SELECT COGNOME + ' ' + NOME FROM CIT_ANAGRAFICA WHERE ID_CITTADINI = CMV.ID_MODULE_REC_ID)
                 WHEN 23 THEN (SELECT DESCR_TITOLO_OPERAZIONE FROM MAN_TESTATA_OPERAZIONI WHERE ID_TESTATA_OP = CMV.ID_MODULE_REC_ID)
                 WHEN 6 THEN (SELECT COD_FUNZIONE + ' ' + DESCR_FUNZIONE FROM MSQ_FUNZIONI WHERE ID_FUNZIONE = CMV.ID_MODULE_REC_ID) END AS Descrizione,
               DR.NRO_REVISIONE AS NroRevisione
        FROM CDATA_MODULE_VALUES CMV
          INNER JOIN CDATA_FIELDS CF ON CF.ID_CDATA_FLD = CMV.ID_CDATA_FLD AND CF.CDATA_TYPE = 18
          INNER JOIN CDATA_SECTIONS CS ON CS.ID_CDATA_SEC = CF.ID_CDATA_SEC AND CS.ATTIVO = 'Y'
          LEFT JOIN V_DOC_REVISIONI_VALIDE DR ON DR.ID_DOCUMENTO = CMV.VALUE
          -- Hidden event classes (spec §4.9): the value of an evento / modello evento of a hidden class is not listed.
          -- ISMODELLO splits the two exactly as the Moduli / Tipo CASEs above do; any other module leaves HE / HT
          -- NULL, which RowVisible treats as visible.
          LEFT JOIN EVA_TESTATA_EVENTO HE ON CS.KORD_APP = 14 AND ISNULL(CMV.ISMODELLO, 'N') <> 'Y' AND HE.ID_EVENTO = CMV.ID_MODULE_REC_ID
          LEFT JOIN EVA_TEMPL_TESTATA HT ON CS.KORD_APP = 14 AND CMV.ISMODELLO = 'Y' AND HT.ID_TEMPLATE_EVENTO = CMV.ID_MODULE_REC_ID
        WHERE CMV.VALUE = @idDocumento
          AND {HiddenClass.RowVisible("HE")}
          AND {HiddenClass.RowVisible("HT")}

        UNION ALL

        -- Discussione (kord 10): a discussion message (MSG_MESSAGGI.IS_DISCUSSION='Y') linked to one of this
        -- document's revisions via MSG_LINK (ID_ITEM = ID_REVISIONE). Faithful to the Delphi DISCUSSION branch of
        -- sqlKordCollegamenti. NB MSG_LINK's FK column is ID_MESSAGIO (single G) — the legacy spelling. TipoModulo
        -- is left blank exactly as the C/S does.
        SELECT 'Doc. Collegato' AS TipoCollegamento, 'Discussione' AS Moduli,
               '' AS Tipo, MM.ID_MESSAGGIO AS IdModule, 10 AS IdKord,
               CONVERT(NVARCHAR(25), MM.DATA_MESSAGGIO, 120) + ' - ' + ISNULL(MM.OGGETTO,'') AS Descrizione,
               ISNULL(REV.NRO_REVISIONE, DR.NRO_REVISIONE) AS NroRevisione
        FROM MSG_LINK ML
          INNER JOIN MSG_MESSAGGI MM ON MM.ID_MESSAGGIO = ML.ID_MESSAGIO
          INNER JOIN DOC_REVISIONI REV ON REV.ID_REVISIONE = ML.ID_ITEM
          INNER JOIN DOC_DOCUMENTI DOC ON DOC.ID_DOCUMENTO = REV.ID_DOCUMENTO
          LEFT JOIN V_DOC_REVISIONI_VALIDE DR ON DR.ID_DOCUMENTO = DOC.ID_DOCUMENTO
        WHERE MM.IS_DISCUSSION = 'Y' AND DOC.ID_DOCUMENTO = @idDocumento
        ) X
        WHERE (@isAdmin = 1 OR EXISTS (
                SELECT 1 FROM DOC_DOCUMENTI DDX
                  INNER JOIN DOC_CARTELLE DCX ON DCX.ID_CARTELLA = DDX.ID_CARTELLA
                  INNER JOIN NGT_UTENTI U ON U.ID_UTENTE = @userId
                WHERE DDX.ID_DOCUMENTO = @idDocumento
                  AND ((DCX.ID_TEMPLATE IS NOT NULL AND U.TEMPLATES = 'Y')
                    OR (DCX.PROF_ID IS NULL AND DCX.ID_TEMPLATE IS NULL AND U.IS_PROF_ADMIN = 'Y')))
              OR EXISTS (
                SELECT 1 FROM DOC_DOCUMENTI DDX INNER JOIN DOC_PERMESSI DP ON DP.ID_CARTELLA = DDX.ID_CARTELLA
                WHERE DDX.ID_DOCUMENTO = @idDocumento AND DP.ID_UTENTE = @userId AND (DP.L = 'Y' OR DP.M = 'Y')))
        ORDER BY Moduli, Descrizione
        """;

    /// <summary>
    /// Row shape for a document check. Codice, Descrizione and Stato are declared as non-nullable
    /// strings, while CodiceObbligatorio and DuplicazioneCodice may be null. CreateTipoRow below
    /// also declares those two nullable columns with the same names and types. If this row is
    /// filled by Dapper, which matches result columns to properties by name, a query reading into
    /// it must alias its columns to exactly these property names, or the unmatched properties keep
    /// their defaults.
    /// </summary>
    private sealed class ValidateDocumentRow { public string Codice { get; set; } public string Descrizione { get; set; } public string Stato { get; set; } public string? CodiceObbligatorio { get; set; } public string? DuplicazioneCodice { get; set; } }
    /// <summary>
    /// Two-field row pairing a folder id with a state string. IdCartella is a plain int rather than
    /// int?, so it has no way to represent a missing folder. Stato is a non-nullable string
    /// reference.
    /// </summary>
    private sealed class ProprietaRow { public int IdCartella { get; set; } public string Stato { get; set; } }
    private sealed partial class CreateTipoRow { public string? Modello { get; set; } public int? IdUbicazione { get; set; } public string? CodiceObbligatorio { get; set; } public string? DuplicazioneCodice { get; set; } }

    // ── folder permissions (DOC_PERMESSI, keyed by folder) ──────────────────────────────────────────────

    private static readonly string RuoliVersionSql = ChildListVersion.Sql("DOC_CARTELLE", "ID_CARTELLA",
        "ID_UTENTE, L, R, V, A, D, M, REV, INS", "DOC_PERMESSI");

    // ── tags (DOC_TAGS) ─────────────────────────────────────────────────────────────────────────────────

    private static readonly string TagVersionSql = ChildListVersion.Sql("DOC_DOCUMENTI", "ID_DOCUMENTO", "ID_TIPO_TAG", "DOC_TAGS");

    // ── auto-distribution preset (DOC_AUTO_DISTRIBUTION — keyed by folder) ──

    private static readonly string AutoDistribuzioneVersionSql = ChildListVersion.Sql("DOC_CARTELLE", "ID_CARTELLA",
        "ID_LISTA_DISTRIB, ATTIVA, PROPAGATE_TO_CHILDREN, NOTES, SEND_MESSAGE", "DOC_AUTO_DISTRIBUTION");
    // File extensions recognised as office documents (word-processing, spreadsheet, presentation, PDF).
    private static readonly HashSet<string> KnownFileExts = new(StringComparer.OrdinalIgnoreCase)
    {
        "doc", "docx", "docm", "dot", "dotx", "odt", "ott", "rtf", "txt", "html", "htm",
        "xls", "xlsx", "xlsm", "xlsb", "xlt", "xltx", "ods", "csv",
        "ppt", "pptx", "pptm", "pps", "ppsx", "odp", "pdf",
    };

    /// <summary>
    /// Maps a property name to the Italian label shown for it. Eight entries are present. Four keys
    /// map to themselves (Codice, Descrizione, Modello, Stato), while the others take a different
    /// label: for example, "Note" yields "Contenuto sintetico" and "IdUtenteObs" yields "Reso
    /// obsoleto da". The dictionary uses the default comparer, so lookups are case-sensitive:
    /// "note" finds no entry, and the indexer throws KeyNotFoundException on any absent key,
    /// whereas TryGetValue returns false. The map is static, so every repository instance shares
    /// the same one.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> ProprietaFields =
        new Dictionary<string, string>
        {
            ["Codice"] = "Codice", ["Descrizione"] = "Descrizione", ["Note"] = "Contenuto sintetico",
            ["Modello"] = "Modello", ["Stato"] = "Stato", ["IdTipoDocumento"] = "Tipo documento",
            ["DataObsoleto"] = "Data obsolescenza", ["IdUtenteObs"] = "Reso obsoleto da",
        };
}
