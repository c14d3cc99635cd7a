/*
 * Builds the ordered list of tag datasets that fill a default DB document template for one record
 * of a supported module, plus the environment values and the reference candidates the template can
 * use. Load opens one connection and adds datasets in a fixed order: the module's main row, its
 * own cdata, a combined reference row, and for projects also client and article data. It then adds
 * one DatiP cdata extraction per module for the referenced objects, and finally a dataset with the
 * reference and linked-event texts. Every query returns at most one row, read by ReadOne, or
 * name/value pairs turned into suffixed columns by RefCdata. A missing row gives an empty dataset,
 * so the list length depends only on the module.
 */
using System.Globalization;
using Dapper;
using Syrilio.Cdata;
using Syrilio.Config;
using Syrilio.Evento.Domain;

namespace Syrilio.Documenti;

/// <summary>
/// Estrazione dati per il render del modello predefinito DB: dataset principale del record,
/// cdata propri, riferimenti, estrazioni delle sezioni DatiP degli oggetti riferiti e descrizioni
/// dei riferimenti. I tag senza riga DB restano vuoti.
/// </summary>
public sealed class ModelloTagDataLoader
{
    /// <summary>
    /// Module codes used to pick queries, cdata sections and suffixes. The same numbers also appear
    /// as literals inside the SQL (KORD_APP and MODULE_KORD_ID comparisons), so changing a constant
    /// here does not change those queries.
    /// </summary>
    public const int Clifor = 5, Personale = 7, Funzioni = 6, Eventi = 14, Articoli = 4,
        Progetti = 38, AltreAnagrafiche = 22;

    /// <summary>
    /// Connection factory. Each public method creates its own connection and disposes it before
    /// returning.
    /// </summary>
    private readonly IDbConnectionFactory _db;

    /// <summary>
    /// Main row for a client/supplier account. The INNER JOIN on GCF_TIPI_CONTO means an account
    /// whose type has no match returns no row, and ReadOne then yields the empty dataset. MAIN_TYPE
    /// carries the joined type id next to the stored ID_TIPO_CONTO.
    /// </summary>
    internal const string CliforMainSql = @"
        SELECT GA.ID_CONTO, GA.COD_CONTO, GA.ID_TIPO_CONTO, GTC.ID_TIPO_CONTO AS MAIN_TYPE, GA.STATO_CONTO, GA.DATA_CHIUSURA,
          GA.RAGIONE_SOCIALE, GA.INDIRIZZO, GA.CAP, GA.COMUNE, GA.TELEFONO, GA.FAX, GA.TELEX, GA.CELLULARE, GA.E_MAIL, GA.INTERNET,
          GA.NOTE, GA.TIPO_PERSONA, GA.PARTITA_IVA, GA.CODICE_FISCALE, GA.COD_PROVINCIA, GA.COD_STATO, GA.CONTATTO_PRINCIPALE,
          GTC.DESCR_TIPO_CONTO, TS.DESCR_STATO,
          dbo.sf_ComponiIndirizzo(GA.CAP, GA.COMUNE, GA.COD_PROVINCIA, '', 0, 0) AS COMUNE_COMPLETO,
          GA.PROF_ID, PC.DESCRIPTION AS PROF_COMPANY, GA.IS_MAIN_COMPANY AS IS_MAIN_COMPANY, GA.PARENT_PROF_ID AS PARENT_PROF_ID,
          GA.PROF_PRINT_LOGO_EXT, GA.NOTE_TXT, PC.ATTIVO AS ATTIVO,
          TP.DESCR_PROVINCIA AS DESCR_PROVINCIA, GTC.DESCR_TIPO_CONTO AS DESCR_TIPO_CONTO_NEW, GA.NOTE AS NOTE_COMPLETE
        FROM GCF_ANAGRAFICA GA
          LEFT OUTER JOIN PRO_CUSTOMERS PC ON PC.PROF_ID = GA.PROF_ID
          INNER JOIN GCF_TIPI_CONTO GTC ON GTC.ID_TIPI_CLIFOR = GA.ID_TIPO_CONTO
          LEFT OUTER JOIN TAB_STATI TS ON TS.COD_STATO = GA.COD_STATO
          LEFT OUTER JOIN TAB_PROVINCE TP ON TP.COD_PROVINCIA = GA.COD_PROVINCIA
        WHERE GA.ID_CONTO = @ID";

    /// <summary>
    /// Main row for an employee. Status, sex and civil-status descriptions are built by CASE in the
    /// SQL with fixed Italian labels, and unknown codes give ''. NOME_COMPLETO wraps each part in
    /// ISNULL, so a missing first name still gives "Surname ".
    /// </summary>
    internal const string PersonaleMainSql = @"
        SELECT PA.ID_DIPENDENTE, PA.ID_TIPO_ANAGR, PTA.DESCR_TIPO_ANAGR, PA.NRO_MATRICOLA, PA.STATO, PA.COGNOME, PA.NOME, PA.INDIRIZZO,
          PA.CAP, PA.COMUNE, PA.COD_PROVINCIA, PA.COD_STATO, TS.DESCR_STATO AS DESCR_NAZIONE, PA.COD_PROVINCIA_NASCITA, PA.COD_STATO_NASCITA,
          TS2.DESCR_STATO AS DESCR_STATO_NASCITA, PA.TELEFONO, PA.CELLULARE, PA.E_MAIL, PA.EMAIL_SECONDARIA, PA.ID_UTENTE, PA.DATA_NASCITA,
          PA.LUOGO_NASCITA, PA.SESSO, PA.STATO_CIVILE, TTS.DESCR_TITOLO_DI_STUDIO, PA.CODICE_FISCALE, PA.ID_TIPO_RAPPORTO,
          PTR.DESCR_TIPO_RAPPORTO, PA.PART_TIME, PA.DATA_ASSUNZIONE, PA.DATA_CESSAZIONE, PA.DATA_SCADENZA_PROVA, PA.COSTO_ORARIO,
          PA.ADDEBITO_ORARIO, PA.NOTE_TXT, PA.NOTE, NU.DESCR_UTENTE, PA.PROF_ID, NR.DESCR_REPARTO,
          PA.ID_TITOLO_DI_STUDIO, PA.TELEFONO_AZ, PA.CELLULARE_AZ,
          TP.DESCR_PROVINCIA AS DESCR_PROVINCIA, TPN.DESCR_PROVINCIA AS DESCR_PROVINCIA_NASCITA,
          ISNULL(PA.COGNOME, '') + ' ' + ISNULL(PA.NOME, '') AS NOME_COMPLETO,
          dbo.sf_ComponiIndirizzo(PA.CAP, PA.COMUNE, PA.COD_PROVINCIA, '', 0, 0) AS COMUNE_COMPLETO,
          PA.NOTE AS NOTE_COMPLETE,
          CASE PA.STATO WHEN 1 THEN 'Attivo' WHEN 2 THEN 'Licenz/chiuso' WHEN 3 THEN 'Potenziale' ELSE '' END AS DESCR_STATO,
          CASE PA.SESSO WHEN 'M' THEN 'Maschio' WHEN 'F' THEN 'Femmina' ELSE '' END AS DESCR_SESSO,
          CASE PA.STATO_CIVILE WHEN 1 THEN 'Celibe' WHEN 2 THEN 'Coniugato' WHEN 3 THEN 'Vedovo'
               WHEN 4 THEN 'Separato/a legalmente' WHEN 5 THEN 'Divorziato' WHEN 6 THEN 'Deceduto' ELSE '' END AS DESCR_STATO_CIVILE
        FROM PER_ANAGRAFICA PA
          LEFT OUTER JOIN PER_TIPI_RAPPORTO PTR ON PTR.ID_TIPO_RAPPORTO = PA.ID_TIPO_RAPPORTO
          LEFT OUTER JOIN PER_TIPI_ANAGR PTA ON PTA.ID_TIPO_ANAGR = PA.ID_TIPO_ANAGR
          LEFT OUTER JOIN TAB_STATI TS ON TS.COD_STATO = PA.COD_STATO
          LEFT OUTER JOIN TAB_STATI TS2 ON TS2.COD_STATO = PA.COD_STATO_NASCITA
          LEFT OUTER JOIN NGT_UTENTI NU ON NU.ID_UTENTE = PA.ID_UTENTE
          LEFT OUTER JOIN NGT_REPARTI NR ON NR.ID_REPARTO = NU.ID_REPARTO
          LEFT OUTER JOIN TAB_TITOLI_DI_STUDIO TTS ON TTS.ID_TITOLO_DI_STUDIO = PA.ID_TITOLO_DI_STUDIO
          LEFT OUTER JOIN TAB_PROVINCE TP ON TP.COD_PROVINCIA = PA.COD_PROVINCIA
          LEFT OUTER JOIN TAB_PROVINCE TPN ON TPN.COD_PROVINCIA = PA.COD_PROVINCIA_NASCITA
        WHERE PA.ID_DIPENDENTE = @ID";

    /// <summary>
    /// Main row for a function: id, code, description and notes.
    /// </summary>
    internal const string FunzioneMainSql = @"
        SELECT DISTINCT MF.ID_FUNZIONE AS ID_FUNZIONE, MF.COD_FUNZIONE AS COD_FUNZIONE,
          MF.DESCR_FUNZIONE AS DESCR_FUNZIONE, MF.NOTE AS NOTE
        FROM MSQ_FUNZIONI MF
        WHERE MF.ID_FUNZIONE = @ID";

