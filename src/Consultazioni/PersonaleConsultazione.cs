/*
 * Describes the staff search as one static descriptor with six tabs. Each tab pairs an SQL SELECT
 * built on the shared PersonaleFrom joins with its own criterion list and grid column list. The
 * helper methods return a fresh List on every call, so the AddRange that tailors one tab never
 * alters another. Kord is interpolated into the reminder and file join conditions and is also
 * passed to the descriptor. Static readonly fields initialize in textual order, so every query,
 * criterion and variant that Descriptor reads is declared above it.
 */
using System.Collections.Generic;

namespace Syrilio.Consultazioni;

/// <summary>
/// Ricerca per personale: dati anagrafici, carriera, promemoria, documenti, documenti collegati e funzioni.
/// </summary>
public static class PersonaleConsultazione
{
    /// <summary>
    /// Being const, the value is fixed into the interpolated Promemoria and Documenti strings. It
    /// must equal DIS_PROMEMORIA.KORD_APP or DOC_ALTRI_FILE.ID_ORIGINE for a row to join, so
    /// changing it changes which rows those two tabs return.
    /// </summary>
    public const int Kord = 7;

    /// <summary>
    /// An EXISTS subquery rather than a join, so filtering by role code never adds rows to the
    /// outer query. In the funzioni tab it asks whether the employee has any matching role, so
    /// every role of a matching employee is still listed, not only the matching ones.
    /// </summary>
    private static readonly CriterionDef Funzione = CriterionDef.PrefixLike("funzione",
        "EXISTS (SELECT 1 FROM MSQ_PERS_FUNZIONI MPF2 INNER JOIN MSQ_FUNZIONI MF2 ON MF2.ID_FUNZIONE = MPF2.ID_FUNZIONE WHERE MPF2.ID_DIPENDENTE = PA.ID_DIPENDENTE AND MF2.COD_FUNZIONE LIKE {0})");

    /// <summary>Interruttori di default invertiti: il sistema nasconde i potenziali e i chiusi, qui si mostrano.</summary>
    public static readonly CriterionDef MostraPotenziali = CriterionDef.FlagOff("mostraPotenziali", "PA.STATO <> '3'").Captioned("Mostra potenziali");
    public static readonly CriterionDef MostraChiusi = CriterionDef.FlagOff("mostraChiusi", "PA.STATO <> '2'").Captioned("Mostra chiusi");
    /// <summary>
    /// The condition 1=1 adds nothing to a WHERE clause. Its key is the same string that
    /// FunzioniVariant is built with.
    /// </summary>
    public static readonly CriterionDef MostraFunzioni = CriterionDef.Flag("mostraFunzioni", "1=1").Captioned("Mostra funzioni");

    /// <summary>Il promemoria come fatto: senza esecutore, con un esecutore e mai chiuso, con un esecutore e chiuso.</summary>
    private static readonly CriterionDef Esecutore = CriterionDef.TriStateSet("esecutore",
        ("senza", "DP.ID_ESECUTORE IS NULL"),
        ("nonAttuati", "DP.ID_ESECUTORE IS NOT NULL AND DP.DATA_CHIUSURA IS NULL"),
        ("attuati", "DP.ID_ESECUTORE IS NOT NULL AND DP.DATA_CHIUSURA IS NOT NULL"));

    /// <summary>
    /// The two document tabs use only the three name prefixes plus their extras, with no state
    /// flags, role filter or tag filters. The documenti tab ends up with five criteria and
    /// docCollegati with four.
    /// </summary>
    private static List<CriterionDef> DocumentCriteria(params CriterionDef[] extra)
    {
        var list = new List<CriterionDef>
        {
            CriterionDef.PrefixLike("matricola", "PA.NRO_MATRICOLA"),
            CriterionDef.PrefixLike("cognome", "PA.COGNOME"),
            CriterionDef.PrefixLike("nome", "PA.NOME"),
        };
        list.AddRange(extra);
        return list;
    }

