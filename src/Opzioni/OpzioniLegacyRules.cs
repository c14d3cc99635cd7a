/*
 * Holds per-table rules for option rows: insert defaults keyed by the section's table name,
 * validation that reports the first broken rule, and cascades that keep document-type flags
 * consistent after edits. InsertDefaults builds the defaults, and ApplyInsertDefaults copies them
 * into a row under edit without touching columns already present. ValidateRow reads columns by
 * case-insensitive name and returns a single issue naming the column to fix, or null when the row
 * passes. ApplyDocumentTypeCascade rewrites dependent columns of a document-type row in place,
 * acting only on the columns reported as changed.
 */
using System.Globalization;

namespace Syrilio.Opzioni;

/// <summary>
/// Every member is static and the only field is a read-only array, so calls do not depend on each
/// other's order.
/// </summary>
public static class OpzioniLegacyRules
{
    /// <summary>
    /// Returns a new case-insensitive map each call; a table with no rules in either helper yields
    /// an empty map.
    /// </summary>
    public static IReadOnlyDictionary<string, object?> InsertDefaults(OpzioniCatalog.Section section)
    {
        var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        // Table defaults are written after shared ones, so if both set the same column, the table
        // value wins.
        AddSharedDefaults(section, values);
        AddTableDefaults(section, values);
        return values;
    }