    /// <summary>
    /// Main row for an article. Status and internal/external labels come from parameters (see
    /// Labels), so the caller must supply them. Codes outside the CASE lists give NULL because
    /// there is no ELSE.
    /// </summary>
    internal const string ArticoloMainSql = @"
        SELECT DISTINCT
          AAA.ID_ARTICOLO AS ID_ARTICOLO, AAA.COD_ARTICOLO AS COD_ARTICOLO,
          CASE AAA.STATO WHEN 'A' THEN @ATTIVO WHEN 'O' THEN @OBSOLETO WHEN 'N' THEN @NON_DISPONIBILE WHEN 'P' THEN @POTENZIALE END AS DESCR_STATO_ARTICOLO,
          CASE AAA.INTERNAL_EXTERNAL WHEN 1 THEN @AZIENDALE WHEN 2 THEN @CONCORRENZA END AS AZIENDALE_CONCORRENZA,
          AAA.DESCR_ARTICOLO AS DESCR_ARTICOLO, AAA.DATA_INS AS DATA_INS, AM.DESCRIZIONE AS DESCR_MARCHE,
          VGA.RAGIONE_SOCIALE AS DESCR_PRODUTTORE, ATA.DESCR_TIPO_ARTICOLO AS DESCR_TIPO_ARTICOLO,
          ACM.DESCR_CATEGORIA_MERCE AS DESCR_CATEGORIA_MERCE, AF.DESCRIZIONE AS DESCR_FAMIGLIA,
          AA1.COD_ARTICOLO + ' ' + AA1.DESCR_ARTICOLO AS DESCR_CORR_ART, CAST(AAA.NOTE AS NVARCHAR(MAX)) AS NOTE
        FROM ART_ANAGRAFICA AAA
          LEFT OUTER JOIN GCF_ANAGRAFICA VGA ON AAA.ID_PRODUTTORE = VGA.ID_CONTO
          LEFT OUTER JOIN ART_ANAGRAFICA AA1 ON AAA.ID_CORRISPONDENTE_ART = AA1.ID_ARTICOLO
          LEFT OUTER JOIN ART_MARCHE AM ON AAA.ID_MARCHE = AM.ID_MARCHE
          LEFT OUTER JOIN ART_FAMIGLIE AF ON AAA.ID_FAMIGLIE = AF.ID_FAMIGLIE
          LEFT OUTER JOIN ART_TIPI_ARTICOLO ATA ON ATA.ID_TIPO_ARTICOLO = AAA.ID_TIPO_ARTICOLO
          LEFT OUTER JOIN ART_CATEGORIE_MERCE ACM ON ACM.ID_CATEGORIA_MERCE = AAA.ID_CATEGORIA_MERCE
        WHERE AAA.ID_ARTICOLO = @ID";

    /// <summary>
    /// Main row for an event. Status labels come from parameters. DESCR_CLASSE and DESCR_DIP_AVVIO
    /// are joined with +, so under SQL Server's default null handling one missing part makes the
    /// whole value NULL. The INNER JOIN on the typology drops events with no matching typology.
    /// </summary>
    internal const string EventoMainSql = @"
        SELECT DISTINCT
          ETE.ID_EVENTO AS NUMERO_EVENTO, ETE.NRO_EVENTO AS RIF_EVENTO, ETE.DATA_EVENTO AS DATA_EVENTO, ETE.DATA_CREAZIONE AS DATA_CREAZIONE,
          CASE ETE.ID_STATO_EVENTO WHEN 1 THEN @IMMESSO WHEN 2 THEN @IN_ANALISI WHEN 3 THEN @IN_ATTUAZIONE WHEN 9 THEN @CHIUSO END AS DESCR_STATO_EVENTO,
          EC.DESCR_CLASSE + ' ' + EC.DESCR_AMBITO + ' ' + EA.DESCR_AMBITO AS DESCR_CLASSE, NU2.DESCR_UTENTE AS DESCR_UTENTE_RESP,
          ETI.DESCR_TIPOLOGIA AS DESCR_TIPOLOGIA, PA1.NOME + ' ' + PA1.COGNOME AS DESCR_DIP_AVVIO, NU1.DESCR_UTENTE AS DESCR_UTENTE_INS,
          NU3.DESCR_UTENTE AS DESCR_UTENTE_CHIUS, ETE.DATA_CHIUSURA AS DATA_CHIUSURA, EGE.DESCR_GRAVITA AS DESCR_GRAVITA, ETE.LOTTO AS LOTTO,
          ETE.QTA_ARTICOLO AS QTA_ARTICOLO, CAST(ETE.DESCR_EVENTO AS NVARCHAR(MAX)) AS DESCR_EVENTO, ETE.DESCR_TITOLO AS DESCR_TITOLO
        FROM EVA_TESTATA_EVENTO ETE
          INNER JOIN EVA_TIPOLOGIE_EVENTO ETI ON ETI.ID_TIPOLOGIA = ETE.ID_TIPOLOGIA
          LEFT OUTER JOIN EVA_CLASSI_EVENTO EC ON EC.ID_CLASSE = ETE.ID_CLASSE
          LEFT OUTER JOIN EVA_AMBITI_EVENTO EA ON EA.ID_AMBITO = ETE.ID_AMBITO
          LEFT OUTER JOIN PER_ANAGRAFICA PA1 ON PA1.ID_DIPENDENTE = ETE.ID_DIP_AVVIO
          LEFT OUTER JOIN NGT_UTENTI NU1 ON NU1.ID_UTENTE = ETE.ID_UTENTE_INS
          LEFT OUTER JOIN NGT_UTENTI NU2 ON NU2.ID_UTENTE = ETE.ID_UTENTE_RESP
          LEFT OUTER JOIN NGT_UTENTI NU3 ON NU3.ID_UTENTE = ETE.ID_UTENTE_CHIUS
          LEFT OUTER JOIN EVA_GRAVITA_EVENTO EGE ON EGE.ID_GRAVITA = ETE.ID_GRAVITA
        WHERE ETE.ID_EVENTO = @ID";

    /// <summary>
    /// Main row for a project. ID_RESPONSABILE is also returned as ID_RESPONSABILE_ORIGINAL, and a
    /// missing priority becomes 0. Load reads ID_CONTO and ID_ARTICOLO from this row to fetch the
    /// client and article cdata.
    /// </summary>
    internal const string ProgettoMainSql = @"
        SELECT PP.ID_PROGETTO, PP.ID_PROGETTO_PADRE, PP.ID_TIPO_PROGETTO, PP.ID_RESPONSABILE, PP.ID_RESPONSABILE AS ID_RESPONSABILE_ORIGINAL,
          PP.ID_CONTO, PP.ID_ARTICOLO, PP.COD_PROGETTO, PP.DESCR_PROGETTO, PP.DATA_INIZIO, PP.DATA_FINE, PP.ID_CARTELLA_DOC,
          ISNULL(PP.ID_TIPO_PRIORITA, 0) AS ID_TIPO_PRIORITA, PTPA.COD_DESCR_PRIORITA, PTPA.DESCR_PRIORITA, PP.DATA_INIZIO_PREV,
          PP.DATA_FINE_PREV, PP.CARTELLA_ESTERNA, dbo.sf_CreaPathCartella(PP.ID_CARTELLA_DOC) AS DESCR_CARTELLA, PP.NOTE, PP.NOTE_TXT,
          PP.PROGETTO_TIPO, PTP.DESCR_TIPO_PROGETTO, PTP.CLIENTE, PTP.ARTICOLO, PTP.VIS_REQUISITI, PTP.VIS_INTERFACCE, PTP.VIS_FASI,
          PTP.VIS_EVENTI, PTP.VIS_ATTIVITA, PTP.VIS_COSTI, PTP.VIS_DOCUMENTI, GCF.RAGIONE_SOCIALE AS DESCR_CLIENTE,
          AA.COD_ARTICOLO + ' ' + AA.DESCR_ARTICOLO AS DESCR_ARTICOLO, VUD.DESCR_UTENTE AS DESCR_RESPONSABILE, VUD.ID_DIPENDENTE, PP.PROF_ID,
          PP.NOTE AS NOTE_PROGETTO
        FROM PRG_PROGETTI PP
          INNER JOIN PRG_TIPI_PROGETTO PTP ON PTP.ID_TIPO_PROGETTO = PP.ID_TIPO_PROGETTO
          LEFT OUTER JOIN PRG_TIPI_PRIORITA PTPA ON PP.ID_TIPO_PRIORITA = PTPA.ID_TIPO_PRIORITA
          LEFT OUTER JOIN GCF_ANAGRAFICA GCF ON GCF.ID_CONTO = PP.ID_CONTO
          LEFT OUTER JOIN ART_ANAGRAFICA AA ON AA.ID_ARTICOLO = PP.ID_ARTICOLO
          LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_UTENTE = PP.ID_RESPONSABILE
        WHERE PP.ID_PROGETTO = @ID";