    /// <summary>
    /// Every column named here must be selected by all six queries. Each query currently selects
    /// ID_DIPENDENTE, STATO, NRO_MATRICOLA, COGNOME, NOME, DESCR_TIPO_ANAGR and DESCR_REPARTO, so a
    /// new base column has to be added to every SELECT.
    /// </summary>
    private static List<ColumnSpec> BaseColumns() => new()
    {
        new("ID_DIPENDENTE", "Id", null, null, false),
        new("STATO", "Stato", 70, "center", true, "statoPersonale"),
        new("NRO_MATRICOLA", "Matricola", 105),
        new("COGNOME", "Cognome", 170),
        new("NOME", "Nome", 150),
        new("DESCR_TIPO_ANAGR", "Tipo anagrafica", 170),
        new("DESCR_REPARTO", "Reparto", 160),
    };

    /// <summary>
    /// The seven base columns come first and the extras follow in argument order. The generale tab
    /// passes twelve extras and gets nineteen columns.
    /// </summary>
    private static List<ColumnSpec> Columns(params ColumnSpec[] extra)
    {
        var list = BaseColumns();
        list.AddRange(extra);
        return list;
    }

    /// <summary>
    /// FROM comune a tutte le consultazioni del personale.
    /// </summary>
    private const string PersonaleFrom = @"
FROM PER_ANAGRAFICA PA
LEFT JOIN PER_TIPI_ANAGR PTA ON PTA.ID_TIPO_ANAGR = PA.ID_TIPO_ANAGR
LEFT JOIN PER_TIPI_RAPPORTO PTR ON PTR.ID_TIPO_RAPPORTO = PA.ID_TIPO_RAPPORTO
LEFT JOIN TAB_TITOLI_DI_STUDIO TTS ON TTS.ID_TITOLO_DI_STUDIO = PA.ID_TITOLO_DI_STUDIO
LEFT JOIN TAB_STATI TS ON TS.COD_STATO = PA.COD_STATO
LEFT JOIN TAB_PROVINCE TP ON TP.COD_PROVINCIA = PA.COD_PROVINCIA
LEFT JOIN NGT_UTENTI NU ON NU.ID_UTENTE = PA.ID_UTENTE
LEFT JOIN NGT_REPARTI NR ON NR.ID_REPARTO = NU.ID_REPARTO";

    /// <summary>
    /// Gives five criteria: three name prefixes and two flags on STATO '3' and '2', the same codes
    /// that MostraPotenziali and MostraChiusi use.
    /// </summary>
    private static List<CriterionDef> Core() => new()
    {
        CriterionDef.PrefixLike("matricola", "PA.NRO_MATRICOLA"),
        CriterionDef.PrefixLike("cognome", "PA.COGNOME"),
        CriterionDef.PrefixLike("nome", "PA.NOME"),
        CriterionDef.Flag("soloPotenziali", "PA.STATO = '3'"),
        CriterionDef.FlagOff("ancheChiusi", "PA.STATO <> '2'"),
    };

    /// <summary>
    /// Both filters read PER_CARATTERIZZAZIONI. The first keeps employees that have any listed
    /// type. The second counts the employee's distinct listed types and compares the count with
    /// {1}. With types 4 and 9 listed and {1} equal to 2, an employee tagged only 4 counts 1 and
    /// drops out. One tagged 4 twice and 9 once counts 2 and stays, because DISTINCT keeps the
    /// repeated tag from counting twice.
    /// </summary>
    private static List<CriterionDef> Tags() => new()
    {
        CriterionDef.IdList("tipiCaratterizzazione", "PA.ID_DIPENDENTE IN (SELECT ID_DIPENDENTE FROM PER_CARATTERIZZAZIONI WHERE ID_TIPO_CARATT IN ({0}))", "tipiCaratterizzazionePersonale"),
        CriterionDef.IdList("tipiCaratterizzazioneTutte", "(SELECT COUNT(DISTINCT PCX.ID_TIPO_CARATT) FROM PER_CARATTERIZZAZIONI PCX WHERE PCX.ID_DIPENDENTE = PA.ID_DIPENDENTE AND PCX.ID_TIPO_CARATT IN ({0})) = {1}", "tipiCaratterizzazionePersonale"),
    };

    /// <summary>
    /// Builds the list in the order Core, Funzione, Tags, extras: eight criteria plus the extras.
    /// The promemoria tab therefore has fifteen criteria and funzioni has nine. Funzione is one
    /// shared instance that goes into every list, while the Core and Tags entries are created anew
    /// on each call.
    /// </summary>
    private static List<CriterionDef> Anagrafica(params CriterionDef[] extra)
    {
        var list = Core();
        list.Add(Funzione);
        list.AddRange(Tags());
        list.AddRange(extra);
        return list;
    }

