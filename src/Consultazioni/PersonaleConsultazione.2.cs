/*
 * Defines the Personale consultation as one static descriptor with six tabs over employee records,
 * each tab pairing a SQL query with search criteria and grid columns. Every query reuses the
 * shared PersonaleFrom join block on PER_ANAGRAFICA aliased PA, and every tab keys its rows on
 * PA.ID_DIPENDENTE, so tabs joined to child tables return one row per child entry with the
 * employee repeated. Criteria lists are assembled by Anagrafica or DocumentCriteria and column
 * lists by Columns, each call building a fresh list. Static initializers run in textual order, so
 * the SQL strings and the shared criteria Funzione and Esecutore must stay declared above
 * Descriptor, which reads them.
 */
namespace Syrilio.Consultazioni;

/// <summary>
/// Consultazione Personale: anagrafica dipendenti, carriere e riferimenti collegati.
/// </summary>
public static class PersonaleConsultazione
{
    /// <summary>
    /// KORD dei promemoria e dei documenti collegati al dipendente.
    /// </summary>
    public const int Kord = 7;

    /// <summary>
    /// Filtro sul codice di una funzione assegnata al dipendente.
    /// </summary>
    private static readonly CriterionDef Funzione = CriterionDef.PrefixLike(
        "funzione",
        "EXISTS (SELECT 1 FROM MSQ_PERS_FUNZIONI MPF2 INNER JOIN MSQ_FUNZIONI MF2 ON MF2.ID_FUNZIONE = MPF2.ID_FUNZIONE WHERE MPF2.ID_DIPENDENTE = PA.ID_DIPENDENTE AND MF2.COD_FUNZIONE LIKE {0})",
        null);

    /// <summary>
    /// Filtro sull'esecutore del promemoria: senza esecutore, non attuati, attuati.
    /// </summary>
    private static readonly CriterionDef Esecutore = CriterionDef.TriStateSet(
        "esecutore",
        new (string, string)[]
        {
            ("senza", "DP.ID_ESECUTORE IS NULL"),
            ("nonAttuati", "DP.ID_ESECUTORE IS NOT NULL AND DP.DATA_CHIUSURA IS NULL"),
            ("attuati", "DP.ID_ESECUTORE IS NOT NULL AND DP.DATA_CHIUSURA IS NOT NULL")
        });

    /// <summary>
    /// Join block shared by all six queries. Every join is LEFT, so no employee is dropped for a
    /// missing type, relationship, study title, country, province or user. The department is
    /// reached through the linked user (NU), so an employee with no ID_UTENTE gets a null
    /// DESCR_REPARTO. The leading empty line makes FROM start on its own line when the block is
    /// interpolated after a select list, and each query appends its own joins after it.
    /// </summary>
    private const string PersonaleFrom = """

        FROM PER_ANAGRAFICA PA
        LEFT JOIN PER_TIPI_ANAGR PTA ON PTA.ID_TIPO_ANAGR = PA.ID_TIPO_ANAGR
        LEFT JOIN PER_TIPI_RAPPORTO PTR ON PTR.ID_TIPO_RAPPORTO = PA.ID_TIPO_RAPPORTO
        LEFT JOIN TAB_TITOLI_DI_STUDIO TTS ON TTS.ID_TITOLO_DI_STUDIO = PA.ID_TITOLO_DI_STUDIO
        LEFT JOIN TAB_STATI TS ON TS.COD_STATO = PA.COD_STATO
        LEFT JOIN TAB_PROVINCE TP ON TP.COD_PROVINCIA = PA.COD_PROVINCIA
        LEFT JOIN NGT_UTENTI NU ON NU.ID_UTENTE = PA.ID_UTENTE
        LEFT JOIN NGT_REPARTI NR ON NR.ID_REPARTO = NU.ID_REPARTO
        """;

    /// <summary>
    /// Criteri di ricerca comuni alle schede anagrafiche.
    /// </summary>
    private static List<CriterionDef> Core() =>
    [
        CriterionDef.PrefixLike("matricola", "PA.NRO_MATRICOLA"),
        CriterionDef.PrefixLike("cognome", "PA.COGNOME"),
        CriterionDef.PrefixLike("nome", "PA.NOME"),
        CriterionDef.Flag("soloPotenziali", "PA.STATO = '3'"),
        CriterionDef.FlagOff("ancheChiusi", "PA.STATO <> '2'")
    ];

