/*
 * Defines the Privati search as one static descriptor with four tabs. Each tab pairs a fixed SQL
 * query over CIT_ANAGRAFICA with a list of filter criteria and a list of grid columns. The helper
 * methods build a fresh list on every call: Core supplies the code, name and status criteria that
 * every tab shares, Anagrafica adds the characterization-tag criteria, With leaves them out, and
 * Columns puts the same five identity columns in front of each grid. All four queries select
 * CA.ID_CITTADINI, which each tab also names as its key expression. The reminder and document
 * queries contain the literal 46, which equals Kord, so the two must be changed together.
 */
using System.Collections.Generic;

namespace Syrilio.Consultazioni;

/// <summary>Descrittore della ricerca Privati.</summary>
public static class PrivatiConsultazione
{
    /// <summary>Codice applicativo del modulo Privati (KORD_APP).</summary>
    public const int Kord = 46;

    /// <summary>
    /// Status filter on CA.COD_STATO. It is passed only to the general tab, so the other tabs never
    /// offer it.
    /// </summary>
    private static readonly CriterionDef Stato = CriterionDef.PrefixLike("stato", "CA.COD_STATO");
    /// <summary>
    /// The three conditions split reminders by executor and closure: none assigned, assigned and
    /// still open, assigned and closed. They test only IS NULL and IS NOT NULL, so each reminder
    /// row satisfies exactly one of them.
    /// </summary>
    private static readonly CriterionDef Esecutore = CriterionDef.TriStateSet("esecutore", new[]
    {
        ("senza", "DP.ID_ESECUTORE IS NULL"),
        ("nonAttuati", "DP.ID_ESECUTORE IS NOT NULL AND DP.DATA_CHIUSURA IS NULL"),
        ("attuati", "DP.ID_ESECUTORE IS NOT NULL AND DP.DATA_CHIUSURA IS NOT NULL")
    });

    /// <summary>
    /// Uses LEFT JOINs, so a private with no type, province, country or education row still
    /// appears, with null descriptions. DISTINCT removes duplicate rows that a lookup table with
    /// repeated keys would otherwise produce.
    /// </summary>
    private const string Generale = @"
SELECT DISTINCT CA.ID_CITTADINI, CA.CODICE, CA.COGNOME, CA.NOME, CA.STATO,
  CTA.DESCR_TIPO_ANAGR, CA.INDIRIZZO, CA.CAP, CA.COMUNE, CA.COD_PROVINCIA,
  TP.DESCR_PROVINCIA, CA.COD_STATO, TS.DESCR_STATO, CA.TELEFONO, CA.CELLULARE,
  CA.E_MAIL, CA.DATA_NASCITA, CA.LUOGO_NASCITA, CA.SESSO, CA.CODICE_FISCALE,
  CA.STATO_CIVILE, TTS.DESCR_TITOLO_DI_STUDIO, CA.NOTE_TXT
FROM CIT_ANAGRAFICA CA
LEFT JOIN CIT_TIPI_ANAGR CTA ON CTA.ID_TIPO_ANAGR = CA.ID_TIPO_ANAGR
LEFT JOIN TAB_PROVINCE TP ON TP.COD_PROVINCIA = CA.COD_PROVINCIA
LEFT JOIN TAB_STATI TS ON TS.COD_STATO = CA.COD_STATO
LEFT JOIN TAB_TITOLI_DI_STUDIO TTS ON TTS.ID_TITOLO_DI_STUDIO = CA.ID_TITOLO_DI_STUDIO";