    /// <summary>
    /// Notes are cut to their first 5000 characters. GeneraleConFunzioni finds its insertion point
    /// by the exact text SUBSTRING(PA.NOTE_TXT, 1, 5000) AS NOTE_TXT. Replace returns the string
    /// unchanged when nothing matches, so editing that text would drop COD_FUNZIONE from the
    /// variant's SELECT while its join is still appended.
    /// </summary>
    private static readonly string Generale = @"
SELECT PA.ID_DIPENDENTE, PA.ID_UTENTE, PA.NRO_MATRICOLA, PA.STATO,
  PTA.DESCR_TIPO_ANAGR, PA.COGNOME, PA.NOME,
  PA.INDIRIZZO, PA.CAP, PA.COMUNE, PA.COD_PROVINCIA, TP.DESCR_PROVINCIA,
  PA.COD_STATO, TS.DESCR_STATO AS DESCR_NAZIONE, PA.TELEFONO, PA.CELLULARE,
  PA.E_MAIL, PA.EMAIL_SECONDARIA, PA.DATA_NASCITA, PA.LUOGO_NASCITA, PA.SESSO,
  PA.CODICE_FISCALE, PA.PART_TIME, PA.DATA_ASSUNZIONE, PA.DATA_CESSAZIONE,
  PA.DATA_SCADENZA_PROVA, PTR.DESCR_TIPO_RAPPORTO, TTS.DESCR_TITOLO_DI_STUDIO,
  NR.DESCR_REPARTO, NU.DESCR_UTENTE, SUBSTRING(PA.NOTE_TXT, 1, 5000) AS NOTE_TXT
" + PersonaleFrom;

    /// <summary>
    /// Variante dei dati anagrafici con il codice delle funzioni assegnate al dipendente.
    /// </summary>
    private static readonly string GeneraleConFunzioni =
        Generale.Replace("SUBSTRING(PA.NOTE_TXT, 1, 5000) AS NOTE_TXT", "SUBSTRING(PA.NOTE_TXT, 1, 5000) AS NOTE_TXT, MFV.COD_FUNZIONE")
          + @"
LEFT JOIN (SELECT DISTINCT MPF.ID_DIPENDENTE, MF.COD_FUNZIONE
           FROM MSQ_PERS_FUNZIONI MPF LEFT JOIN MSQ_FUNZIONI MF ON MF.ID_FUNZIONE = MPF.ID_FUNZIONE) MFV
  ON MFV.ID_DIPENDENTE = PA.ID_DIPENDENTE";

    /// <summary>
    /// The variant's SQL LEFT JOINs distinct employee/role pairs. An employee with two roles
    /// therefore appears on two rows, and one with no role appears once with a null COD_FUNZIONE.
    /// The single extra column shows that added field.
    /// </summary>
    private static readonly ConsultazioneTabVariant FunzioniVariant = new(
        "mostraFunzioni",
        GeneraleConFunzioni,
        new List<ColumnSpec>
        {
            new("COD_FUNZIONE", "Funzione", 140),
        });

    /// <summary>
    /// The INNER JOIN on PER_CARRIERE gives one row per career entry and leaves out employees with
    /// none. Role and qualification stay LEFT JOINs, so an entry lacking either still shows.
    /// </summary>
    private static readonly string Carriera = @"
SELECT PA.ID_DIPENDENTE, PA.ID_UTENTE, PA.NRO_MATRICOLA, PA.STATO,
  PTA.DESCR_TIPO_ANAGR, PA.COGNOME, PA.NOME, NR.DESCR_REPARTO,
  PCR.ID_CARRIERA, PCR.DA_DATA, PCR.A_DATA, PCR.NOTE,
  MF.ID_FUNZIONE, MF.COD_FUNZIONE, MF.DESCR_FUNZIONE,
  PQ.DESCR_QUALIFICA, PTR.DESCR_TIPO_RAPPORTO
" + PersonaleFrom + @"
INNER JOIN PER_CARRIERE PCR ON PCR.ID_DIPENDENTE = PA.ID_DIPENDENTE
LEFT JOIN MSQ_FUNZIONI MF ON MF.ID_FUNZIONE = PCR.ID_FUNZIONE
LEFT JOIN PER_QUALIFICHE PQ ON PQ.ID_QUALIFICA = PCR.ID_QUALIFICA";