    /// <summary>
    /// Criteri multi-select sulle caratterizzazioni (match-any e match-all).
    /// </summary>
    private static List<CriterionDef> Tags() =>
    [
        CriterionDef.IdList(
            "tipiCaratterizzazione",
            "PA.ID_DIPENDENTE IN (SELECT ID_DIPENDENTE FROM PER_CARATTERIZZAZIONI WHERE ID_TIPO_CARATT IN ({0}))",
            presetKey: "tipiCaratterizzazionePersonale"),
        CriterionDef.IdList(
            "tipiCaratterizzazioneTutte",
            "(SELECT COUNT(DISTINCT PCX.ID_TIPO_CARATT) FROM PER_CARATTERIZZAZIONI PCX WHERE PCX.ID_DIPENDENTE = PA.ID_DIPENDENTE AND PCX.ID_TIPO_CARATT IN ({0})) = {1}",
            presetKey: "tipiCaratterizzazionePersonale")
    ];

    /// <summary>
    /// Criteri anagrafici, funzione e caratterizzazioni, seguiti dai criteri specifici della scheda.
    /// </summary>
    private static List<CriterionDef> Anagrafica(params CriterionDef[] extra)
    {
        // Core returns a new list on each call, so the extras appended below never end up in
        // another tab's criteria.
        var l = Core();
        // Funzione is a single shared instance read while Descriptor is being initialized, so it
        // must stay declared above Descriptor or a null would be added here. Its EXISTS subquery
        // uses its own aliases MPF2 and MF2, so in the Funzioni tab it keeps every function row of
        // an employee who holds any matching function, not only the matching rows.
        l.Add(Funzione);
        // Both caratterizzazione criteria are added. The all-match one counts the distinct
        // selected types the employee has and compares that count with {1}: with types 4 and 9
        // selected, an employee holding both counts 2 and one holding only type 4 counts 1.
        l.AddRange(Tags());
        // Tab-specific criteria go last, after the five core ones, Funzione and the two tag
        // criteria; the Promemoria tab thus ends with 5 + 1 + 2 + 7 = 15 criteria, while Generale
        // and Carriera have 8.
        l.AddRange(extra);
        return l;
    }

    /// <summary>
    /// Criteri di matricola, cognome e nome, seguiti dai criteri specifici della scheda documenti.
    /// </summary>
    private static List<CriterionDef> DocumentCriteria(params CriterionDef[] extra)
    {
        // Document tabs get only matricola, cognome and nome, so they carry no criterion on
        // PA.STATO, no Funzione and no caratterizzazioni. These three entries repeat the first
        // three of Core, so a change to one set has to be repeated in the other.
        var l = new List<CriterionDef>
        {
            CriterionDef.PrefixLike("matricola", "PA.NRO_MATRICOLA"),
            CriterionDef.PrefixLike("cognome", "PA.COGNOME"),
            CriterionDef.PrefixLike("nome", "PA.NOME")
        };
        // Documenti ends with 3 + 2 = 5 criteria and Documenti collegati with 3 + 1 = 4.
        l.AddRange(extra);
        return l;
    }

    /// <summary>
    /// Colonne comuni a tutte le schede.
    /// </summary>
    private static List<ColumnSpec> BaseColumns() =>
    [
        new("ID_DIPENDENTE", "Id", null, null, false),
        new("STATO", "Stato", 70, Align: "center", Conditional: "stato"),
        new("NRO_MATRICOLA", "Matricola", 105),
        new("COGNOME", "Cognome", 170),
        new("NOME", "Nome", 150),
        new("DESCR_TIPO_ANAGR", "Tipo anagrafica", 170),
        new("DESCR_REPARTO", "Reparto", 160)
    ];

    /// <summary>
    /// Colonne comuni seguite dalle colonne specifiche della scheda.
    /// </summary>
    private static List<ColumnSpec> Columns(params ColumnSpec[] extra)
    {
        // BaseColumns builds a new list on each call, so each tab owns its column list. The seven
        // base columns come first, the hidden ID_DIPENDENTE included, and the tab's columns follow
        // in the order given; Generale shows 7 + 12 = 19 columns. Every tab's SELECT must
        // therefore return STATO, NRO_MATRICOLA, COGNOME, NOME, DESCR_TIPO_ANAGR and
        // DESCR_REPARTO.
        var l = BaseColumns();
        l.AddRange(extra);
        return l;
    }