    /// <summary>
    /// The INNER JOIN keeps only privates that have at least one reminder, with one row per
    /// reminder. KORD_APP = 46 restricts reminders to this module and must match Kord. ESITO is
    /// turned from 'Y'/'N' into text, and any other value becomes NULL.
    /// </summary>
    private const string Promemoria = @"
SELECT CA.ID_CITTADINI, CA.CODICE, CA.COGNOME, CA.NOME, CA.STATO,
  DP.ID_PROMEMORIA, DP.PROMEMORIA_GRUPPO, DP.DESCR_PROMEMORIA,
  DTP.DESCR_TIPO_PROMEMORIA, DSP.DESCR_STATO_PROMEMORIA,
  DP.DATA_INIZIO_PROMEMORIA, DP.ORARIO_INIZIO, DP.ORARIO_FINE,
  DP.DATA_CHIUSURA, DP.NOTE_CHIUSURA, CASE DP.ESITO WHEN 'Y' THEN 'Positivo' WHEN 'N' THEN 'Negativo' ELSE NULL END AS ESITO,
  VUD.DESCR_DIPENDENTE AS DESCR_ESECUTORE,
  NU1.DESCR_UTENTE AS DESCR_UTENTE_INS, DP.DATA_INS,
  NU2.DESCR_UTENTE AS DESCR_UTENTE_ULT_MOD, DP.DATA_ULTIMA_MOD,
  NU3.DESCR_UTENTE AS DESCR_UTENTE_CHIUSURA
FROM CIT_ANAGRAFICA CA
INNER JOIN DIS_PROMEMORIA DP ON DP.KORD_APP = 46 AND DP.ID_ITEM = CA.ID_CITTADINI
LEFT JOIN DIS_TIPI_PROMEMORIA DTP ON DTP.ID_TIPO_PROMEMORIA = DP.ID_TIPO_PROMEMORIA
LEFT JOIN DIS_STATI_PROMEMORIA DSP ON DSP.ID_STATO_PROMEMORIA = DP.ID_STATO_PROMEMORIA
LEFT JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = DP.ID_ESECUTORE
LEFT JOIN NGT_UTENTI NU1 ON NU1.ID_UTENTE = DP.ID_UTENTE_INS
LEFT JOIN NGT_UTENTI NU2 ON NU2.ID_UTENTE = DP.ID_UTENTE_ULT_MOD
LEFT JOIN NGT_UTENTI NU3 ON NU3.ID_UTENTE = DP.ID_UTENTE_CHIUSURA";

    /// <summary>
    /// Gives one row per file attached to a private, limited by ID_ORIGINE = 46, the same value as
    /// Kord. The extension is upper-cased, so the fileIcon column receives a single casing. A file
    /// with no DOC_FILES row keeps null size and compression fields.
    /// </summary>
    private const string Documenti = @"
SELECT CA.ID_CITTADINI, CA.CODICE, CA.COGNOME, CA.NOME, CA.STATO,
  DAF.ID_FILE, DAF.ID_DOC_FILE, UPPER(DAF.ESTENSIONE_FILE) AS ESTENSIONE_FILE,
  DCG.DESCR_GRUPPO, DAF.DESCRIZIONE, DAF.DATA_CREAZIONE, DAF.DATA_ULTIMA_MOD,
  NU1.DESCR_UTENTE AS DESCR_CREATORE, NU2.DESCR_UTENTE AS DESCR_MODIFICATORE,
  DF.IS_COMPRESSED, DF.FILE_SIZE
FROM CIT_ANAGRAFICA CA
INNER JOIN DOC_ALTRI_FILE DAF ON DAF.ID_ORIGINE = 46 AND DAF.ID_CITTADINI = CA.ID_CITTADINI
LEFT JOIN DOC_COMM_GROUPS DCG ON DCG.ID_DOC_COMM_GROUP = DAF.ID_DOC_COMM_GROUP
LEFT JOIN NGT_UTENTI NU1 ON NU1.ID_UTENTE = DAF.ID_CREATORE
LEFT JOIN NGT_UTENTI NU2 ON NU2.ID_UTENTE = DAF.ID_UTENTE_ULT_MOD
LEFT JOIN DOC_FILES DF ON DF.ID_DOC_FILE = DAF.ID_DOC_FILE";

    /// <summary>
    /// Both joins are INNER, so only privates that have a linked document with a row in
    /// V_DOC_REVISIONI_VALIDE are returned. This is the only query that does not filter on 46.
    /// </summary>
    private const string Collegati = @"
SELECT CA.ID_CITTADINI, CA.CODICE, CA.COGNOME, CA.NOME, CA.STATO,
  CD.ID_DOCUMENTO, CD.ID_REVISIONE, CD.NOTE,
  V.COD_DOCUMENTO, V.DESCR_DOCUMENTO, V.DESCR_TIPO_DOCUMENTO,
  V.NRO_REVISIONE, V.DATA_APPROVAZIONE, V.ESTENSIONE_FILE, V.DESCR_UBICAZIONE
FROM CIT_ANAGRAFICA CA
INNER JOIN CIS_DOCUMENTI CD ON CD.ID_CITTADINI = CA.ID_CITTADINI
INNER JOIN V_DOC_REVISIONI_VALIDE V ON V.ID_DOCUMENTO = CD.ID_DOCUMENTO";