    /// <summary>
    /// Both joins are INNER, so employees without roles are absent. MF.ATTIVA is aliased
    /// FUNZIONE_ATTIVA for the grid, and the tab's soloFunzioniAttive criterion depends on the MF
    /// alias joined here.
    /// </summary>
    private static readonly string Funzioni = @"
SELECT PA.ID_DIPENDENTE, PA.ID_UTENTE, PA.NRO_MATRICOLA, PA.STATO,
  PTA.DESCR_TIPO_ANAGR, PA.COGNOME, PA.NOME, NR.DESCR_REPARTO,
  MF.ID_FUNZIONE, MF.COD_FUNZIONE, MF.DESCR_FUNZIONE, MF.ATTIVA AS FUNZIONE_ATTIVA
" + PersonaleFrom + @"
INNER JOIN MSQ_PERS_FUNZIONI MPF ON MPF.ID_DIPENDENTE = PA.ID_DIPENDENTE
INNER JOIN MSQ_FUNZIONI MF ON MF.ID_FUNZIONE = MPF.ID_FUNZIONE";

    /// <summary>
    /// Reminders join where KORD_APP equals Kord and ID_ITEM equals the employee id. The three user
    /// joins use NU1 to NU3 because PersonaleFrom already takes NU, and a repeated alias in one
    /// FROM is an SQL error. ESITO maps 'Y' and 'N' to labels and anything else to NULL. The
    /// Esecutore criterion and the tab's Scope read the DP and VUD aliases defined here.
    /// </summary>
    private static readonly string Promemoria = @"
SELECT PA.ID_DIPENDENTE, PA.ID_UTENTE, PA.NRO_MATRICOLA, PA.STATO,
  PTA.DESCR_TIPO_ANAGR, PA.COGNOME, PA.NOME, NR.DESCR_REPARTO,
  DP.ID_PROMEMORIA, DP.PROMEMORIA_GRUPPO, SUBSTRING(DP.DESCR_PROMEMORIA, 1, 5000) AS DESCR_PROMEMORIA,
  DTP.DESCR_TIPO_PROMEMORIA, DSP.DESCR_STATO_PROMEMORIA,
  DP.DATA_INIZIO_PROMEMORIA, DP.ORARIO_INIZIO, DP.ORARIO_FINE,
  DP.DATA_CHIUSURA, DP.NOTE_CHIUSURA, CASE DP.ESITO WHEN 'Y' THEN 'Positivo' WHEN 'N' THEN 'Negativo' ELSE NULL END AS ESITO,
  VUD.DESCR_DIPENDENTE AS DESCR_ESECUTORE,
  NU1.DESCR_UTENTE AS DESCR_UTENTE_INS, DP.DATA_INS,
  NU2.DESCR_UTENTE AS DESCR_UTENTE_ULT_MOD, DP.DATA_ULTIMA_MOD,
  NU3.DESCR_UTENTE AS DESCR_UTENTE_CHIUSURA
" + PersonaleFrom + $@"
INNER JOIN DIS_PROMEMORIA DP ON DP.KORD_APP = {Kord} AND DP.ID_ITEM = PA.ID_DIPENDENTE
LEFT JOIN DIS_TIPI_PROMEMORIA DTP ON DTP.ID_TIPO_PROMEMORIA = DP.ID_TIPO_PROMEMORIA
LEFT JOIN DIS_STATI_PROMEMORIA DSP ON DSP.ID_STATO_PROMEMORIA = DP.ID_STATO_PROMEMORIA
LEFT JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = DP.ID_ESECUTORE
LEFT JOIN NGT_UTENTI NU1 ON NU1.ID_UTENTE = DP.ID_UTENTE_INS
LEFT JOIN NGT_UTENTI NU2 ON NU2.ID_UTENTE = DP.ID_UTENTE_ULT_MOD
LEFT JOIN NGT_UTENTI NU3 ON NU3.ID_UTENTE = DP.ID_UTENTE_CHIUSURA";