    /// <summary>
    /// Registry query with one row per employee, since PersonaleFrom has only LEFT joins. NOTE_TXT
    /// is cut to its first 5000 characters with SUBSTRING, and the country description is aliased
    /// DESCR_NAZIONE.
    /// </summary>
    private static readonly string Generale = $"""

        SELECT PA.ID_DIPENDENTE, PA.ID_UTENTE, PA.NRO_MATRICOLA, PA.STATO,
          PTA.DESCR_TIPO_ANAGR, PA.COGNOME, PA.NOME,
          PA.INDIRIZZO, PA.CAP, PA.COMUNE, PA.COD_PROVINCIA, TP.DESCR_PROVINCIA,
          PA.COD_STATO, TS.DESCR_STATO AS DESCR_NAZIONE, PA.TELEFONO, PA.CELLULARE,
          PA.E_MAIL, PA.EMAIL_SECONDARIA, PA.DATA_NASCITA, PA.LUOGO_NASCITA, PA.SESSO,
          PA.CODICE_FISCALE, PA.PART_TIME, PA.DATA_ASSUNZIONE, PA.DATA_CESSAZIONE,
          PA.DATA_SCADENZA_PROVA, PTR.DESCR_TIPO_RAPPORTO, TTS.DESCR_TITOLO_DI_STUDIO,
          NR.DESCR_REPARTO, NU.DESCR_UTENTE, SUBSTRING(PA.NOTE_TXT, 1, 5000) AS NOTE_TXT
        {PersonaleFrom}
        """;

    /// <summary>
    /// The INNER JOIN on PER_CARRIERE yields one row per career entry, so employees with no entry
    /// are left out and an employee with three entries appears three times under the same
    /// PA.ID_DIPENDENTE. Function and qualification are LEFT joined, so an entry lacking them still
    /// shows, with nulls.
    /// </summary>
    private static readonly string Carriera = $"""

        SELECT PA.ID_DIPENDENTE, PA.ID_UTENTE, PA.NRO_MATRICOLA, PA.STATO,
          PTA.DESCR_TIPO_ANAGR, PA.COGNOME, PA.NOME, NR.DESCR_REPARTO,
          PCR.ID_CARRIERA, PCR.DA_DATA, PCR.A_DATA, PCR.NOTE,
          MF.ID_FUNZIONE, MF.COD_FUNZIONE, MF.DESCR_FUNZIONE,
          PQ.DESCR_QUALIFICA, PTR.DESCR_TIPO_RAPPORTO
        {PersonaleFrom}
        INNER JOIN PER_CARRIERE PCR ON PCR.ID_DIPENDENTE = PA.ID_DIPENDENTE
        LEFT JOIN MSQ_FUNZIONI MF ON MF.ID_FUNZIONE = PCR.ID_FUNZIONE
        LEFT JOIN PER_QUALIFICHE PQ ON PQ.ID_QUALIFICA = PCR.ID_QUALIFICA
        """;

    /// <summary>
    /// Both joins are INNER: only employees with at least one assigned function found in
    /// MSQ_FUNZIONI appear, one row per assignment. MF.ATTIVA is exposed as FUNZIONE_ATTIVA for the
    /// grid, while the soloFunzioniAttive criterion filters on MF.ATTIVA itself.
    /// </summary>
    private static readonly string Funzioni = $"""

        SELECT PA.ID_DIPENDENTE, PA.ID_UTENTE, PA.NRO_MATRICOLA, PA.STATO,
          PTA.DESCR_TIPO_ANAGR, PA.COGNOME, PA.NOME, NR.DESCR_REPARTO,
          MF.ID_FUNZIONE, MF.COD_FUNZIONE, MF.DESCR_FUNZIONE, MF.ATTIVA AS FUNZIONE_ATTIVA
        {PersonaleFrom}
        INNER JOIN MSQ_PERS_FUNZIONI MPF ON MPF.ID_DIPENDENTE = PA.ID_DIPENDENTE
        INNER JOIN MSQ_FUNZIONI MF ON MF.ID_FUNZIONE = MPF.ID_FUNZIONE
        """;