    /// <summary>
    /// Fills gaps in a caller-owned row; key matching uses the caller dictionary's own comparer,
    /// not this class's.
    /// </summary>
    public static void ApplyInsertDefaults(OpzioniCatalog.Section section, IDictionary<string, object?> values)
    {
        // A column that is present but null is left null, because only absent keys receive a
        // default.
        foreach (var item in InsertDefaults(section))
            if (!values.ContainsKey(item.Key)) values[item.Key] = item.Value;
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure is returned, so a row with several
    /// problems reports only one. Table names are compared case-insensitively, and at most one
    /// table's block applies to a row.
    /// </summary>
    public static OpzioniValidationIssue? ValidateRow(OpzioniCatalog.Section section, IReadOnlyDictionary<string, object?> values)
    {
        // A missing column reads as null, which Blank treats as empty, so omitting REF_NAME fails
        // the same way as leaving it blank.
        if (Eq(section.Table, "EVA_REFERENCE_TYPES") && Blank(Value("REF_NAME", ref values)))
            return new("REF_NAME", "Indicare il nome del tipo riferimento");
        if (Eq(section.Table, "GCF_TIPI_CONTO") && Blank(Value("DESCR_TIPO_CONTO", ref values)))
            return new("DESCR_TIPO_CONTO", "Indicare la descrizione del tipo conto");
        if (Eq(section.Table, "EVA_RESULTS_TYPE"))
        {
            if (Blank(Value("DESCR_EVA_RESULTS_TYPE", ref values))) return new("DESCR_EVA_RESULTS_TYPE", "Indicare la descrizione dell'esito checklist");
            // FilledId treats null, DBNull, whitespace and the exact text "0" as empty, so a
            // numeric id of 0 counts as unset.
            var templateFilled = FilledId(Value("ID_TEMPLATE_EVENTO", ref values));
            var referenceFilled = FilledId(Value("ID_EVA_REFERENCE_TYPES", ref values));
            // The issue names the empty side: template "0" with reference 5 gives templateFilled
            // false and referenceFilled true, so ID_TEMPLATE_EVENTO is reported.
            if (templateFilled != referenceFilled) return new(referenceFilled ? "ID_TEMPLATE_EVENTO" : "ID_EVA_REFERENCE_TYPES", "Template evento e tipo riferimento devono essere entrambi valorizzati oppure entrambi vuoti");
        }
        if (Eq(section.Table, "DOC_TIPI_DOCUMENTO"))
        {
            // These checks run only when the column is present, so a row carrying just some
            // document-type columns is not rejected for the ones it omits.
            if (Has("DESCR_TIPO_DOCUMENTO", ref values) && Blank(Value("DESCR_TIPO_DOCUMENTO", ref values)))
                return new("DESCR_TIPO_DOCUMENTO", "Indicare la descrizione del tipo documento");
            // Non-integer text also fails, because InRange requires int.TryParse to succeed; the
            // bounds 1 and 99 are inclusive.
            if (Has("NRO_VERIFICHE", ref values) && !InRange(Value("NRO_VERIFICHE", ref values), 1, 99))
                return new("NRO_VERIFICHE", "Il numero di verifiche deve essere compreso tra 1 e 99");
            if (Has("MESI_CONSERVAZIONE", ref values) && !InRange(Value("MESI_CONSERVAZIONE", ref values), 1, 2400))
                return new("MESI_CONSERVAZIONE", "I mesi di conservazione devono essere compresi tra 1 e 2400");
            // Flags use IsYesExact, which does not trim, so " Y" is not a yes here; NOTIFY_OTHERS
            // counts when it holds any text other than "N".
            var hasRecipient = IsYesExact(Value("NOTIFY_RESPONSIBLE", ref values)) || IsYesExact(Value("NOTIFY_EXECUTOR", ref values)) || HasOthers(Value("NOTIFY_OTHERS", ref values)) || IsYesExact(Value("NOTIFY_INS_USER", ref values));
            var hasMoment = IsYesExact(Value("NOTIFY_INADVANCE", ref values)) || IsYesExact(Value("NOTIFY_ONEXECUTION", ref values)) || IsYesExact(Value("NOTIFY_ONCLOSE", ref values)) || IsYesExact(Value("NOTIFY_DELAYS", ref values));
            // Recipients and moments must be set together; a row with neither passes, as do the
            // inserted defaults, which set no NOTIFY columns.
            if (hasRecipient && !hasMoment) return new("NOTIFY_INADVANCE", "Selezionare almeno un momento per l'invio della notifica");
            if (!hasRecipient && hasMoment) return new("NOTIFY_RESPONSIBLE", "Selezionare almeno un destinatario della notifica");
        }
        if (Eq(section.Table, "DOC_PARAMETRI"))
        {
            // Both default revision-note texts are required whenever the row belongs to this
            // table, present or not.
            if (Blank(Value("DEFAULT_TEXT_REVISION_NOTE_FIRST_REVISION", ref values))) return new("DEFAULT_TEXT_REVISION_NOTE_FIRST_REVISION", "Indicare il testo di default delle note di revisione per la prima revisione");
            if (Blank(Value("DEFAULT_TEXT_REVISION_NOTE_IMPORT_DOC", ref values))) return new("DEFAULT_TEXT_REVISION_NOTE_IMPORT_DOC", "Indicare il testo di default delle note di revisione per l'importazione documenti");
        }
        if (Eq(section.Table, "DOC_LISTE_DISTRIB_RIGHE"))
        {
            // The section key selects the required recipient column: ID_DIPENDENTE for the
            // internal list, ID_CONTO for every other section of this table.
            var internalDestination = Eq(section.Key, "destinatari-interni");
            var hasRecipient = internalDestination ? PositiveInt(Value("ID_DIPENDENTE", ref values)) : PositiveInt(Value("ID_CONTO", ref values));
            if (!hasRecipient) return new(internalDestination ? "ID_DIPENDENTE" : "ID_CONTO", internalDestination ? "Indicare il destinatario (personale)" : "Indicare il destinatario (cliente/fornitore)");
            // Trimming and upper-casing let " e " pass as "E"; null becomes an empty string and
            // fails the check that follows.
            var distribution = Convert.ToString(Value("TIPO_DISTRIBUZIONE", ref values), CultureInfo.InvariantCulture)?.Trim().ToUpperInvariant();
            if (distribution is not ("E" or "M" or "C")) return new("TIPO_DISTRIBUZIONE", "Indicare il tipo di distribuzione (E-Mail, Messaggio interno, Cartacea)");
        }
        // Checked only when both times parse; equal times are rejected because start must be
        // strictly earlier than end.
        if (Eq(section.Table, "DIS_PARAMETRI") && TryTime(Value("ORARIO_INIZIO", ref values), out var start) && TryTime(Value("ORARIO_FINE", ref values), out var end) && start >= end)
            return new("ORARIO_FINE", "L'orario iniziale deve essere precedente all'orario finale");
        // The insert default of 1 for ID_TIPO_CESPITE satisfies this rule, but 0, blank or
        // non-integer text does not.
        if (Eq(section.Table, "MAN_TIPI_OPERAZIONI") && !PositiveInt(Value("ID_TIPO_CESPITE", ref values))) return new("ID_TIPO_CESPITE", "Indicare il tipo bene");
        if (Eq(section.Table, "MAN_RESULTS_TYPE") && Blank(Value("DESCR_MAN_RESULTS_TYPE", ref values))) return new("DESCR_MAN_RESULTS_TYPE", "Indicare la descrizione dell'esito checklist");
        if (Eq(section.Table, "NGT_REPARTI") && Blank(Value("DESCR_REPARTO", ref values))) return new("DESCR_REPARTO", "Indicare la descrizione del reparto");
        if (Eq(section.Table, "NGT_APPLICAZIONI") && Blank(Value("DESCR_APPLICAZIONE", ref values))) return new("DESCR_APPLICAZIONE", "Indicare la descrizione dell'applicazione");
        // Every table other than CES_TIPI_CESPITE has finished its checks by this point and
        // returns null here.
        if (!Eq(section.Table, "CES_TIPI_CESPITE")) return null;
        if (Blank(Value("DESCR_TIPO_CESPITE", ref values))) return new("DESCR_TIPO_CESPITE", "Indicare la descrizione del tipo");
        // The four lock columns are required only when ISLOCKED is exactly "Y" (any case) or
        // boolean true.
        if (!IsYesExact(Value("ISLOCKED", ref values))) return null;
        if (Blank(Value("LOCK_TYPE_KORD_APP", ref values))) return new("LOCK_TYPE_KORD_APP", "Indicare il tipo bloccato");
        if (Blank(Value("ID_FUNZIONE", ref values))) return new("ID_FUNZIONE", "Indicare la funzione");
        if (Blank(Value("DEFAULT_CODE", ref values))) return new("DEFAULT_CODE", "Indicare il codice predefinito");
        if (Blank(Value("DEFAULT_DESCR", ref values))) return new("DEFAULT_DESCR", "Indicare la descrizione predefinita");
        return null;
    }

    /// <summary>
    /// Covers the custom-data and reference tables; for each matching table it sets sequence 1 and
    /// an active flag.
    /// </summary>
    private static void AddSharedDefaults(OpzioniCatalog.Section section, IDictionary<string, object?> values)
    {
        if (Eq(section.Table, "CDATA_SECTIONS")) Add(values, ("SEQUENZA", 1), ("ATTIVO", "Y"));
        if (Eq(section.Table, "CDATA_FIELDS"))
        {
            Add(values, ("SEQUENZA", 1), ("ATTIVO", "Y"));
            // PREVIEW and RUBRICA are added only for the scope values tested here; other
            // CDATA_FIELDS scopes get just sequence and active.
            if (section.ScopeValue is 5 or 46) values["PREVIEW"] = "N";
            if (section.ScopeValue is 7) values["RUBRICA"] = "N";
        }
        if (Eq(section.Table, "EVA_REFERENCE_TYPES")) Add(values, ("SEQUENZA", 1), ("ATTIVO", "Y"), ("ISLOCKED", "N"));
        if (Eq(section.Table, "EVA_REFERENCE_CDATA")) Add(values, ("SEQUENZA", 1), ("ATTIVO", "Y"), ("OBBLIGATORIO", "N"), ("CHIUSURA", "N"));
    }

    /// <summary>
    /// Upper-casing the table name makes the case labels match regardless of input case; a table
    /// without a case adds nothing.
    /// </summary>
    private static void AddTableDefaults(OpzioniCatalog.Section section, IDictionary<string, object?> values)
    {
        switch (section.Table.ToUpperInvariant())
        {
            case "DIS_STATI_PROMEMORIA": Add(values, ("SEQUENZA", 1), ("DESCR_STATO_PROMEMORIA", "Nuovo stato promemoria")); break;
            case "DIS_TIPI_PROMEMORIA": Add(values, ("SEQUENZA", 1), ("DESCR_TIPO_PROMEMORIA", "Nuovo tipo promemoria")); break;
            case "TAB_TIPI_REGISTRAZIONI": Add(values, ("DESCR_TIPO_REG", "Nuovo tipo registrazione"), ("ANNI_CONSERVAZIONE", 10), ("DESCR_TIPO_SUPPORTO", "S"), ("SEQUENZA", 1)); break;
            case "MSQ_TIPI_ATTRIBUTO": Add(values, ("DESCR_TIPO_ATTRIBUTO", "Nuovo tipo attributo"), ("SEQ", 1)); break;
            case "STT_CLASSI_COSTO": Add(values, ("DESCR_CLASSE_COSTO", "Nuova classe di costo"), ("QUALITA", "N"), ("AMBIENTE", "N"), ("SICUREZZA", "N"), ("CHART_COLOR", 255)); break;
            case "ART_CATEGORIE_MERCE": Add(values, ("DESCR_CATEGORIA_MERCE", "Nuova categoria merceologica"), ("CRITICA", "N")); break;
            case "ART_UM": Add(values, ("DESCR_UM", "Nuova unità di misura"), ("NRO_DECIMALI", 0)); break;
            case "ART_MARCHE": Add(values, ("DESCRIZIONE", "Nuova marca"), ("SEQUENZA", 1), ("ATTIVO", "Y")); break;
            case "ART_FAMIGLIE": Add(values, ("DESCRIZIONE", "Nuova famiglia"), ("SEQUENZA", 1), ("ATTIVO", "Y")); break;
            case "TAB_TITOLI_DI_STUDIO": Add(values, ("SEQ", 1), ("ATTIVO", "Y")); break;
            case "DOC_TIPI_DOCUMENTO":
                // These defaults pass ValidateRow: the description is non-blank, 1 verification
                // lies in 1–99 and 120 months lies in 1–2400.
                Add(values, ("DESCR_TIPO_DOCUMENTO", "Nuovo tipo documento"), ("INTERNO", "Y"), ("ATTIVO", "Y"), ("REVISIONI", "Y"), ("ID_TIPO_SUPPORTO", 3), ("CODICE_OBBLIGATORIO", "N"), ("MODELLO", "N"), ("DUPLICAZIONE_CODICE", "Y"), ("VERIFICA_E_APPROVA", "N"), ("NRO_VERIFICHE", 1), ("MESI_CONSERVAZIONE", 120), ("MODIFICABILE", "N"), ("CONFERMA_NOTIFICA", "N"));
                break;
            case "DOC_TIPI_FILE": Add(values, ("DESCR_TIPO_FILE", "Nuovo tipo file"), ("ESTENSIONE", "???"), ("SEQ", 1), ("CHANGE_APP_TITLE", "Y"), ("IS_COMPRESSED", "Y")); break;
            case "DOC_UBICAZIONI": Add(values, ("DESCR_UBICAZIONE", "Nuova ubicazione")); break;
            case "DOC_TIPI_SUPPORTO": Add(values, ("GESTIONE_FILE", "N"), ("ATTIVA_IN_DOC", "N")); break;
            case "DOC_TIPI_TAG": Add(values, ("DESCR_TAG", "Nuovo tag")); break;
            case "DOC_LISTE_DISTRIB_TESTATA": Add(values, ("DESCR_LISTA_DISTRIB", "Nuova lista di distribuzione")); break;
            // Both defaults, "M" for the internal list and "E" otherwise, are among the
            // distribution codes ValidateRow accepts.
            case "DOC_LISTE_DISTRIB_RIGHE": Add(values, ("NRO_COPIE", 0), ("TIPO_DISTRIBUZIONE", Eq(section.Key, "destinatari-interni") ? "M" : "E")); break;
            case "EVA_CLASSI_EVENTO": Add(values, ("DESCR_CLASSE", "Nuova classe"), ("DESCR_AMBITO", "Ambito"), ("SEQUENZA", 1), ("ATTIVA", "Y"), ("COD_CLASSE", "NC"), ("COD_ANNO", "Y"), ("SHOW_RIFERMENTI", "Y"), ("SHOW_DATTIP", "Y"), ("SHOW_ANALISI", "Y"), ("SHOW_PROMEMORIA", "Y"), ("SHOW_DISPOSIZIONI", "Y"), ("SHOW_COSTI", "Y"), ("SHOW_DOCUMENTI", "Y"), ("OPZIONI_CODICE", "N")); break;
            case "EVA_AMBITI_EVENTO": Add(values, ("DESCR_AMBITO", "Nuovo ambito"), ("SEQUENZA", 1)); break;
            case "EVA_TIPOLOGIE_EVENTO": Add(values, ("DESCR_TIPOLOGIA", "Nuova tipologia"), ("MESSAGGIO", "N"), ("ATTIVA", "Y"), ("COSTO_OBBLIGATORIO", "Y"), ("COSTO_FISSO", 0m), ("ATTIVITA_OBBLIGATORIE", "Y"), ("ANALISI_OBBLIGATORIA", ""), ("SEQUENZA", 1)); break;
            case "EVA_GRAVITA_EVENTO": Add(values, ("DESCR_GRAVITA", "Nuovo esito"), ("SEQUENZA", 1)); break;
            case "EVA_TIPI_RIGA_EVENTO": Add(values, ("DESCR_TIPO_RIGA", "Nuova riga analisi"), ("SEQUENZA", 1), ("OBBLIGATORIA", "N"), ("ATTIVA", "Y")); break;
            case "EVA_TIPI_ATTIVITA": Add(values, ("DESCR_TIPO_ATTIVITA", "Nuovo tipo disposizione"), ("SEQUENZA", 1), ("ATTIVO", "Y"), ("ID_ORIGINE", 1)); break;
            case "EVA_TIPI_COSTO": Add(values, ("DESCR_TIPO_COSTO", "Nuovo tipo costo"), ("SEQUENZA", 1), ("GEST_ORE", "Y"), ("ATTIVO", "Y"), ("COSTO_UNITARIO", 0m)); break;
            case "EVA_RESULTS_TYPE": Add(values, ("SEQUENZA", 1), ("OSSERVAZIONI", "N")); break;
            case "PRG_TIPI_PROGETTO": Add(values, ("DESCR_TIPO_PROGETTO", "Nuovo tipo progetto"), ("ATTIVO", "Y"), ("ARTICOLO", "N"), ("CLIENTE", "N"), ("VIS_COSTI", "Y"), ("VIS_DOCUMENTI", "Y"), ("VIS_EVENTI", "Y"), ("VIS_FASI", "Y"), ("VIS_INTERFACCE", "Y"), ("VIS_ATTIVITA", "Y"), ("VIS_REQUISITI", "Y"), ("SEQUENZA", 1)); break;
            case "PRG_TIPI_REQUISITI": Add(values, ("DESCR_TIPO_REQUISITO", "Nuovo tipo requisito"), ("SEQUENZA", 1), ("ATTIVO", "Y")); break;
            case "PRG_TIPI_FASE": Add(values, ("DESCR_TIPO_FASE", "Nuovo tipo fase"), ("NOTIFICA", "N"), ("SEQUENZA", 1), ("ATTIVO", "Y")); break;
            case "PRG_TIPI_ATTIVITA": Add(values, ("DESCR_TIPO_ATTIVITA", "Nuovo tipo attività"), ("SEQUENZA", 1), ("COSTO_ORARIO", 0m), ("ATTIVO", "Y"), ("COLORE_SPECIFICO", "N")); break;
            case "PRG_TIPI_INTERF": Add(values, ("DESCR_TIPO_INTERF", "Nuovo tipo interfaccia"), ("SEQUENZA", 1), ("CLIENTE", "N"), ("FORNITORE", "N"), ("FUNZIONE", "N"), ("DIPENDENTE", "Y"), ("ATTIVO", "Y")); break;
            case "PRG_TIPI_ESITO": Add(values, ("DESCR_TIPO_ESITO", "Nuovo tipo esito"), ("SEQUENZA", 1), ("ATTIVO", "Y")); break;
            case "PRG_TIPI_COSTO": Add(values, ("DESCR_TIPO_COSTO", "Nuovo tipo costo"), ("SEQUENZA", 1), ("ARTICOLO", "Y"), ("ATTIVO", "Y"), ("VALORE_UNITARIO", 0m)); break;
            case "PRG_TIPI_PRIORITA": Add(values, ("SEQUENZA", 1), ("ATTIVO", "Y"), ("REGISTRAZIONI", "Y"), ("COLORE_PRIORITA", 1), ("COD_DESCR_PRIORITA", "")); break;
            case "PRG_TIPI_RICAVO": Add(values, ("DESCR_TIPO_RICAVO", "Nuovo tipo ricavo"), ("SEQUENZA", 1), ("ARTICOLO", "Y"), ("ATTIVO", "Y"), ("VALORE_UNITARIO", 0m)); break;
            case "PER_QUALIFICHE": Add(values, ("DESCR_QUALIFICA", "Nuovo contratto")); break;
            case "PER_TIPI_RAPPORTO": Add(values, ("DESCR_TIPO_RAPPORTO", "Nuovo tipo rapporto")); break;
            case "PER_TIPI_CARATT": Add(values, ("DESCR_CARATT", "Nuova caratterizzazione")); break;
            case "PER_TIPI_ANAGR": Add(values, ("DESCR_TIPO_ANAGR", "Nuovo tipo anagrafica"), ("MATRICOLA", "N"), ("STATO_ATTIVO", "N"), ("SHOW_CUSTOMDATA", "Y"), ("SHOW_REFERENCES", "N"), ("SHOW_PROMEMORIA", "Y"), ("SHOW_DOCUMENTS", "Y"), ("SHOW_IN_RUBRICA", "Y")); break;
            case "GCF_TIPI_CARATT": Add(values, ("DESCR_CARATT", "Nuova caratterizzazione")); break;
            case "GCF_TIPI_INDIRIZZO": Add(values, ("DESCR_TIPO_INDIRIZZO", "Nuovo tipo indirizzo"), ("AUTOMATICO", "N")); break;
            case "CIT_TIPI_ANAGR": Add(values, ("DESCR_TIPO_ANAGR", "Nuovo tipo anagrafica"), ("MATRICOLA", "N"), ("STATO_ATTIVO", "Y")); break;
            case "CIT_TIPI_CARATT": Add(values, ("DESCR_CARATT", "Nuova caratterizzazione")); break;
            case "CES_TIPI_CESPITE": Add(values, ("SHOW_ITEMS", "Y"), ("SHOW_MEMORANDUMS", "Y"), ("SHOW_USERS", "Y"), ("SHOW_DOCUMENTS", "Y"), ("SHOW_MAINTAINANCE", "Y")); break;
            case "CES_TAB_UBICAZIONI": Add(values, ("DESCR_UBICAZIONE", "Nuova ubicazione"), ("SEQUENZA", 1)); break;
            case "CES_TAB_USO_STRUMENTI": Add(values, ("DESCR_USO_STRUMENTO", "Nuovo tipo utilizzo strumento")); break;
            case "MAN_TIPI_OPERAZIONI": Add(values, ("SEQUENZA", 1), ("ATTIVO", "Y"), ("PROGRAMMATA", "Y"), ("TARATURA", "N"), ("CHIUSURA_AUTOMATICA", "N"), ("ESTERNA", "N"), ("NOTIFICA_SCADENZA", "N"), ("ID_TIPO_CESPITE", 1), ("DESCR_TIPO_OPERAZIONE", "Nuovo tipo intervento"), ("DEF_ALGORITHM_INDEX", 1)); break;
            case "MAN_TIPI_ATTUAZIONE_OP": Add(values, ("DESCR_TIPO_ATTUAZIONE", "Nuovo tipo attuazione"), ("SEQUENZA", 1)); break;
            case "MAN_TIPI_ESITO_OP": Add(values, ("DESCR_TIPO_ESITO", "Nuovo esito"), ("SEQUENZA", 1), ("ID_TIPO_CESPITE", 1)); break;
            case "MAN_UM": Add(values, ("COD_UM", "Nuovo Codice"), ("DESCR_UM", "Nuova Descrizione")); break;
            case "MAN_TIPI_COSTO": Add(values, ("DESCR_TIPO_COSTO", "Nuovo tipo costo"), ("SEQUENZA", 1), ("GEST_ORE", "N"), ("ATTIVO", "Y"), ("COSTO_UNITARIO", 0m), ("ARTICOLO", "Y")); break;
            case "MAN_RESULTS_TYPE": Add(values, ("SEQUENZA", 1), ("OSSERVAZIONI", "N")); break;
        }
    }

    /// <summary>
    /// Writes through the indexer, so a later pair overwrites an earlier one or an existing entry
    /// with the same key.
    /// </summary>
    private static void Add(IDictionary<string, object?> target, params (string, object?)[] values)
    { foreach (var value in values) target[value.Item1] = value.Item2; }

    /// <summary>
    /// Notification columns of a document type, pairing the on/off flags with their day-count
    /// companions.
    /// </summary>
    public static readonly string[] DocumentTypeNotificationColumns =
    {
        "NOTIFY_RESPONSIBLE", "NOTIFY_EXECUTOR", "NOTIFY_INS_USER", "NOTIFY_OTHERS", "NOTIFY_INADVANCE", "NOTIFY_ADVANCE_DAYS", "NOTIFY_ONEXECUTION", "NOTIFY_ONCLOSE", "NOTIFY_DELAYS", "NOTIFY_DELAYS_DAYS", "NOTIFY_DELAYS_CONTINUE", "NOTIFY_DELAYS_CONTINUE_DAYS"
    };

    /// <summary>
    /// Only rules whose trigger column is in changed run, and they run in the listed order, so an
    /// earlier rule can switch off a later rule's trigger before it is tested.
    /// </summary>
    public static void ApplyDocumentTypeCascade(IDictionary<string, object?> row, IEnumerable<string> changed)
    {
        bool On(string name) => row.TryGetValue(name, out var value) && IsYes(value);
        // A missing or non-integer value reads as 0, which never triggers the greater-than-1 rule.
        int Int(string name) => row.TryGetValue(name, out var value) && int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
        // Keeps the stored type: a column already holding a bool gets a bool, any other or missing
        // column gets "Y" or "N".
        void Flag(string name, bool on) => row[name] = row.TryGetValue(name, out var value) && value is bool ? on : (on ? "Y" : "N");
        // Trigger names are matched case-insensitively whatever comparer the caller's sequence
        // used; duplicates collapse.
        var c = new HashSet<string>(changed, StringComparer.OrdinalIgnoreCase);
        // If AUTO_SUBSTITUTE and MODIFICABILE both change to on, this clears MODIFICABILE first,
        // so the MODIFICABILE rule below finds it off and does nothing.
        if (c.Contains("AUTO_SUBSTITUTE") && On("AUTO_SUBSTITUTE")) Flag("MODIFICABILE", false);
        if (c.Contains("CREAZIONE_PDF") && On("CREAZIONE_PDF")) Flag("MODIFICABILE", false);
        if (c.Contains("MODIFICABILE") && On("MODIFICABILE")) { Flag("AUTO_SUBSTITUTE", false); Flag("CREAZIONE_PDF", false); }
        // More than one verification step forces revisions on and clears single
        // verify-and-approve, role-based verification and the automatic message. With
        // NRO_VERIFICHE 3 and VERIFICA_E_APPROVA both changed, this rule clears
        // VERIFICA_E_APPROVA, so the next rule is skipped and 3 remains.
        if (c.Contains("NRO_VERIFICHE") && Int("NRO_VERIFICHE") > 1) { Flag("VERIFICA_E_APPROVA", false); Flag("REVISIONI", true); Flag("USE_ROLES_FOR_MULTI_VER", false); Flag("VERIFICA_AUTO_MESSAGE", false); }
        if (c.Contains("VERIFICA_E_APPROVA") && On("VERIFICA_E_APPROVA")) { row["NRO_VERIFICHE"] = 1; Flag("USE_ROLES_FOR_MULTI_VER", false); Flag("VERIFICA_AUTO_MESSAGE", false); }
        // Turning revisions off resets verifications to 1, unless the rule above has just forced
        // revisions back on.
        if (c.Contains("REVISIONI") && !On("REVISIONI")) row["NRO_VERIFICHE"] = 1;
        // Role-based verification on excludes verify-and-approve and resets the count; switching
        // it off also clears the automatic message.
        if (c.Contains("USE_ROLES_FOR_MULTI_VER")) { if (On("USE_ROLES_FOR_MULTI_VER")) { Flag("VERIFICA_E_APPROVA", false); row["NRO_VERIFICHE"] = 1; } else Flag("VERIFICA_AUTO_MESSAGE", false); }
        // Enabling sets the advance days to 1 even if a larger value was stored; disabling sets 0.
        if (c.Contains("NOTIFY_INADVANCE")) row["NOTIFY_ADVANCE_DAYS"] = On("NOTIFY_INADVANCE") ? 1 : 0;
        // Turning delay notices off also clears the continue flag and its days, so the continue
        // rule below then writes 0 as well.
        if (c.Contains("NOTIFY_DELAYS")) { row["NOTIFY_DELAYS_DAYS"] = On("NOTIFY_DELAYS") ? 1 : 0; if (!On("NOTIFY_DELAYS")) { Flag("NOTIFY_DELAYS_CONTINUE", false); row["NOTIFY_DELAYS_CONTINUE_DAYS"] = 0; } }
        if (c.Contains("NOTIFY_DELAYS_CONTINUE")) row["NOTIFY_DELAYS_CONTINUE_DAYS"] = On("NOTIFY_DELAYS_CONTINUE") ? 1 : 0;
    }

    /// <summary>
    /// Accepts boolean true or "Y" in any case after trimming, so " y " counts.
    /// </summary>
    internal static bool IsYes(object? value) => value is bool b && b || string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim(), "Y", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Like IsYes but without trimming, so surrounding spaces make a value not yes.
    /// </summary>
    internal static bool IsYesExact(object? value) => value is bool b && b || string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture), "Y", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Null reads as empty; any non-blank text except "N" in any case counts, such as "Y" or a list
    /// of names.
    /// </summary>
    private static bool HasOthers(object? value) { var text = Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? ""; return text.Length > 0 && !string.Equals(text, "N", StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Inclusive bounds; null, blank and decimal text such as "2.5" fail because int.TryParse
    /// rejects them.
    /// </summary>
    private static bool InRange(object? value, int min, int max) => int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) && number >= min && number <= max;
    private static bool Eq(string left, string right) => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Linear scan returning the first case-insensitive match; a missing column and a stored null
    /// both give null, which Has tells apart.
    /// </summary>
    private static object? Value(string name, ref IReadOnlyDictionary<string, object?> values)
    { foreach (var item in values) if (string.Equals(item.Key, name, StringComparison.OrdinalIgnoreCase)) return item.Value; return null; }
    /// <summary>
    /// Null, DBNull and whitespace-only text all count as blank, since each converts to an empty or
    /// whitespace string.
    /// </summary>
    internal static bool Blank(object? value) => string.IsNullOrWhiteSpace(Convert.ToString(value, CultureInfo.InvariantCulture));
    /// <summary>
    /// Only the exact text "0" is excluded, so "00" counts as filled.
    /// </summary>
    internal static bool FilledId(object? value) => value is not null && value is not DBNull && !Blank(value) && !string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture), "0", StringComparison.Ordinal);
    /// <summary>
    /// True when the column exists under any letter case, even if its value is null.
    /// </summary>
    private static bool Has(string name, ref IReadOnlyDictionary<string, object?> values) { foreach (var item in values) if (string.Equals(item.Key, name, StringComparison.OrdinalIgnoreCase)) return true; return false; }
    /// <summary>
    /// Requires the invariant text to parse as an integer above zero, so 0, negatives, blanks and
    /// fractional decimals fail.
    /// </summary>
    private static bool PositiveInt(object? value) => int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) && number > 0;
    /// <summary>
    /// Takes a TimeSpan as is and a DateTime's time of day; anything else goes through invariant
    /// TimeSpan parsing, where null fails.
    /// </summary>
    private static bool TryTime(object? value, out TimeSpan result)
    {
        if (value is TimeSpan time) { result = time; return true; }
        if (value is DateTime dateTime) { result = dateTime.TimeOfDay; return true; }
        return TimeSpan.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, out result);
    }
}