    /// <summary>
    /// Documenti da file del personale (DOC_ALTRI_FILE con ID_ORIGINE = 7).
    /// </summary>
    private static readonly string Documenti = @"
SELECT PA.ID_DIPENDENTE, PA.ID_UTENTE, PA.NRO_MATRICOLA, PA.STATO,
  PTA.DESCR_TIPO_ANAGR, PA.COGNOME, PA.NOME, NR.DESCR_REPARTO,
  DAF.ID_FILE, DAF.ID_DOC_FILE, DAF.ESTENSIONE_FILE, DCG.DESCR_GRUPPO,
  DAF.DESCRIZIONE, DAF.DATA_CREAZIONE, DAF.DATA_ULTIMA_MOD,
  NU1.DESCR_UTENTE AS DESCR_CREATORE, NU2.DESCR_UTENTE AS DESCR_MODIFICATORE,
  DF.IS_COMPRESSED, DF.FILE_SIZE
" + PersonaleFrom + $@"
INNER JOIN DOC_ALTRI_FILE DAF ON DAF.ID_ORIGINE = {Kord} AND DAF.ID_DIPENDENTE = PA.ID_DIPENDENTE
LEFT JOIN DOC_COMM_GROUPS DCG ON DCG.ID_DOC_COMM_GROUP = DAF.ID_DOC_COMM_GROUP
LEFT JOIN NGT_UTENTI NU1 ON NU1.ID_UTENTE = DAF.ID_CREATORE
LEFT JOIN NGT_UTENTI NU2 ON NU2.ID_UTENTE = DAF.ID_UTENTE_ULT_MOD
LEFT JOIN DOC_FILES DF ON DF.ID_DOC_FILE = DAF.ID_DOC_FILE";

    /// <summary>
    /// I documenti di sistema che collegano una revisione a questo personale (PER_DOCUMENTI).
    /// </summary>
    private static readonly string Collegati = @"
SELECT PA.ID_DIPENDENTE, PA.ID_UTENTE, PA.NRO_MATRICOLA, PA.STATO,
  PTA.DESCR_TIPO_ANAGR, PA.COGNOME, PA.NOME, NR.DESCR_REPARTO,
  PD.ID_DOCUMENTO, PD.ID_REVISIONE, PD.NOTE,
  V.COD_DOCUMENTO, V.DESCR_DOCUMENTO, V.DESCR_TIPO_DOCUMENTO,
  V.NRO_REVISIONE, V.DATA_APPROVAZIONE, V.ESTENSIONE_FILE, V.DESCR_UBICAZIONE
" + PersonaleFrom + @"
INNER JOIN PER_DOCUMENTI PD ON PD.ID_DIPENDENTE = PA.ID_DIPENDENTE
INNER JOIN V_DOC_REVISIONI_VALIDE V ON V.ID_DOCUMENTO = PD.ID_DOCUMENTO";