    /// <summary>
    /// Reminders are matched by DP.KORD_APP = 7 and DP.ID_ITEM = employee id; the 7 is a literal
    /// equal to Kord, so the two must be changed together. ESITO maps 'Y' to Positivo, 'N' to
    /// Negativo and any other value to NULL. The tab's Scope reads VUD.ID_UTENTE, DP.ID_UTENTE_INS
    /// and DP.ID_UTENTE_ULT_MOD, so the VUD join must remain here, and Esecutore's conditions name
    /// DP columns, so they only fit this query.
    /// </summary>
    private static readonly string Promemoria = $"""

        SELECT PA.ID_DIPENDENTE, PA.ID_UTENTE, PA.NRO_MATRICOLA, PA.STATO,
          PTA.DESCR_TIPO_ANAGR, PA.COGNOME, PA.NOME, NR.DESCR_REPARTO,
          DP.ID_PROMEMORIA, DP.PROMEMORIA_GRUPPO, DP.DESCR_PROMEMORIA,
          DTP.DESCR_TIPO_PROMEMORIA, DSP.DESCR_STATO_PROMEMORIA,
          DP.DATA_INIZIO_PROMEMORIA, DP.ORARIO_INIZIO, DP.ORARIO_FINE,
          DP.DATA_CHIUSURA, DP.NOTE_CHIUSURA, CASE DP.ESITO WHEN 'Y' THEN 'Positivo' WHEN 'N' THEN 'Negativo' ELSE NULL END AS ESITO,
          VUD.DESCR_DIPENDENTE AS DESCR_ESECUTORE,
          NU1.DESCR_UTENTE AS DESCR_UTENTE_INS, DP.DATA_INS,
          NU2.DESCR_UTENTE AS DESCR_UTENTE_ULT_MOD, DP.DATA_ULTIMA_MOD,
          NU3.DESCR_UTENTE AS DESCR_UTENTE_CHIUSURA
        {PersonaleFrom}
        INNER JOIN DIS_PROMEMORIA DP ON DP.KORD_APP = 7 AND DP.ID_ITEM = PA.ID_DIPENDENTE
        LEFT JOIN DIS_TIPI_PROMEMORIA DTP ON DTP.ID_TIPO_PROMEMORIA = DP.ID_TIPO_PROMEMORIA
        LEFT JOIN DIS_STATI_PROMEMORIA DSP ON DSP.ID_STATO_PROMEMORIA = DP.ID_STATO_PROMEMORIA
        LEFT JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = DP.ID_ESECUTORE
        LEFT JOIN NGT_UTENTI NU1 ON NU1.ID_UTENTE = DP.ID_UTENTE_INS
        LEFT JOIN NGT_UTENTI NU2 ON NU2.ID_UTENTE = DP.ID_UTENTE_ULT_MOD
        LEFT JOIN NGT_UTENTI NU3 ON NU3.ID_UTENTE = DP.ID_UTENTE_CHIUSURA
        """;

    /// <summary>
    /// Files come from DOC_ALTRI_FILE with ID_ORIGINE = 7, again the literal value of Kord, linked
    /// directly by ID_DIPENDENTE, one row per file. DOC_FILES is LEFT joined for IS_COMPRESSED and
    /// FILE_SIZE, so a file row with no DOC_FILES match still appears, with nulls there. The gruppo
    /// and descrizioneDocumento criteria of this tab filter on the DCG and DAF aliases defined
    /// here.
    /// </summary>
    private static readonly string Documenti = $"""

        SELECT PA.ID_DIPENDENTE, PA.ID_UTENTE, PA.NRO_MATRICOLA, PA.STATO,
          PTA.DESCR_TIPO_ANAGR, PA.COGNOME, PA.NOME, NR.DESCR_REPARTO,
          DAF.ID_FILE, DAF.ID_DOC_FILE, DAF.ESTENSIONE_FILE, DCG.DESCR_GRUPPO,
          DAF.DESCRIZIONE, DAF.DATA_CREAZIONE, DAF.DATA_ULTIMA_MOD,
          NU1.DESCR_UTENTE AS DESCR_CREATORE, NU2.DESCR_UTENTE AS DESCR_MODIFICATORE,
          DF.IS_COMPRESSED, DF.FILE_SIZE
        {PersonaleFrom}
        INNER JOIN DOC_ALTRI_FILE DAF ON DAF.ID_ORIGINE = 7 AND DAF.ID_DIPENDENTE = PA.ID_DIPENDENTE
        LEFT JOIN DOC_COMM_GROUPS DCG ON DCG.ID_DOC_COMM_GROUP = DAF.ID_DOC_COMM_GROUP
        LEFT JOIN NGT_UTENTI NU1 ON NU1.ID_UTENTE = DAF.ID_CREATORE
        LEFT JOIN NGT_UTENTI NU2 ON NU2.ID_UTENTE = DAF.ID_UTENTE_ULT_MOD
        LEFT JOIN DOC_FILES DF ON DF.ID_DOC_FILE = DAF.ID_DOC_FILE
        """;