    internal const string ProgettoCliArtSql = @"
        SELECT GA1.ID_CONTO AS ID_CONTO, GA1.COD_CONTO AS COD_CONTO, GTC1.DESCR_TIPO_CONTO AS DESCR_TIPO_CONTO, GSC1.DESCR_STATO_CONTO AS DESCR_STATO,
          GA1.DATA_CHIUSURA AS DATA_CHIUSURA, GA1.RAGIONE_SOCIALE AS DESCR_CONTO, GA1.RAGIONE_SOCIALE AS RAGIONE_SOCIALE, GA1.INDIRIZZO AS INDIRIZZO,
          GA1.CAP AS CAP, GA1.COMUNE AS COMUNE, GA1.TELEFONO AS TELEFONO, GA1.FAX AS FAX, GA1.TELEX AS TELEX, GA1.CELLULARE AS CELLULARE,
          GA1.E_MAIL AS E_MAIL, GA1.INTERNET AS INTERNET, GA1.TIPO_PERSONA AS TIPO_PERSONA, GA1.PARTITA_IVA AS PARTITA_IVA,
          GA1.CODICE_FISCALE AS CODICE_FISCALE, GA1.COD_PROVINCIA AS COD_PROVINCIA, GA1.CONTATTO_PRINCIPALE AS CONTATTO_PRINCIPALE,
          TP1.DESCR_PROVINCIA AS DESCR_PROVINCIA, GA1.COD_STATO AS COD_STATO, TS1.DESCR_STATO AS STATO, GA1.NOTE AS NOTE_CLIFOR,
          AAA.ID_ARTICOLO AS ID_ARTICOLO, AAA.COD_ARTICOLO AS COD_ARTICOLO,
          CASE AAA.STATO WHEN 'A' THEN @ATTIVO WHEN 'O' THEN @OBSOLETO WHEN 'N' THEN @NON_DISPONIBILE WHEN 'P' THEN @POTENZIALE END AS DESCR_STATO_ARTICOLO,
          CASE AAA.INTERNAL_EXTERNAL WHEN 1 THEN @AZIENDALE WHEN 2 THEN @CONCORRENZA END AS AZIENDALE_CONCORRENZA,
          AAA.DESCR_ARTICOLO AS DESCR_ARTICOLO, AAA.DATA_INS AS DATA_INS,
          AM.DESCRIZIONE AS DESCR_MARCHE, VGA.RAGIONE_SOCIALE AS DESCR_PRODUTTORE, ATA.DESCR_TIPO_ARTICOLO AS DESCR_TIPO_ARTICOLO,
          ACM.DESCR_CATEGORIA_MERCE AS DESCR_CATEGORIA_MERCE, AF.DESCRIZIONE AS DESCR_FAMIGLIA,
          AA1.COD_ARTICOLO + ' ' + AA1.DESCR_ARTICOLO AS DESCR_CORR_ART, CAST(AAA.NOTE AS NVARCHAR(MAX)) AS NOTE,
          GA1.NOTE AS NOTE_COMPLETE
        FROM PRG_PROGETTI PP
          LEFT OUTER JOIN GCF_ANAGRAFICA GA1 ON (GA1.ID_CONTO = PP.ID_CONTO AND @CAN_CLIFOR = 1)
          LEFT OUTER JOIN GCF_TIPI_CONTO GTC1 ON (GTC1.ID_TIPI_CLIFOR = GA1.ID_TIPO_CONTO)
          LEFT OUTER JOIN GCF_STATI_CONTO GSC1 ON (GSC1.STATO_CONTO = GA1.STATO_CONTO)
          LEFT OUTER JOIN TAB_STATI TS1 ON (TS1.COD_STATO = GA1.COD_STATO)
          LEFT OUTER JOIN TAB_PROVINCE TP1 ON (TP1.COD_PROVINCIA = GA1.COD_PROVINCIA)
          LEFT OUTER JOIN ART_ANAGRAFICA AAA ON AAA.ID_ARTICOLO = PP.ID_ARTICOLO AND @CAN_ARTICOLI = 1
          LEFT OUTER JOIN GCF_ANAGRAFICA VGA ON AAA.ID_PRODUTTORE = VGA.ID_CONTO
          LEFT OUTER JOIN ART_ANAGRAFICA AA1 ON AAA.ID_CORRISPONDENTE_ART = AA1.ID_ARTICOLO
          LEFT OUTER JOIN ART_MARCHE AM ON AAA.ID_MARCHE = AM.ID_MARCHE
          LEFT OUTER JOIN ART_FAMIGLIE AF ON AAA.ID_FAMIGLIE = AF.ID_FAMIGLIE
          LEFT OUTER JOIN ART_TIPI_ARTICOLO ATA ON ATA.ID_TIPO_ARTICOLO = AAA.ID_TIPO_ARTICOLO
          LEFT OUTER JOIN ART_CATEGORIE_MERCE ACM ON ACM.ID_CATEGORIA_MERCE = AAA.ID_CATEGORIA_MERCE
        WHERE PP.ID_PROGETTO = @ID";

    internal const string CespiteMainSql = @"
        SELECT DISTINCT
          CA.ID_CESPITE, CA.ID_CESPITE_PADRE, CA.COD_CESPITE, CA.DESCR_CESPITE, CA.IMMATERIALE, CA.DATA_ACQUISTO, CA.DATA_ENTRATA_FUNZIONE,
          CA.DATA_DISMISSIONE, CA.BENE_USATO, CA.ID_UBICAZIONE, CA.NRO_IDENTIFICAZIONE, CA.MARCA, CA.MODELLO, CA.MARCATURA_CE,
          CA.ANNO_COSTRUZIONE, CA.MATRICOLA_COSTRUTTORE, CA.COSTRUTTORE, CA.ID_CONTO_FORNITORE,
          CA.ID_TIPO_CESPITE, CTCS.ID_TIPO_CESPITE AS MAIN_TIPO,
          CA.ID_STATO_CESPITE, CA.ID_CONTO_PROPRIETA, CA.ID_RESPONSABILE, CA.DATA_SCAD_GARANZIA, CA.NOTE, CA.CAMPO_MISURA, CA.CRITERI_ACC,
          CA.RISOLUZIONE, CA.ID_USO_STRUMENTO,
          VUD.DESCR_DIPENDENTE AS DESCR_RESPONSABILE, CTS.DESCR_STATO_CESPITE, GCF1.RAGIONE_SOCIALE AS PROPRIETARIO, GCF2.RAGIONE_SOCIALE AS FORNITORE,
          CTU.DESCR_UBICAZIONE AS DESCR_UBICAZIONE_STATIC, CA.TAGAPPSYNC,
          CA.ID_REFERENTE, CA.TAGAPPDOCSYNC, ISNULL(CP.M, 'N') AS CAN_MODIFY,
          NU.DESCR_UTENTE AS DESCR_REFERENTE, CA.PROF_ID, CA.ID_TEMPLATE, CA.ISLOCKED, CA.NOTE_TXT,
          CUS.DESCR_USO_STRUMENTO AS DESCR_USO_STRUMENTO, CTU.DESCR_UBICAZIONE AS DESCR_UBICAZIONE,
          CTCS.DESCR_TIPO_CESPITE AS DESCR_TIPO_CESPITE,
          CASE WHEN CA.ID_CESPITE_PADRE IS NULL AND CA.ISLOCKED = 'Y' THEN LTRIM(RTRIM(ISNULL(CTCS.DESCR_TIPO_CESPITE, ''))) + ' Container' ELSE '' END AS CESPITE,
          'Scheda ' + ISNULL(CTCS.DESCR_TIPO_CESPITE, '') AS DESCR_TIPO_CESPITE_CAP
        FROM CES_ANAGRAFICA CA
          INNER JOIN CES_TAB_STATI CTS ON CTS.ID_STATO_CESPITE = CA.ID_STATO_CESPITE
          LEFT OUTER JOIN CES_TIPI_CESPITE CTCS ON CA.ID_TIPO_CESPITE = CTCS.ID_TIPI_INFRSTR
          LEFT OUTER JOIN CES_TAB_UBICAZIONI CTU ON CTU.ID_UBICAZIONE = CA.ID_UBICAZIONE
          LEFT OUTER JOIN CES_PERMESSI CP ON CP.ID_CESPITE = CA.ID_CESPITE AND CP.ID_UTENTE = @ID_UTENTE
          LEFT OUTER JOIN CES_TAB_USO_STRUMENTI CUS ON CUS.ID_USO_STRUMENTO = CA.ID_USO_STRUMENTO
          LEFT OUTER JOIN GCF_ANAGRAFICA GCF1 ON GCF1.ID_CONTO = CA.ID_CONTO_PROPRIETA
          LEFT OUTER JOIN GCF_ANAGRAFICA GCF2 ON GCF2.ID_CONTO = CA.ID_CONTO_FORNITORE
          LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = CA.ID_RESPONSABILE
          LEFT OUTER JOIN NGT_UTENTI NU ON NU.ID_UTENTE = CA.ID_REFERENTE
        WHERE CA.ID_CESPITE = @ID";

    /// <summary>
    /// Lists the modules Load accepts. Any other code makes Load throw before a connection is
    /// created.
    /// </summary>
    public static bool Supports(int kord) =>
        kord is Articoli or Clifor or Funzioni or Personale or Eventi or AltreAnagrafiche or Progetti;

    public ModelloTagDataLoader(IDbConnectionFactory db) => _db = db;