    public static readonly ConsultazioneDescriptor Descriptor = new(
        Module: "personale",
        Kord: Kord,
        Tabs: new List<ConsultazioneTab>
        {
            new(
                Id: "generale",
                Label: "Dati anagrafici",
                BaseSelect: Generale,
                "PA.ID_DIPENDENTE",
                Criteria: Anagrafica(),
                true,
                true,
                Columns: Columns(
                    new("INDIRIZZO", "Indirizzo", 220),
                    new("CAP", "CAP", 70),
                    new("COMUNE", "Comune", 150),
                    new("COD_PROVINCIA", "Prov.", 65, "center"),
                    new("TELEFONO", "Telefono", 130),
                    new("CELLULARE", "Cellulare", 130),
                    new("E_MAIL", "E-mail", 220),
                    new("DATA_NASCITA", "Data nascita", 110),
                    new("DATA_ASSUNZIONE", "Data assunzione", 115),
                    new("DATA_CESSAZIONE", "Data cessazione", 115),
                    new("DESCR_TIPO_RAPPORTO", "Tipo rapporto", 160),
                    new("NOTE_TXT", "Note", 220)),
                Variants: new List<ConsultazioneTabVariant> { FunzioniVariant }),
            new(
                Id: "carriera",
                Label: "Carriera",
                BaseSelect: Carriera,
                "PA.ID_DIPENDENTE",
                Criteria: Anagrafica(),
                Columns: Columns(
                    new("ID_CARRIERA", "Id carriera", null, null, false),
                    new("COD_FUNZIONE", "Cod. funzione", 120),
                    new("DESCR_FUNZIONE", "Funzione", 220),
                    new("DA_DATA", "Dal", 105),
                    new("A_DATA", "Al", 105),
                    new("DESCR_QUALIFICA", "Qualifica", 170),
                    new("DESCR_TIPO_RAPPORTO", "Tipo rapporto", 170),
                    new("NOTE", "Note", 220))),
            new(
                Id: "promemoria",
                Label: "Promemoria",
                BaseSelect: Promemoria,
                "PA.ID_DIPENDENTE",
                Criteria: Anagrafica(
                    CriterionDef.DateFrom("daDataInizio", "DP.DATA_INIZIO_PROMEMORIA"),
                    CriterionDef.DateTo("aDataInizio", "DP.DATA_INIZIO_PROMEMORIA"),
                    CriterionDef.DateFrom("daDataChiusura", "DP.DATA_CHIUSURA"),
                    CriterionDef.DateTo("aDataChiusura", "DP.DATA_CHIUSURA"),
                    CriterionDef.IdList("tipiPromemoria", "DP.ID_TIPO_PROMEMORIA"),
                    CriterionDef.IdList("statiPromemoria", "DP.ID_STATO_PROMEMORIA"),
                    Esecutore),
                InnerWhere: "(VUD.ID_UTENTE = @userId OR DP.ID_UTENTE_INS = @userId OR DP.ID_UTENTE_ULT_MOD = @userId OR 1 = @tutte)",
                Columns: Columns(
                    new("ID_PROMEMORIA", "N. ro", 80),
                    new("DESCR_PROMEMORIA", "Descrizione", 250),
                    new("DESCR_TIPO_PROMEMORIA", "Tipo", 150),
                    new("DESCR_STATO_PROMEMORIA", "Stato promemoria", 150),
                    new("DATA_INIZIO_PROMEMORIA", "Data", 105),
                    new("ORARIO_INIZIO", "Ora di inizio", 100, "center"),
                    new("ORARIO_FINE", "Ora di fine", 100, "center"),
                    new("DESCR_ESECUTORE", "Esecutore", 170))),
            new(
                Id: "documenti",
                Label: "Documenti comunicazioni",
                BaseSelect: Documenti,
                "PA.ID_DIPENDENTE",
                Criteria: DocumentCriteria(
                    CriterionDef.PrefixLike("gruppo", "DCG.DESCR_GRUPPO"),
                    CriterionDef.PrefixLike("descrizioneDocumento", "DAF.DESCRIZIONE")),
                Columns: Columns(
                    new("ID_FILE", "Id file", null, null, false),
                    new("ESTENSIONE_FILE", "Tipo file", 90, "center", true, "fileIcon"),
                    new("DESCR_GRUPPO", "Gruppo", 140),
                    new("DESCRIZIONE", "Descrizione documento", 280),
                    new("DATA_CREAZIONE", "Creato il", 110),
                    new("DESCR_CREATORE", "Creato da", 160))),
            new(
                Id: "docCollegati",
                Label: "Documenti collegati",
                BaseSelect: Collegati,
                "PA.ID_DIPENDENTE",
                Criteria: DocumentCriteria(
                    CriterionDef.PrefixLike("descrizioneDocumento", "V.DESCR_DOCUMENTO")),
                Columns: Columns(
                    new("ID_DOCUMENTO", "Id documento", null, null, false),
                    new("COD_DOCUMENTO", "Codice documento", 140),
                    new("DESCR_DOCUMENTO", "Descrizione documento", 260),
                    new("DESCR_TIPO_DOCUMENTO", "Tipo documento", 180),
                    new("NRO_REVISIONE", "Rev.", 65, "right"),
                    new("DATA_APPROVAZIONE", "Data approvazione", 120),
                    new("NOTE", "Note", 220))),
            new(
                Id: "funzioni",
                Label: "Funzioni",
                BaseSelect: Funzioni,
                "PA.ID_DIPENDENTE",
                Criteria: Anagrafica(CriterionDef.Flag("soloFunzioniAttive", "MF.ATTIVA = 'Y'", true)),
                Columns: Columns(
                    new("ID_FUNZIONE", "Id funzione", null, null, false),
                    new("COD_FUNZIONE", "Cod. funzione", 120),
                    new("DESCR_FUNZIONE", "Funzione", 240),
                    new("FUNZIONE_ATTIVA", "Funzione attiva", 115, "center", true, "flagYN"))),
        },
        "ANAPERSONALE",
        "Personale",
        "ID_DIPENDENTE",
        "PA",
        true,
        null);
}