    /// <summary>
    /// Linked documents need both a PER_DOCUMENTI row and a matching row in V_DOC_REVISIONI_VALIDE,
    /// both INNER joins, so a linked document with no row in that view is not listed. The
    /// descrizioneDocumento criterion of this tab targets V.DESCR_DOCUMENTO from this view.
    /// </summary>
    private static readonly string Collegati = $"""

        SELECT PA.ID_DIPENDENTE, PA.ID_UTENTE, PA.NRO_MATRICOLA, PA.STATO,
          PTA.DESCR_TIPO_ANAGR, PA.COGNOME, PA.NOME, NR.DESCR_REPARTO,
          PD.ID_DOCUMENTO, PD.ID_REVISIONE, PD.NOTE,
          V.COD_DOCUMENTO, V.DESCR_DOCUMENTO, V.DESCR_TIPO_DOCUMENTO,
          V.NRO_REVISIONE, V.DATA_APPROVAZIONE, V.ESTENSIONE_FILE, V.DESCR_UBICAZIONE
        {PersonaleFrom}
        INNER JOIN PER_DOCUMENTI PD ON PD.ID_DIPENDENTE = PA.ID_DIPENDENTE
        INNER JOIN V_DOC_REVISIONI_VALIDE V ON V.ID_DOCUMENTO = PD.ID_DOCUMENTO
        """;