    /// <summary>
    /// Returns a new list on each call, so the tabs can append their own criteria without sharing
    /// one list. soloPotenziali selects rows whose STATO is '3'. ancheChiusi holds a condition that
    /// excludes rows whose STATO is '2'.
    /// </summary>
    private static List<CriterionDef> Core() => new()
    {
        CriterionDef.PrefixLike("codice", "CA.CODICE"),
        CriterionDef.PrefixLike("cognome", "CA.COGNOME"),
        CriterionDef.PrefixLike("nome", "CA.NOME"),
        CriterionDef.Flag("soloPotenziali", "CA.STATO = '3'"),
        CriterionDef.FlagOff("ancheChiusi", "CA.STATO <> '2'")
    };

    /// <summary>
    /// Both criteria use the same lookup key and differ in how they match. The first admits a
    /// private that has any selected type. The second counts the distinct selected types a private
    /// has and compares the count with {1}. If {1} is the number of selected ids, for example ids 4
    /// and 7 with {1} = 2, it admits only privates that carry both types.
    /// </summary>
    private static List<CriterionDef> Tags() => new()
    {
        CriterionDef.IdList("tipiCaratterizzazione",
            "CA.ID_CITTADINI IN (SELECT ID_CITTADINI FROM CIT_CARATTERIZZAZIONI WHERE ID_TIPO_CARATT IN ({0}))",
            lookupKey: "tipiCaratterizzazionePrivati"),
        CriterionDef.IdList("tipiCaratterizzazioneTutte",
            "(SELECT COUNT(DISTINCT CCX.ID_TIPO_CARATT) FROM CIT_CARATTERIZZAZIONI CCX WHERE CCX.ID_CITTADINI = CA.ID_CITTADINI AND CCX.ID_TIPO_CARATT IN ({0})) = {1}",
            lookupKey: "tipiCaratterizzazionePrivati")
    };

    /// <summary>
    /// Used by the general and reminder tabs. Criteria are ordered as core, then tags, then the
    /// tab's extras.
    /// </summary>
    private static List<CriterionDef> Anagrafica(params CriterionDef[] extra)
    {
        // Starts from a fresh core list, so the AddRange calls below change only this tab's copy.
        var definitions = Core();
        definitions.AddRange(Tags());
        // An empty extra array adds nothing and leaves only the core and tag criteria.
        definitions.AddRange(extra);
        return definitions;
    }

    /// <summary>
    /// Builds the criteria for the two document tabs: the core criteria plus extras, without the
    /// tag criteria.
    /// </summary>
    private static List<CriterionDef> With(params CriterionDef[] extra)
    {
        // A fresh list, as in Anagrafica, so the documenti and docCollegati tabs do not share
        // criteria.
        var definitions = Core();
        definitions.AddRange(extra);
        return definitions;
    }

    /// <summary>
    /// The identity columns that open every grid. ID_CITTADINI comes first and is hidden, so each
    /// row carries the key that all four queries select.
    /// </summary>
    private static List<ColumnSpec> Base() => new()
    {
        new ColumnSpec("ID_CITTADINI", "Id", Visible: false),
        new ColumnSpec("STATO", "Stato", 70, "center", Style: "stato"),
        new ColumnSpec("CODICE", "Codice", 115),
        new ColumnSpec("COGNOME", "Cognome", 175),
        new ColumnSpec("NOME", "Nome", 155)
    };

    /// <summary>
    /// Places the tab's columns after the five base columns, so the identity columns always appear
    /// first and in the same order.
    /// </summary>
    private static List<ColumnSpec> Columns(params ColumnSpec[] extra)
    {
        // Base builds a new list on each call, so adding one tab's columns does not change another
        // tab's grid.
        var columns = Base();
        columns.AddRange(extra);
        return columns;
    }