    /// <summary>Dati d'ambiente: utente corrente, ditta, data, nome file.</summary>
    public ModelloTagEnvironment LoadEnvironment(int userId, DateTime now, string nomeFile)
    {
        // The connection is not opened here; Dapper opens and closes a closed connection around
        // each query.
        using var conn = _db.Create();
        // One row for the user: name, department and the e-mail of the first employee linked to
        // that user id. With no matching user, QueryFirstOrDefault returns a default tuple, so all
        // three values are null.
        var u = conn.QueryFirstOrDefault<(string? DescrUtente, string? DescrReparto, string? EMail)>(@"
            SELECT NU.DESCR_UTENTE, NR.DESCR_REPARTO,
                   (SELECT TOP 1 PA.E_MAIL FROM PER_ANAGRAFICA PA WHERE PA.ID_UTENTE = NU.ID_UTENTE)
            FROM NGT_UTENTI NU LEFT OUTER JOIN NGT_REPARTI NR ON NU.ID_REPARTO = NR.ID_REPARTO
            WHERE NU.ID_UTENTE = @userId", new { userId });
        // Company descriptions and e-mail come from the first row of the parameters table. An
        // empty table likewise gives nulls.
        var d = conn.QueryFirstOrDefault<(string? D1, string? D2, string? D3, string? Em)>(
            "SELECT TOP 1 DESCR_DITTA_1, DESCR_DITTA_2, DESCR_DITTA_3, E_MAIL FROM TAB_PARAMETRI_1");
        // Time and file name are passed through unchanged; only the user and company fields come
        // from the database.
        return new ModelloTagEnvironment
        {
            Now = now, Autore = u.DescrUtente, DescrReparto = u.DescrReparto, EmailUser = u.EMail,
            DescrDitta1 = d.D1, DescrDitta2 = d.D2, DescrDitta3 = d.D3, EmailDitta = d.Em, NomeFile = nomeFile,
        };
    }

    /// <summary>Riferimenti candidati (FROM EVA_REFERENCES) del record.</summary>
    public IReadOnlyList<ModelloRefCandidate> Candidates(int kord, int recordId)
    {
        // For events only, references flagged IS_MODELLO other than 'N' are left out of the
        // candidates.
        var extra = kord == Eventi ? " AND ER.IS_MODELLO = 'N'" : "";
        // Dapper opens and closes this connection around the single query.
        using var conn = _db.Create();
        // ER.ID_EVENTO holds the owning record id and is paired with MODULE_KORD_ID, so the same
        // table serves every module. RefValue is chosen per target KORD_APP, and a code not listed
        // gives NULL. ContattoName is '' when the type is not common; otherwise it is the active
        // contact's name, or NULL if that contact is inactive or missing. Event references to rows
        // that are not visible are filtered out by RefNotHiddenEvento.
        return conn.Query<ModelloRefCandidate>($@"
            SELECT ER.ID_EVA_REFERENCES AS IdRef, ERT.KORD_APP AS KordApp, ISNULL(ER.ID_FOR_ALL, 0) AS IdForAll,
                   ER.ID_CONTATTO AS IdContatto, ERT.REF_NAME AS RefName,
                   CASE
                    WHEN ERT.KORD_APP = 5 THEN (SELECT RAGIONE_SOCIALE FROM GCF_ANAGRAFICA WHERE ID_CONTO = ER.ID_FOR_ALL)
                    WHEN ERT.KORD_APP = 7 THEN (SELECT NOME + ' ' + COGNOME FROM PER_ANAGRAFICA WHERE ID_DIPENDENTE = ER.ID_FOR_ALL)
                    WHEN ERT.KORD_APP = 22 THEN (SELECT COD_CESPITE + ' ' + DESCR_CESPITE FROM CES_ANAGRAFICA WHERE ID_CESPITE = ER.ID_FOR_ALL)
                    WHEN ERT.KORD_APP = 4 THEN (SELECT COD_ARTICOLO + ' ' + DESCR_ARTICOLO FROM ART_ANAGRAFICA WHERE ID_ARTICOLO = ER.ID_FOR_ALL)
                    WHEN ERT.KORD_APP = 46 THEN (SELECT NOME + ' ' + COGNOME FROM CIT_ANAGRAFICA WHERE ID_CITTADINI = ER.ID_FOR_ALL)
                    WHEN ERT.KORD_APP = 6 THEN (SELECT DESCR_FUNZIONE FROM MSQ_FUNZIONI WHERE ID_FUNZIONE = ER.ID_FOR_ALL)
                    WHEN ERT.KORD_APP = 38 THEN (SELECT COD_PROGETTO + ' - ' + DESCR_PROGETTO FROM PRG_PROGETTI WHERE ID_PROGETTO = ER.ID_FOR_ALL)
                    WHEN ERT.KORD_APP = 14 THEN (SELECT CONVERT(VARCHAR(10), ID_EVENTO) + ' - ' + NRO_EVENTO + ' - '
                        + ISNULL(DESCR_TITOLO, '') FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO = ER.ID_FOR_ALL)
                   END AS RefValue,
                   CASE WHEN ERT.IS_COMMON IS NULL THEN ''
                        ELSE (SELECT ISNULL(COGNOME, '') + ' ' + ISNULL(NOME, '') FROM GCF_CONTATTI
                              WHERE ATTIVO = 'Y' AND ID_CONTATTO = ER.ID_CONTATTO) END AS ContattoName
            FROM EVA_REFERENCES ER
              INNER JOIN EVA_REFERENCE_TYPES ERT ON ER.ID_EVA_REFERENCE_TYPES = ERT.ID_EVA_REFERENCE_TYPES
            WHERE ER.ID_EVENTO = @recordId AND ERT.MODULE_KORD_ID = @kord AND ERT.ATTIVO = 'Y'{extra}
              AND {RefNotHiddenEvento}
            ORDER BY ERT.KORD_APP, ER.ID_EVA_REFERENCES", new { recordId, kord }).ToList();
    }

    /// <summary>
    /// Dataset del render: dataset principale, cdata e riferimenti secondo il modulo, poi le
    /// estrazioni DatiP degli oggetti riferiti e infine le descrizioni dei riferimenti.
    /// </summary>
    public IReadOnlyList<ModelloTagDataset> Load(int kord, int recordId, ModelloUniqueRef u, int userId,
        ModelloTagAccess access, IReadOnlyList<CdataSection> ownCdata)
    {
        // Checked first, so the default switch branch below only ever sees AltreAnagrafiche as its
        // remaining case.
        if (!Supports(kord))
            throw new ArgumentOutOfRangeException(nameof(kord));
        // From here on u is the value returned by Readable for the caller's read checks. RefParams
        // and the DatiP loop both use this replaced value.
        u = u.Readable(access.CanRead);
        using var conn = _db.Create();
        // Opened once so that all the readers and queries below run on the same open connection.
        conn.Open();
        // The order of entries is the output contract. Each module always adds the same number of
        // datasets, and absent parts are filled with empty datasets.
        var results = new List<ModelloTagDataset>();

        switch (kord)
        {
            // Events add 3 datasets here: main row, combined reference row, own cdata.
            case Eventi:
                // The event query takes its status labels inline; the other label parameters are
                // not needed by this SQL.
                results.Add(ReadOne(conn, EventoMainSql, new
                {
                    ID = recordId,
                    IMMESSO = "Immesso", IN_ANALISI = "In analisi", IN_ATTUAZIONE = "In attuazione", CHIUSO = "Chiuso",
                }));
                // eventi: true picks the NOTE/DESCR_EVENTO columns and leaves out NOTE_F (see
                // ReferenceSql).
                results.Add(ReadOne(conn, ReferenceSql(eventi: true), RefParams(recordId, u)));
                results.Add(ModelloCdataDataset.From(ownCdata));
                break;
            // Projects add 7 datasets here, starting with an empty placeholder so the main row is
            // second.
            case Progetti:
                results.Add(ModelloTagDataset.Empty);
                // Kept in a local because its ID_CONTO and ID_ARTICOLO drive the client and
                // article cdata below.
                var progetto = ReadOne(conn, ProgettoMainSql, new { ID = recordId });
                results.Add(progetto);
                results.Add(ModelloCdataDataset.From(ownCdata));
                // Each read right is checked once and then used both for the SQL flags and for the
                // cdata loads.
                var canCli = access.CanRead(Clifor);
                var canArt = access.CanRead(Articoli);
                // Merge combines the id and flags with every status label, because the article
                // CASE in this SQL refers to them.
                results.Add(ReadOne(conn, ProgettoCliArtSql,
                    Merge(new { ID = recordId, CAN_CLIFOR = canCli ? 1 : 0, CAN_ARTICOLI = canArt ? 1 : 0 }, Labels)));
                // Both are null when the project row is missing or the column is NULL, and then
                // the matching cdata slot gets Empty.
                var cid = IntOf(progetto, "ID_CONTO");
                var art = IntOf(progetto, "ID_ARTICOLO");
                // filterTipo: false reads every active section of the client module regardless of
                // the account's type. Columns are suffixed "_C" to avoid clashing with the
                // project's own tags. For example, ID_CONTO 0 or no read right gives Empty.
                results.Add(canCli && cid is > 0 ? RefCdata(conn, Clifor, cid!.Value, userId, access.HasDatiP(Clifor), "_C", filterTipo: false) : ModelloTagDataset.Empty);
                // Same as the client case, for the project's article, with suffix "_A".
                results.Add(canArt && art is > 0 ? RefCdata(conn, Articoli, art!.Value, userId, access.HasDatiP(Articoli), "_A", filterTipo: false) : ModelloTagDataset.Empty);
                // Combined reference row, built from the ids in u.
                results.Add(ReadOne(conn, ReferenceSql(eventi: false), RefParams(recordId, u)));
                break;
            // Clifor, Personale, Funzioni, Articoli and AltreAnagrafiche add 3 datasets: main row,
            // own cdata, reference row.
            default:
                // The fallback arm is reached only for AltreAnagrafiche. Its query also needs the
                // user id for the permission join.
                results.Add(kord switch
                {
                    Clifor => ReadOne(conn, CliforMainSql, new { ID = recordId }),
                    Personale => ReadOne(conn, PersonaleMainSql, new { ID = recordId }),
                    Funzioni => ReadOne(conn, FunzioneMainSql, new { ID = recordId }),
                    Articoli => ReadOne(conn, ArticoloMainSql, Merge(new { ID = recordId }, Labels)),
                    _ => ReadOne(conn, CespiteMainSql, new { ID = recordId, ID_UTENTE = userId }),
                });
                // Own cdata is supplied by the caller and not read here, so it needs no
                // connection.
                results.Add(ModelloCdataDataset.From(ownCdata));
                results.Add(ReadOne(conn, ReferenceSql(eventi: false), RefParams(recordId, u)));
                break;
        }

        // Estrazioni sezioni DatiP in ordine fisso: Cli(5)/Func(6)/Pers(7)/AltreAnag(22)/Prog(38)/Art(4)/Event(14).
        foreach (var (k, pfx) in new[] { (Clifor, "_DP_C"), (Funzioni, "_DP_F"), (Personale, "_DP_D"), (AltreAnagrafiche, "_DP_I"), (Progetti, "_DP_P"), (Articoli, "_DP_A"), (Eventi, "_DP_E") })
            results.Add(RefCdata(conn, k, u.IdFor(k), userId, access.HasDatiP(k), pfx, filterTipo: true));
        // The last entry holds the RIFERIMENTI and EVENTI_COLLEGATI texts. In total an event or a
        // default module gives 11 datasets and a project gives 15.
        results.Add(RiferimentiDataset(conn, kord, recordId));
        return results;
    }

    /// <summary>
    /// Parameters for ReferenceSql: one id per referenced module taken from u, plus every label
    /// that the article and event CASE expressions in that SQL need. An id that is null matches no
    /// row in its join, so that module's columns come back NULL.
    /// </summary>
    private static object RefParams(int recordId, ModelloUniqueRef u) => new
    {
        ID = recordId, ID_EVENTO = u.IdEvento, ID_CESPITE = u.IdCespite, ID_PROGETTO = u.IdProgetto,
        ID_ARTICOLO = u.IdArticolo, ID_CONTO_CLIENTE = u.IdConto, ID_CONTATTO_CLIENTE = u.IdContatto, ID_DIPENDENTE = u.IdDipendente,
        ID_FUNZIONE = u.IdFunzione, ID_CITTADINI = u.IdCittadini,
        IMMESSO = "Immesso", IN_ANALISI = "In analisi", IN_ATTUAZIONE = "In attuazione", CHIUSO = "Chiuso",
        ATTIVO = "Attivo", OBSOLETO = "Obsoleto", NON_DISPONIBILE = "Non disponibile", POTENZIALE = "Potenziale",
        AZIENDALE = "Aziendale", CONCORRENZA = "Concorrenza",
    };

    /// <summary>Unisce due oggetti anonimi in DynamicParameters.</summary>
    private static DynamicParameters Merge(object a, object b)
    {
        // Properties of the first object become parameters. AddDynamicParams then adds those of
        // the second, so both sets reach the query.
        var p = new DynamicParameters(a);
        p.AddDynamicParams(b);
        return p;
    }

    /// <summary>
    /// Reads a column of a loaded row as an int. It returns null when the dataset has no row, the
    /// column is absent, or the value is null or DBNull.
    /// </summary>
    private static int? IntOf(ModelloTagDataset ds, string name)
    {
        var v = ds.Row?.FirstOrDefault(c => c.Name == name)?.Value;
        // InvariantCulture keeps conversion of string values independent of the server locale; for
        // example a long 42 becomes 42.
        return v is null or DBNull ? null : Convert.ToInt32(v, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Esegue una query e restituisce la prima riga, segnando le colonne a capienza illimitata
    /// secondo lo schema del result set.
    /// </summary>
    private static ModelloTagDataset ReadOne(System.Data.IDbConnection conn, string sql, object? param)
    {
        // Disposed on return, so the reader is closed before the next query on the same
        // connection.
        using var reader = conn.ExecuteReader(sql, param);
        // No row gives the shared empty dataset. Only the first row is read, and any further rows
        // are ignored.
        if (!reader.Read())
            return ModelloTagDataset.Empty;
        // Schema rows are taken in field order and matched to fields by index.
        var schema = reader.GetSchemaTable();
        var cols = new List<ModelloTagColumn>(reader.FieldCount);
        for (var i = 0; i < reader.FieldCount; i++)
        {
            // Defaults to bounded, which is what happens when there is no schema table or no
            // schema row for this index.
            var unbounded = false;
            if (schema != null && i < schema.Rows.Count)
            {
                var row = schema.Rows[i];
                // ColumnSize may come back boxed as int or long depending on the provider. Any
                // other value counts as 0, which is bounded.
                var size = row["ColumnSize"] is int s ? s : row["ColumnSize"] is long sl ? sl : 0L;
                // DataTypeName is read only when the schema table has that column; otherwise the
                // name is "".
                var typeName = (row.Table.Columns.Contains("DataTypeName") ? row["DataTypeName"] as string : null) ?? "";
                // The threshold 1073741823 also covers larger sizes such as int.MaxValue. text and
                // ntext are unbounded whatever their reported size.
                unbounded = size >= 1073741823L || typeName is "ntext" or "text"; // (max)/memo: capienza illimitata
            }
            // The name comes from the SQL alias, so changing an alias renames the template tag.
            // DBNull is stored as null.
            cols.Add(new ModelloTagColumn(reader.GetName(i), reader.IsDBNull(i) ? null : reader.GetValue(i), unbounded));
        }
        return new ModelloTagDataset(cols);
    }

    /// <summary>
    /// Turns one record's cdata into columns named field name plus suffix. hasDatiP decides whether
    /// permission rows are needed, and filterTipo limits sections to the record's type.
    /// </summary>
    private static ModelloTagDataset RefCdata(System.Data.IDbConnection conn, int kord, int recordId, int userId,
        bool hasDatiP, string suffix, bool filterTipo)
    {
        // A missing or non-positive id gives an empty column list without querying. This is the
        // case for modules the Readable step left without an id.
        if (recordId <= 0)
            return new ModelloTagDataset(Array.Empty<ModelloTagColumn>());
        // The type lookup costs one extra query and runs only when sections are filtered by type.
        var tipo = filterTipo ? ModuleTipo(conn, kord, recordId) : 0;
        // IS_DATIP 1 lets every active section through. 2 keeps only sections that have a
        // permission row for ID_UTENTE (see RefCdataSql).
        var rows = conn.Query<(string? Name, string? Value)>(RefCdataSql(filterTipo), new
        {
            KORD_APP = kord, ID_TIPO = tipo, ID_MODULE_REC_ID = recordId, IS_DATIP = hasDatiP ? 1 : 2, ID_UTENTE = userId,
        });
        var cols = new List<ModelloTagColumn>();
        // Ordinal, so tags that differ only in case are kept as separate columns.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (name, value) in rows)
        {
            // Fields with no name cannot form a tag and are skipped.
            if (string.IsNullOrEmpty(name))
                continue;
            // For example, field NOTE with suffix "_DP_C" becomes NOTE_DP_C.
            var key = name + suffix;
            // Only the first row for a key is kept. A null value becomes "", unlike ReadOne, which
            // keeps null.
            if (seen.Add(key))
                cols.Add(new ModelloTagColumn(key, value ?? ""));
        }
        // Columns keep the order the query returned them in. The query has no ORDER BY, so that
        // order is whatever the database yields.
        return new ModelloTagDataset(cols);
    }

    /// <summary>Tipo del record usato per filtrare le sezioni cdata.</summary>
    private static int ModuleTipo(System.Data.IDbConnection conn, int kord, int id) =>
        (kord switch
        {
            Articoli => "SELECT ID_TIPO_ARTICOLO FROM ART_ANAGRAFICA WHERE ID_ARTICOLO=@id",
            Clifor => "SELECT ID_TIPO_CONTO FROM GCF_ANAGRAFICA WHERE ID_CONTO=@id",
            Progetti => "SELECT ID_TIPO_PROGETTO FROM PRG_PROGETTI WHERE ID_PROGETTO=@id",
            AltreAnagrafiche => "SELECT ID_TIPO_CESPITE FROM CES_ANAGRAFICA WHERE ID_CESPITE=@id",
            Eventi => "SELECT ID_CLASSE FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO=@id",
            Funzioni => "SELECT ID_FUNZIONE FROM MSQ_FUNZIONI WHERE ID_FUNZIONE=@id",
            Personale => "SELECT ID_TIPO_ANAGR FROM PER_ANAGRAFICA WHERE ID_DIPENDENTE=@id",
            _ => null,
        }) is { } sql
            ? conn.ExecuteScalar<int?>(sql, new { id }) ?? 0
            : 0;

    /// <summary>Testo dei riferimenti del record e degli eventi collegati.</summary>
    private static ModelloTagDataset RiferimentiDataset(System.Data.IDbConnection conn, int kord, int recordId)
    {
        // Every reference of the record, with a display text per target module, ordered by type
        // id. Unlike Candidates, it does not filter on ERT.ATTIVO or IS_MODELLO, but it still
        // drops hidden events. The rows go to ModelloRiferimentiText.Riferimenti.
        var parti = conn.Query<ModelloRiferimentoRow>($@"
            SELECT ERT.ID_EVA_REFERENCE_TYPES AS IdType, ERT.REF_NAME AS RefName, CASE
             WHEN KORD_APP = 5 THEN (SELECT RAGIONE_SOCIALE FROM GCF_ANAGRAFICA WHERE ID_CONTO = ER.ID_FOR_ALL)
             WHEN KORD_APP = 7 THEN (SELECT (NOME + SPACE(1) + COGNOME) FROM PER_ANAGRAFICA WHERE ID_DIPENDENTE = ER.ID_FOR_ALL)
             WHEN KORD_APP = 22 THEN (SELECT (COD_CESPITE + SPACE(1) + DESCR_CESPITE) FROM CES_ANAGRAFICA WHERE ID_CESPITE = ER.ID_FOR_ALL)
             WHEN KORD_APP = 4 THEN (SELECT (COD_ARTICOLO + SPACE(1) + DESCR_ARTICOLO) FROM ART_ANAGRAFICA WHERE ID_ARTICOLO = ER.ID_FOR_ALL)
             WHEN KORD_APP = 46 THEN (SELECT (NOME + SPACE(1) + COGNOME) FROM CIT_ANAGRAFICA WHERE ID_CITTADINI = ER.ID_FOR_ALL)
             WHEN KORD_APP = 6 THEN (SELECT DESCR_FUNZIONE FROM MSQ_FUNZIONI WHERE ID_FUNZIONE = ER.ID_FOR_ALL)
             WHEN KORD_APP = 38 THEN (SELECT (COD_PROGETTO + ' - ' + DESCR_PROGETTO) FROM PRG_PROGETTI WHERE ID_PROGETTO = ER.ID_FOR_ALL)
             WHEN ERT.KORD_APP = 14 THEN (SELECT NRO_EVENTO + ' - ' + ISNULL(DESCR_TITOLO, '') FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO = ER.ID_FOR_ALL)
             END AS RefValue
            FROM EVA_REFERENCE_TYPES ERT INNER JOIN EVA_REFERENCES ER ON ERT.ID_EVA_REFERENCE_TYPES = ER.ID_EVA_REFERENCE_TYPES
            WHERE ER.ID_EVENTO = @recordId AND ERT.MODULE_KORD_ID = @kord AND {RefNotHiddenEvento}
            ORDER BY ERT.ID_EVA_REFERENCE_TYPES", new { recordId, kord });

        // Visible events that point to this record in one of two ways: through an event-module
        // reference whose target is this record and whose type's KORD_APP matches, or through an
        // active event cdata field of the matching cdata type whose stored value equals this
        // record id. UNION returns an event found both ways once. The list is sorted by event
        // number.
        var eventi = conn.Query<string>($@"
            SELECT EVENTI_COLLEGATI FROM (
              SELECT ETE.ID_EVENTO, ETE.NRO_EVENTO, NRO_EVENTO + ' - ' + ISNULL(DESCR_TITOLO, '') AS EVENTI_COLLEGATI
              FROM EVA_TESTATA_EVENTO ETE INNER JOIN EVA_REFERENCES ER ON ER.ID_EVENTO = ETE.ID_EVENTO
                INNER JOIN EVA_REFERENCE_TYPES ERT ON ERT.ID_EVA_REFERENCE_TYPES = ER.ID_EVA_REFERENCE_TYPES
              WHERE ER.IS_MODELLO = 'N' AND ER.ID_FOR_ALL = @recordId AND ERT.MODULE_KORD_ID = 14 AND ERT.KORD_APP = @kord AND {HiddenClass.RowVisible("ETE")}
              UNION
              SELECT ETE.ID_EVENTO, ETE.NRO_EVENTO, NRO_EVENTO + ' - ' + ISNULL(DESCR_TITOLO, '') AS EVENTI_COLLEGATI
              FROM EVA_TESTATA_EVENTO ETE INNER JOIN CDATA_MODULE_VALUES CMV ON CMV.ID_MODULE_REC_ID = ETE.ID_EVENTO
                INNER JOIN CDATA_FIELDS CF ON CMV.ID_CDATA_FLD = CF.ID_CDATA_FLD
                INNER JOIN CDATA_SECTIONS CS ON CF.ID_CDATA_SEC = CS.ID_CDATA_SEC
              WHERE CS.ATTIVO = 'Y' AND CF.ATTIVO = 'Y' AND CS.KORD_APP = 14 AND CMV.VALUE = @recordId
                AND CF.CDATA_TYPE = @ctype
                AND {HiddenClass.RowVisible("ETE")}) AS T
            ORDER BY NRO_EVENTO", new { recordId, kord, ctype = CdataModuleLabel.TypeCodeForTargetKord(kord) });

        // Always exactly two columns, whatever the queries returned.
        return new ModelloTagDataset(new[]
        {
            new ModelloTagColumn("RIFERIMENTI", ModelloRiferimentiText.Riferimenti(parti)),
            new ModelloTagColumn("EVENTI_COLLEGATI", ModelloRiferimentiText.EventiCollegati(eventi)),
        });
    }

    /// <summary>
    /// Builds a query that always starts from a one-row derived table and LEFT JOINs each
    /// referenced object by its own parameter. This yields a single row whose column groups,
    /// suffixed _C, _D, _I, _P, _A, _E and _F, are NULL wherever the id is null or not found. With
    /// DISTINCT a join that matches several rows can still produce more than one row, and ReadOne
    /// keeps only the first.
    /// </summary>
    internal static string ReferenceSql(bool eventi)
    {
        // The event variant reads the NOTE and DESCR_EVENTO columns; the other modules read the
        // _TXT columns instead.
        var notesC = eventi ? "CSA.NOTE" : "CSA.NOTE_TXT";
        var notesP = eventi ? "PPP.NOTE" : "PPP.NOTE_TXT";
        var notesA = eventi ? "AAA.NOTE" : "AAA.NOTE_TXT";
        var descrEv = eventi ? "ETE.DESCR_EVENTO" : "ETE.DESCR_EVENTO_TXT";
        // NOTE_F appears only in the non-event variant, so event templates have no NOTE_F tag.
        var noteF = eventi ? "" : ", MF.NOTE AS NOTE_F";
        // PRG_PROGETTI is joined twice on the same @ID_PROGETTO. PP feeds only DESCR_CARTELLA_P,
        // and PPP feeds the other _P columns.
        return $@"
        SELECT DISTINCT
          GA1.ID_CONTO AS ID_CONTO_C, GA1.COD_CONTO AS COD_CONTO_C, GTC1.DESCR_TIPO_CONTO AS DESCR_TIPO_CONTO_C,
          GSC1.DESCR_STATO_CONTO AS DESCR_STATO_C, GA1.DATA_CHIUSURA AS DATA_CHIUSURA_C, GA1.RAGIONE_SOCIALE AS RAGIONE_SOCIALE_C,
          GA1.INDIRIZZO AS INDIRIZZO_C, GA1.CAP AS CAP_C, GA1.COMUNE AS COMUNE_C, GA1.TELEFONO AS TELEFONO_C, GA1.FAX AS FAX_C,
          GA1.TELEX AS TELEX_C, GA1.CELLULARE AS CELLULARE_C, GA1.E_MAIL AS E_MAIL_C, GA1.INTERNET AS INTERNET_C,
          GA1.TIPO_PERSONA AS TIPO_PERSONA_C, GA1.PARTITA_IVA AS PARTITA_IVA_C, GA1.CODICE_FISCALE AS CODICE_FISCALE_C,
          GA1.COD_PROVINCIA AS COD_PROVINCIA_C, GA1.CONTATTO_PRINCIPALE AS CONTATTO_PRINCIPALE_C, TP1.DESCR_PROVINCIA AS DESCR_PROVINCIA_C,
          GA1.COD_STATO AS COD_STATO_C, TS1.DESCR_STATO AS STATO_C, GC1.COGNOME AS COGNOME_C, GC1.NOME AS NOME_C,
          dbo.sf_ComponiIndirizzo(GA1.CAP, GA1.COMUNE, GA1.COD_PROVINCIA, '', 0, 0) AS COMUNE_COMPLETO_C,
          PA.ID_DIPENDENTE AS ID_DIPENDENTE_D, PTA.DESCR_TIPO_ANAGR AS DESCR_TIPO_ANAGR_D, PA.NRO_MATRICOLA AS NRO_MATRICOLA_D,
          PA.STATO AS DESCR_STATO_D, PA.COGNOME AS COGNOME_D, PA.NOME AS NOME_D, PA.COGNOME + ' ' + PA.NOME AS NOME_COMPLETO_D,
          PA.INDIRIZZO AS INDIRIZZO_D, PA.CAP AS CAP_D, PA.COMUNE AS COMUNE_D, PA.COD_PROVINCIA AS COD_PROVINCIA_D,
          PA.TELEFONO AS TELEFONO_D, PA.CELLULARE AS CELLULARE_D, PA.E_MAIL AS E_MAIL_D, PA.DATA_NASCITA AS DATA_NASCITA_D,
          PA.LUOGO_NASCITA AS LUOGO_NASCITA_D, PA.SESSO AS SESSO_D, PA.CODICE_FISCALE AS CODICE_FISCALE_D,
          PA.ID_TIPO_RAPPORTO AS ID_TIPO_RAPPORTO_D, PA.PART_TIME AS PART_TIME_D, PA.DATA_ASSUNZIONE AS DATA_ASSUNZIONE_D,
          PA.DATA_CESSAZIONE AS DATA_CESSAZIONE_D, PA.DATA_SCADENZA_PROVA AS DATA_SCADENZA_PROVA_D,
          PTR.DESCR_TIPO_RAPPORTO AS DESCR_TIPO_RAPPORTO_D, TP.DESCR_PROVINCIA AS DESCR_PROVINCIA_D, TS.DESCR_STATO AS STATO_D,
          TS3.DESCR_STATO AS STATO_NASCITA_D,
          dbo.sf_ComponiIndirizzo(PA.CAP, PA.COMUNE, PA.COD_PROVINCIA, '', 0, 0) AS COMUNE_COMPLETO_D,
          CSA.ID_CESPITE AS ID_CESPITE_I, CSA.COD_CESPITE AS COD_CESPITE_I, CSA.DESCR_CESPITE AS DESCR_CESPITE_I,
          CTC.DESCR_TIPO_CESPITE AS DESCR_TIPO_CESPITE_I, CTS.DESCR_STATO_CESPITE AS DESCR_STATO_CESPITE_I,
          NU.DESCR_UTENTE AS DESCR_REFERENTE_I, VUD.DESCR_DIPENDENTE AS DESCR_RESPONSABILE_I, GCF1.RAGIONE_SOCIALE AS PROPRIETARIO_I,
          CTU.DESCR_UBICAZIONE AS DESCR_UBIZACIONE_I, GCF2.RAGIONE_SOCIALE AS FORNITORE_I, CSA.DATA_ACQUISTO AS DATA_ACQUISTO_I,
          CSA.DATA_ENTRATA_FUNZIONE AS DATA_ENTRATA_FUNZIONE_I, CSA.DATA_SCAD_GARANZIA AS DATA_SCAD_GARANZIA_I,
          CSA.DATA_DISMISSIONE AS DATA_DISMISSIONE_I, CAST({notesC} AS NVARCHAR(MAX)) AS NOTE_I,
          PPP.ID_PROGETTO AS ID_PROGETTO_P, PPP.COD_PROGETTO AS COD_PROGETTO_P, PPP.DESCR_PROGETTO AS DESCR_PROGETTO_P,
          PTPA.COD_DESCR_PRIORITA AS COD_DESCR_PRIORITA_P, PTPA.DESCR_PRIORITA AS DESCR_PRIORITA_P,
          VUD1.DESCR_UTENTE AS DESCR_RESPONSABILE_P, PTP.DESCR_TIPO_PROGETTO AS DESCR_TIPO_PROGETTO_P,
          GCF.RAGIONE_SOCIALE AS DESCR_CLIENTE_P, AAP.COD_ARTICOLO + ' ' + AAP.DESCR_ARTICOLO AS DESCR_ARTICOLO_P,
          dbo.sf_CreaPathCartella(PP.ID_CARTELLA_DOC) AS DESCR_CARTELLA_P, CAST({notesP} AS NVARCHAR(MAX)) AS NOTE_P,
          PPP.DATA_INIZIO_PREV AS DATA_INIZIO_PREV_P, PPP.DATA_FINE_PREV AS DATA_FINE_PREV_P, PPP.DATA_INIZIO AS DATA_INIZIO_P,
          PPP.DATA_FINE AS DATA_FINE_P,
          AAA.ID_ARTICOLO AS ID_ARTICOLO_A, AAA.COD_ARTICOLO AS COD_ARTICOLO_A,
          CASE AAA.STATO WHEN 'A' THEN @ATTIVO WHEN 'O' THEN @OBSOLETO WHEN 'N' THEN @NON_DISPONIBILE WHEN 'P' THEN @POTENZIALE END AS DESCR_STATO_ARTICOLO_A,
          CASE AAA.INTERNAL_EXTERNAL WHEN 1 THEN @AZIENDALE WHEN 2 THEN @CONCORRENZA END AS AZIENDALE_CONCORRENZA_A,
          AAA.DESCR_ARTICOLO AS DESCR_ARTICOLO_A, AAA.DATA_INS AS DATA_INS_A, AM.DESCRIZIONE AS DESCR_MARCHE_A,
          VGA.RAGIONE_SOCIALE AS DESCR_PRODUTTORE_A, ATA.DESCR_TIPO_ARTICOLO AS DESCR_TIPO_ARTICOLO_A,
          ACM.DESCR_CATEGORIA_MERCE AS DESCR_CATEGORIA_MERCE_A, AF.DESCRIZIONE AS DESCR_FAMIGLIA_A,
          AA1.COD_ARTICOLO + ' ' + AA1.DESCR_ARTICOLO AS DESCR_CORR_ART_A, CAST({notesA} AS NVARCHAR(MAX)) AS NOTE_A,
          ETE.ID_EVENTO AS NUMERO_EVENTO_E, ETE.NRO_EVENTO AS RIF_EVENTO_E, ETE.DATA_EVENTO AS DATA_EVENTO_E,
          ETE.DATA_CREAZIONE AS DATA_CREAZIONE_E,
          CASE ETE.ID_STATO_EVENTO WHEN 1 THEN @IMMESSO WHEN 2 THEN @IN_ANALISI WHEN 3 THEN @IN_ATTUAZIONE WHEN 9 THEN @CHIUSO END AS DESCR_STATO_EVENTO_E,
          EC.DESCR_CLASSE + ' ' + EC.DESCR_AMBITO + ' ' + EA.DESCR_AMBITO AS DESCR_CLASSE_E, NU2.DESCR_UTENTE AS DESCR_UTENTE_RESP_E,
          ETI.DESCR_TIPOLOGIA AS DESCR_TIPOLOGIA_E, PA1.NOME + ' ' + PA1.COGNOME AS DESCR_DIP_AVVIO_E, NU1.DESCR_UTENTE AS DESCR_UTENTE_INS_E,
          NU3.DESCR_UTENTE AS DESCR_UTENTE_CHIUS_E, ETE.DATA_CHIUSURA AS DATA_CHIUSURA_E, EGE.DESCR_GRAVITA AS DESCR_GRAVITA_E,
          ETE.LOTTO AS LOTTO_E, ETE.QTA_ARTICOLO AS QTA_ARTICOLO_E,
          CAST({descrEv} AS NVARCHAR(MAX)) AS DESCR_EVENTO_E, ETE.DESCR_TITOLO AS DESCR_TITOLO_E,
          MF.ID_FUNZIONE AS ID_FUNZIONE_F, MF.COD_FUNZIONE AS COD_FUNZIONE_F, MF.DESCR_FUNZIONE AS DESCR_FUNZIONE_F{noteF}
        FROM (SELECT 1 AS X) D
          LEFT OUTER JOIN GCF_ANAGRAFICA GA1 ON (GA1.ID_CONTO = @ID_CONTO_CLIENTE)
          LEFT OUTER JOIN GCF_TIPI_CONTO GTC1 ON (GTC1.ID_TIPI_CLIFOR = GA1.ID_TIPO_CONTO)
          LEFT OUTER JOIN GCF_STATI_CONTO GSC1 ON (GSC1.STATO_CONTO = GA1.STATO_CONTO)
          LEFT OUTER JOIN TAB_STATI TS1 ON (TS1.COD_STATO = GA1.COD_STATO)
          LEFT OUTER JOIN TAB_PROVINCE TP1 ON (TP1.COD_PROVINCIA = GA1.COD_PROVINCIA)
          LEFT OUTER JOIN GCF_CONTATTI GC1 ON (@ID_CONTATTO_CLIENTE = GC1.ID_CONTATTO)
          LEFT OUTER JOIN EVA_TESTATA_EVENTO ETE ON (ETE.ID_EVENTO = @ID_EVENTO AND {HiddenClass.RowVisible("ETE")})
          LEFT OUTER JOIN EVA_TIPOLOGIE_EVENTO ETI ON ETI.ID_TIPOLOGIA = ETE.ID_TIPOLOGIA
          LEFT OUTER JOIN EVA_CLASSI_EVENTO EC ON EC.ID_CLASSE = ETE.ID_CLASSE
          LEFT OUTER JOIN EVA_AMBITI_EVENTO EA ON EA.ID_AMBITO = ETE.ID_AMBITO
          LEFT OUTER JOIN PER_ANAGRAFICA PA1 ON PA1.ID_DIPENDENTE = ETE.ID_DIP_AVVIO
          LEFT OUTER JOIN NGT_UTENTI NU1 ON NU1.ID_UTENTE = ETE.ID_UTENTE_INS
          LEFT OUTER JOIN NGT_UTENTI NU2 ON NU2.ID_UTENTE = ETE.ID_UTENTE_RESP
          LEFT OUTER JOIN NGT_UTENTI NU3 ON NU3.ID_UTENTE = ETE.ID_UTENTE_CHIUS
          LEFT OUTER JOIN PRG_PROGETTI PP ON PP.ID_PROGETTO = @ID_PROGETTO
          LEFT OUTER JOIN EVA_GRAVITA_EVENTO EGE ON EGE.ID_GRAVITA = ETE.ID_GRAVITA
          LEFT OUTER JOIN PER_ANAGRAFICA PA ON (PA.ID_DIPENDENTE = @ID_DIPENDENTE)
          LEFT OUTER JOIN PER_TIPI_ANAGR PTA ON (PTA.ID_TIPO_ANAGR = PA.ID_TIPO_ANAGR)
          LEFT OUTER JOIN PER_TIPI_RAPPORTO PTR ON (PTR.ID_TIPO_RAPPORTO = PA.ID_TIPO_RAPPORTO)
          LEFT OUTER JOIN TAB_PROVINCE TP ON (TP.COD_PROVINCIA = PA.COD_PROVINCIA)
          LEFT OUTER JOIN TAB_STATI TS ON TS.COD_STATO = PA.COD_STATO
          LEFT OUTER JOIN TAB_STATI TS3 ON TS3.COD_STATO = PA.COD_STATO_NASCITA
          LEFT OUTER JOIN CES_ANAGRAFICA CSA ON (CSA.ID_CESPITE = @ID_CESPITE)
          LEFT OUTER JOIN CES_TAB_STATI CTS ON CTS.ID_STATO_CESPITE = CSA.ID_STATO_CESPITE
          LEFT OUTER JOIN CES_TAB_UBICAZIONI CTU ON CTU.ID_UBICAZIONE = CSA.ID_UBICAZIONE
          LEFT OUTER JOIN GCF_ANAGRAFICA GCF1 ON GCF1.ID_CONTO = CSA.ID_CONTO_PROPRIETA
          LEFT OUTER JOIN GCF_ANAGRAFICA GCF2 ON GCF2.ID_CONTO = CSA.ID_CONTO_FORNITORE
          LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = CSA.ID_RESPONSABILE
          LEFT OUTER JOIN NGT_UTENTI NU ON NU.ID_UTENTE = CSA.ID_REFERENTE
          LEFT OUTER JOIN CES_TIPI_CESPITE CTC ON CTC.ID_TIPI_INFRSTR = CSA.ID_TIPO_CESPITE
          LEFT OUTER JOIN PRG_PROGETTI PPP ON PPP.ID_PROGETTO = @ID_PROGETTO
          LEFT OUTER JOIN PRG_TIPI_PROGETTO PTP ON PTP.ID_TIPO_PROGETTO = PPP.ID_TIPO_PROGETTO
          LEFT OUTER JOIN PRG_TIPI_PRIORITA PTPA ON PPP.ID_TIPO_PRIORITA = PTPA.ID_TIPO_PRIORITA
          LEFT OUTER JOIN GCF_ANAGRAFICA GCF ON GCF.ID_CONTO = PPP.ID_CONTO
          LEFT OUTER JOIN ART_ANAGRAFICA AAP ON AAP.ID_ARTICOLO = PPP.ID_ARTICOLO
          LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUD1 ON VUD1.ID_UTENTE = PPP.ID_RESPONSABILE
          LEFT OUTER JOIN ART_ANAGRAFICA AAA ON AAA.ID_ARTICOLO = @ID_ARTICOLO
          LEFT OUTER JOIN GCF_ANAGRAFICA VGA ON AAA.ID_PRODUTTORE = VGA.ID_CONTO
          LEFT OUTER JOIN ART_ANAGRAFICA AA1 ON AAA.ID_CORRISPONDENTE_ART = AA1.ID_ARTICOLO
          LEFT OUTER JOIN ART_MARCHE AM ON AAA.ID_MARCHE = AM.ID_MARCHE
          LEFT OUTER JOIN ART_FAMIGLIE AF ON AAA.ID_FAMIGLIE = AF.ID_FAMIGLIE
          LEFT OUTER JOIN ART_TIPI_ARTICOLO ATA ON ATA.ID_TIPO_ARTICOLO = AAA.ID_TIPO_ARTICOLO
          LEFT OUTER JOIN ART_CATEGORIE_MERCE ACM ON ACM.ID_CATEGORIA_MERCE = AAA.ID_CATEGORIA_MERCE
          LEFT OUTER JOIN MSQ_FUNZIONI MF ON MF.ID_FUNZIONE = @ID_FUNZIONE";
    }

    /// <summary>
    /// Builds the name/value query for a module's cdata. Each field's value is fetched from the
    /// value table or lookup that matches its CDATA_TYPE, and rows flagged ISMODELLO 'Y' are
    /// skipped. Type 7 dates use SQL Server style 105, dd-mm-yyyy.
    /// </summary>
    internal static string RefCdataSql(bool filterTipo)
    {
        // Inserted into each plain-value subquery. The lookup types repeat the same condition on
        // CMV explicitly.
        const string notModello = "AND (ISMODELLO IS NULL OR ISMODELLO <> 'Y')";
        // This filters on a LEFT JOINed column, so when type filtering is on, sections without a
        // matching CDATA_MODULE_TYPE row are excluded.
        var tipo = filterTipo ? "AND CMT.ID_TIPO = @ID_TIPO" : "";
        // The join is added only together with the type filter. Without it, sections are not
        // limited by type.
        var join = filterTipo ? "LEFT OUTER JOIN CDATA_MODULE_TYPE CMT ON CS.ID_CDATA_SEC = CMT.ID_CDATA_SEC" : "";
        // Float types 2 and 16 take their decimals from the character after the first ';' in
        // CMB_VALUE. For "x;3", CHARINDEX gives 2, so 3 decimals. With no ';' or a NULL CMB_VALUE
        // the start falls to 0, SUBSTRING yields '' or NULL, and the default of 2 decimals is
        // used. Types not listed give a NULL Value, which RefCdata turns into "".
        return $@"
        SELECT DISTINCT CF.CDATA_NAME AS Name,
          CASE
           WHEN CF.CDATA_TYPE = 1 THEN (SELECT CONVERT(VARCHAR(10), VALUE) FROM CDATA_INTEGER_VALUES WHERE ID_CDATA_FLD = CF.ID_CDATA_FLD AND ID_MODULE_REC_ID = @ID_MODULE_REC_ID {notModello})
           WHEN CF.CDATA_TYPE IN (2, 16) THEN (SELECT LTRIM(STR(VALUE, 19, CAST(ISNULL(NULLIF(
                 SUBSTRING(CF.CMB_VALUE, ISNULL(NULLIF(CHARINDEX(';', CF.CMB_VALUE), 0), -1) + 1, 1), ''), 2) AS INT)))
               FROM CDATA_FLOAT_VALUES WHERE ID_CDATA_FLD = CF.ID_CDATA_FLD AND ID_MODULE_REC_ID = @ID_MODULE_REC_ID {notModello})
           WHEN CF.CDATA_TYPE = 3 THEN (SELECT VALUE FROM CDATA_BOOLEAN_VALUES WHERE ID_CDATA_FLD = CF.ID_CDATA_FLD AND ID_MODULE_REC_ID = @ID_MODULE_REC_ID {notModello})
           WHEN CF.CDATA_TYPE = 4 THEN (SELECT VALUE FROM CDATA_COMBO_VALUES WHERE ID_CDATA_FLD = CF.ID_CDATA_FLD AND ID_MODULE_REC_ID = @ID_MODULE_REC_ID {notModello})
           WHEN CF.CDATA_TYPE = 5 THEN (SELECT VALUE FROM CDATA_TEXT_VALUES WHERE ID_CDATA_FLD = CF.ID_CDATA_FLD AND ID_MODULE_REC_ID = @ID_MODULE_REC_ID {notModello})
           WHEN CF.CDATA_TYPE = 6 THEN (SELECT CAST(VALUE AS NVARCHAR(MAX)) FROM CDATA_MEMO_VALUES WHERE ID_CDATA_FLD = CF.ID_CDATA_FLD AND ID_MODULE_REC_ID = @ID_MODULE_REC_ID {notModello})
           WHEN CF.CDATA_TYPE = 7 THEN (SELECT CONVERT(VARCHAR(10), VALUE, 105) FROM CDATA_DATE_VALUES WHERE ID_CDATA_FLD = CF.ID_CDATA_FLD AND ID_MODULE_REC_ID = @ID_MODULE_REC_ID {notModello})
           WHEN CF.CDATA_TYPE = 8 THEN (SELECT ISNULL(COD_ARTICOLO, '') + ' ' + ISNULL(DESCR_ARTICOLO, '') FROM ART_ANAGRAFICA ART INNER JOIN CDATA_MODULE_VALUES CMV ON CMV.VALUE = ART.ID_ARTICOLO
               WHERE CMV.ID_CDATA_FLD = CF.ID_CDATA_FLD AND CMV.ID_MODULE_REC_ID = @ID_MODULE_REC_ID AND (CMV.ISMODELLO IS NULL OR CMV.ISMODELLO <> 'Y'))
           WHEN CF.CDATA_TYPE = 9 THEN (SELECT RAGIONE_SOCIALE FROM GCF_ANAGRAFICA GCF INNER JOIN CDATA_MODULE_VALUES CMV ON CMV.VALUE = GCF.ID_CONTO
               WHERE CMV.ID_CDATA_FLD = CF.ID_CDATA_FLD AND CMV.ID_MODULE_REC_ID = @ID_MODULE_REC_ID AND (CMV.ISMODELLO IS NULL OR CMV.ISMODELLO <> 'Y'))
           WHEN CF.CDATA_TYPE = 10 THEN (SELECT ISNULL(COGNOME, '') + ' ' + ISNULL(NOME, '') FROM GCF_CONTATTI GC INNER JOIN CDATA_MODULE_VALUES CMV ON CMV.VALUE = GC.ID_CONTATTO
               WHERE CMV.ID_CDATA_FLD = CF.ID_CDATA_FLD AND CMV.ID_MODULE_REC_ID = @ID_MODULE_REC_ID AND (CMV.ISMODELLO IS NULL OR CMV.ISMODELLO <> 'Y'))
           WHEN CF.CDATA_TYPE = 11 THEN (SELECT CONVERT(VARCHAR(10), ID_EVENTO) + ' - ' + ISNULL(NRO_EVENTO, '') + ' - ' + ISNULL(DESCR_TITOLO, '') FROM EVA_TESTATA_EVENTO ETE INNER JOIN CDATA_MODULE_VALUES CMV ON CMV.VALUE = ETE.ID_EVENTO
               WHERE CMV.ID_CDATA_FLD = CF.ID_CDATA_FLD AND CMV.ID_MODULE_REC_ID = @ID_MODULE_REC_ID AND (CMV.ISMODELLO IS NULL OR CMV.ISMODELLO <> 'Y')
                 AND {HiddenClass.RowVisible("ETE")})
           WHEN CF.CDATA_TYPE = 12 THEN (SELECT ISNULL(COD_CESPITE, '') + ' ' + ISNULL(DESCR_CESPITE, '') FROM CES_ANAGRAFICA CA INNER JOIN CDATA_MODULE_VALUES CMV ON CMV.VALUE = CA.ID_CESPITE
               WHERE CMV.ID_CDATA_FLD = CF.ID_CDATA_FLD AND CMV.ID_MODULE_REC_ID = @ID_MODULE_REC_ID AND (CMV.ISMODELLO IS NULL OR CMV.ISMODELLO <> 'Y'))
           WHEN CF.CDATA_TYPE = 13 THEN (SELECT ISNULL(DESCR_UTENTE, DESCR_DIPENDENTE) FROM V_UTENTI_DIPENDENTI PA INNER JOIN CDATA_MODULE_VALUES CMV ON CMV.VALUE = PA.ID_DIPENDENTE
               WHERE CMV.ID_CDATA_FLD = CF.ID_CDATA_FLD AND CMV.ID_MODULE_REC_ID = @ID_MODULE_REC_ID AND (CMV.ISMODELLO IS NULL OR CMV.ISMODELLO <> 'Y'))
           WHEN CF.CDATA_TYPE = 14 THEN (SELECT ISNULL(COD_PROGETTO, '') + ' - ' + ISNULL(DESCR_PROGETTO, '') FROM PRG_PROGETTI PP INNER JOIN CDATA_MODULE_VALUES CMV ON CMV.VALUE = PP.ID_PROGETTO
               WHERE CMV.ID_CDATA_FLD = CF.ID_CDATA_FLD AND CMV.ID_MODULE_REC_ID = @ID_MODULE_REC_ID AND (CMV.ISMODELLO IS NULL OR CMV.ISMODELLO <> 'Y'))
           WHEN CF.CDATA_TYPE = 15 THEN (SELECT DESCR_FUNZIONE FROM MSQ_FUNZIONI MF INNER JOIN CDATA_MODULE_VALUES CMV ON CMV.VALUE = MF.ID_FUNZIONE
               WHERE CMV.ID_CDATA_FLD = CF.ID_CDATA_FLD AND CMV.ID_MODULE_REC_ID = @ID_MODULE_REC_ID AND (CMV.ISMODELLO IS NULL OR CMV.ISMODELLO <> 'Y'))
          END AS Value
        FROM CDATA_SECTIONS CS
          INNER JOIN CDATA_FIELDS CF ON CF.ID_CDATA_SEC = CS.ID_CDATA_SEC
          {join}
        WHERE CS.KORD_APP = @KORD_APP {tipo}
          AND ((1 = @IS_DATIP) OR EXISTS (SELECT * FROM CDATA_SECTIONS_PERMESSI CSP
                                          WHERE CS.ID_CDATA_SEC = CSP.ID_CDATA_SEC AND CSP.ID_UTENTE = @ID_UTENTE))
          AND CF.ATTIVO = 'Y' AND CS.ATTIVO = 'Y'";
    }

    // Etichette di stato passate come parametri alle query.
    private static readonly object Labels = new
    {
        ATTIVO = "Attivo", OBSOLETO = "Obsoleto", NON_DISPONIBILE = "Non disponibile", POTENZIALE = "Potenziale",
        AZIENDALE = "Aziendale", CONCORRENZA = "Concorrenza",
        IMMESSO = "Immesso", IN_ANALISI = "In analisi", IN_ATTUAZIONE = "In attuazione", CHIUSO = "Chiuso",
    };

    /// <summary>
    /// SQL fragment shared by Candidates and RiferimentiDataset. A reference whose target is an
    /// event (KORD_APP 14) is dropped when that event exists and is not visible by
    /// HiddenClass.RowVisible. References to other modules, or to events that do not exist, are
    /// kept.
    /// </summary>
    private static readonly string RefNotHiddenEvento =
        $"(ERT.KORD_APP <> 14 OR NOT EXISTS (SELECT 1 FROM EVA_TESTATA_EVENTO HEV WHERE HEV.ID_EVENTO = ER.ID_FOR_ALL AND NOT {HiddenClass.RowVisible("HEV")}))";
}