    /// <summary>
    /// Descrittore della consultazione.
    /// </summary>
    public static readonly ConsultazioneDescriptor Descriptor = new(
        Key: "personale",
        Kord: Kord,
        Tabs: new List<ConsultazioneTab>
        {
            new(
                Key: "generale",
                Label: "Dati anagrafici",
                Sql: Generale,
                KeyColumn: "PA.ID_DIPENDENTE",
                Criteria: Anagrafica(),
                PaginaPerDefault: true,
                RicercaAvviataPerDefault: true,
                Columns: Columns(
                    new("INDIRIZZO", "Indirizzo", 220),
                    new("CAP", "CAP", 70),
                    new("COMUNE", "Comune", 150),
                    new("COD_PROVINCIA", "Prov.", 65, Align: "center"),
                    new("TELEFONO", "Telefono", 130),
                    new("CELLULARE", "Cellulare", 130),
                    new("E_MAIL", "E-mail", 220),
                    new("DATA_NASCITA", "Data nascita", 110),
                    new("DATA_ASSUNZIONE", "Data assunzione", 115),
                    new("DATA_CESSAZIONE", "Data cessazione", 115),
                    new("DESCR_TIPO_RAPPORTO", "Tipo rapporto", 160),
                    new("NOTE_TXT", "Note", 220))),
            new(
                Key: "carriera",
                Label: "Carriera",
                Sql: Carriera,
                KeyColumn: "PA.ID_DIPENDENTE",
                Criteria: Anagrafica(),
                PaginaPerDefault: false,
                RicercaAvviataPerDefault: false,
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
                Key: "promemoria",
                Label: "Promemoria",
                Sql: Promemoria,
                KeyColumn: "PA.ID_DIPENDENTE",
                Criteria: Anagrafica(
                    CriterionDef.DateFrom("daDataInizio", "DP.DATA_INIZIO_PROMEMORIA"),
                    CriterionDef.DateTo("aDataInizio", "DP.DATA_INIZIO_PROMEMORIA"),
                    CriterionDef.DateFrom("daDataChiusura", "DP.DATA_CHIUSURA"),
                    CriterionDef.DateTo("aDataChiusura", "DP.DATA_CHIUSURA"),
                    CriterionDef.IdList("tipiPromemoria", "DP.ID_TIPO_PROMEMORIA"),
                    CriterionDef.IdList("statiPromemoria", "DP.ID_STATO_PROMEMORIA"),
                    Esecutore),
                PaginaPerDefault: false,
                RicercaAvviataPerDefault: false,
                Scope: "(VUD.ID_UTENTE = @userId OR DP.ID_UTENTE_INS = @userId OR DP.ID_UTENTE_ULT_MOD = @userId OR 1 = @tutte)",
                Columns: Columns(
                    new("ID_PROMEMORIA", "N. ro", 80),
                    new("DESCR_PROMEMORIA", "Descrizione", 250),
                    new("DESCR_TIPO_PROMEMORIA", "Tipo", 150),
                    new("DESCR_STATO_PROMEMORIA", "Stato promemoria", 150),
                    new("DATA_INIZIO_PROMEMORIA", "Data", 105),
                    new("DESCR_ESECUTORE", "Esecutore", 170))),
            new(
                Key: "documenti",
                Label: "Documenti comunicazioni",
                Sql: Documenti,
                KeyColumn: "PA.ID_DIPENDENTE",
                Criteria: DocumentCriteria(
                    CriterionDef.PrefixLike("gruppo", "DCG.DESCR_GRUPPO"),
                    CriterionDef.PrefixLike("descrizioneDocumento", "DAF.DESCRIZIONE")),
                PaginaPerDefault: false,
                RicercaAvviataPerDefault: false,
                Columns: Columns(
                    new("ID_FILE", "Id file", null, null, false),
                    new("ESTENSIONE_FILE", "Tipo file", 90, Align: "center", Conditional: "fileIcon"),
                    new("DESCR_GRUPPO", "Gruppo", 140),
                    new("DESCRIZIONE", "Descrizione documento", 280),
                    new("DATA_CREAZIONE", "Creato il", 110),
                    new("DESCR_CREATORE", "Creato da", 160))),
            new(
                Key: "docCollegati",
                Label: "Documenti collegati",
                Sql: Collegati,
                KeyColumn: "PA.ID_DIPENDENTE",
                Criteria: DocumentCriteria(
                    CriterionDef.PrefixLike("descrizioneDocumento", "V.DESCR_DOCUMENTO")),
                PaginaPerDefault: false,
                RicercaAvviataPerDefault: false,
                Columns: Columns(
                    new("ID_DOCUMENTO", "Id documento", null, null, false),
                    new("COD_DOCUMENTO", "Codice documento", 140),
                    new("DESCR_DOCUMENTO", "Descrizione documento", 260),
                    new("DESCR_TIPO_DOCUMENTO", "Tipo documento", 180),
                    new("NRO_REVISIONE", "Rev.", 65, Align: "right"),
                    new("DATA_APPROVAZIONE", "Data approvazione", 120),
                    new("NOTE", "Note", 220))),
            new(
                Key: "funzioni",
                Label: "Funzioni",
                Sql: Funzioni,
                KeyColumn: "PA.ID_DIPENDENTE",
                Criteria: Anagrafica(CriterionDef.Flag("soloFunzioniAttive", "MF.ATTIVA = 'Y'", defaultOn: true)),
                PaginaPerDefault: false,
                RicercaAvviataPerDefault: false,
                Columns: Columns(
                    new("ID_FUNZIONE", "Id funzione", null, null, false),
                    new("COD_FUNZIONE", "Cod. funzione", 120),
                    new("DESCR_FUNZIONE", "Funzione", 240),
                    new("FUNZIONE_ATTIVA", "Funzione attiva", 115, Align: "center", Conditional: "flagYN")))
        },
        Domain: "ANAPERSONALE",
        Label: "Personale",
        EntityIdColumn: "ID_DIPENDENTE",
        BaseAlias: "PA",
        PerCdata: true);
}