    /// <summary>Scheda Privati con quattro tab.</summary>
    public static readonly ConsultazioneDescriptor Descriptor = new(
        Module: "privati",
        Kord: Kord,
        Tabs:
        [
            new ConsultazioneTab("generale", "Dati anagrafici", Generale, "CA.ID_CITTADINI",
                Anagrafica(Stato),
                DeferUntilPressed: true,
                Columns: Columns(
                    new ColumnSpec("DESCR_TIPO_ANAGR", "Tipo anagrafica", 170),
                    new ColumnSpec("INDIRIZZO", "Indirizzo", 220),
                    new ColumnSpec("CAP", "CAP", 70),
                    new ColumnSpec("COMUNE", "Comune", 150),
                    new ColumnSpec("COD_PROVINCIA", "Prov.", 65, "center"),
                    new ColumnSpec("TELEFONO", "Telefono", 130),
                    new ColumnSpec("CELLULARE", "Cellulare", 130),
                    new ColumnSpec("E_MAIL", "E-mail", 220),
                    new ColumnSpec("DATA_NASCITA", "Data nascita", 110),
                    new ColumnSpec("CODICE_FISCALE", "Codice fiscale", 150),
                    new ColumnSpec("NOTE_TXT", "Note", 220))),
            new ConsultazioneTab("promemoria", "Promemoria", Promemoria, "CA.ID_CITTADINI",
                Anagrafica(
                    CriterionDef.DateFrom("daDataInizio", "DP.DATA_INIZIO_PROMEMORIA"),
                    CriterionDef.DateTo("aDataInizio", "DP.DATA_INIZIO_PROMEMORIA"),
                    CriterionDef.DateFrom("daDataChiusura", "DP.DATA_CHIUSURA"),
                    CriterionDef.DateTo("aDataChiusura", "DP.DATA_CHIUSURA"),
                    CriterionDef.IdList("tipiPromemoria", "DP.ID_TIPO_PROMEMORIA"),
                    CriterionDef.IdList("statiPromemoria", "DP.ID_STATO_PROMEMORIA"),
                    Esecutore),
                InnerWhere: "(VUD.ID_UTENTE = @userId OR DP.ID_UTENTE_INS = @userId OR DP.ID_UTENTE_ULT_MOD = @userId OR 1 = @tutte)",
                Columns: Columns(
                    new ColumnSpec("ID_PROMEMORIA", "N. ro", 80),
                    new ColumnSpec("DESCR_PROMEMORIA", "Descrizione", 250),
                    new ColumnSpec("DESCR_TIPO_PROMEMORIA", "Tipo", 150),
                    new ColumnSpec("DESCR_STATO_PROMEMORIA", "Stato promemoria", 150),
                    new ColumnSpec("DATA_INIZIO_PROMEMORIA", "Data", 105),
                    new ColumnSpec("DESCR_ESECUTORE", "Esecutore", 170))),
            new ConsultazioneTab("documenti", "Documenti comunicazioni", Documenti, "CA.ID_CITTADINI",
                With(CriterionDef.PrefixLike("gruppo", "DCG.DESCR_GRUPPO"),
                    CriterionDef.PrefixLike("descrizioneDocumento", "DAF.DESCRIZIONE")),
                Columns: Columns(
                    new ColumnSpec("ID_FILE", "Id file", Visible: false),
                    new ColumnSpec("ESTENSIONE_FILE", "Tipo file", 90, "center", Style: "fileIcon"),
                    new ColumnSpec("DESCR_GRUPPO", "Gruppo", 140),
                    new ColumnSpec("DESCRIZIONE", "Descrizione documento", 280),
                    new ColumnSpec("DATA_CREAZIONE", "Creato il", 110),
                    new ColumnSpec("DESCR_CREATORE", "Creato da", 160))),
            new ConsultazioneTab("docCollegati", "Documenti collegati", Collegati, "CA.ID_CITTADINI",
                With(CriterionDef.PrefixLike("descrizioneDocumento", "V.DESCR_DOCUMENTO")),
                Columns: Columns(
                    new ColumnSpec("ID_DOCUMENTO", "Id documento", Visible: false),
                    new ColumnSpec("COD_DOCUMENTO", "Codice documento", 140),
                    new ColumnSpec("DESCR_DOCUMENTO", "Descrizione documento", 260),
                    new ColumnSpec("DESCR_TIPO_DOCUMENTO", "Tipo documento", 180),
                    new ColumnSpec("NRO_REVISIONE", "Rev.", 65, "right"),
                    new ColumnSpec("DATA_APPROVAZIONE", "Data approvazione", 120),
                    new ColumnSpec("ESTENSIONE_FILE", "Tipo file", 90, "center", Style: "fileIcon"),
                    new ColumnSpec("DESCR_UBICAZIONE", "Ubicazione", 220),
                    new ColumnSpec("NOTE", "Note", 220))),
        ],
        "EVENTI",
        "Privati",
        "ID_CITTADINI",
        "CA",
        true);
}
