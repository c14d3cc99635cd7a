/*
 * Reorders and relabels the columns of a consultation grid using two static lookup tables, each
 * keyed by "module/tabId" and compared without regard to case. Apply ranks each column by where
 * its Name appears in the tab's alias list, then sorts stably: listed columns come first in
 * reference order, and the rest follow in the order they arrived. Apply never adds or drops a
 * column. Caption replaces a column's current label with the reference one, unless no usable
 * reference exists or the current label already begins with it. The two methods share nothing
 * beyond the two tables, which nothing here modifies, so they can be called in any order.
 */
using System.Collections.Generic;
using System.Linq;

namespace Syrilio.Consultazioni
{
    /// <summary>
    /// Ordine e etichette delle colonne di una consultazione, ricavati da un
    /// export reale dell'utente (maestro.xlsx).
    ///
    /// Per ogni tab: l'elenco degli ALIAS nell'ordine in cui compaiono nel
    /// file di riferimento. Le colonne senza un alias riconosciuto restano
    /// IN CODA nel loro ordine corrente. I tab non elencati restano invariati.
    /// </summary>
    public static class ConsultazioneColumnOrder
    {
        /// <summary>
        /// Riordina le colonne secondo l'ordine di riferimento del tab.
        /// Le colonne non elencate vanno in coda, nel loro ordine corrente.
        /// </summary>
        public static IReadOnlyList<ColumnSpec> Apply(string module, string tabId, IReadOnlyList<ColumnSpec> columns)
        {
            // A null or empty input yields a new empty array rather than the argument itself, so
            // this method never hands back null. This check runs before the tab lookup, so an
            // empty list for an unknown tab also comes back as the empty array, not as the
            // caller's own instance.
            if (columns == null || columns.Count == 0)
                return System.Array.Empty<ColumnSpec>();

            // The key is module, a slash and tabId joined as they stand, matched with
            // OrdinalIgnoreCase, so "Funzioni/GENERALE" finds the "funzioni/generale" entry. A
            // null module or tabId joins as an empty string, giving keys such as "/generale" that
            // match no entry here. For a tab with no entry, the very same list instance is
            // returned, neither sorted nor copied, so the caller keeps sharing it with whatever it
            // passed in.
            if (!Order.TryGetValue(module + "/" + tabId, out var order))
                return columns;

            // Turns the alias list into a map from alias to index, so each column's rank costs one
            // dictionary probe instead of a scan of the list. The comparer ignores case, so a
            // column named "cod_funzione" gets the same rank as "COD_FUNZIONE". The map is local
            // and rebuilt on every call rather than kept between calls.
            var rank = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
            // The indexer assignment overwrites instead of throwing, so if an alias were listed
            // twice, its later position would be the rank used. Indices run from 0 to order.Count
            // - 1, all below int.MaxValue, which keeps every listed column ahead of every unlisted
            // one.
            for (int i = 0; i < order.Count; i++)
                rank[order[i]] = i;

            // Columns missing from rank get int.MaxValue and so sort after every listed alias.
            // LINQ OrderBy is a stable sort, which keeps unlisted columns, and any columns sharing
            // a rank, in their incoming relative order. For "funzioni/generale", the input [NOTE,
            // X, ATTIVA, Y, id_funzione] gets ranks 8, MAX, 3, MAX, 0 and comes out as
            // [id_funzione, ATTIVA, NOTE, X, Y]. ToList builds a new list and leaves the input
            // untouched. A column whose Name is null makes TryGetValue throw
            // ArgumentNullException.
            return columns
                .OrderBy(c => rank.TryGetValue(c.Name, out var position) ? position : int.MaxValue)
                .ToList();
        }

        /// <summary>
        /// Etichetta di riferimento per la colonna del tab. Si tiene la nostra
        /// se non c'è un'etichetta (o è vuota) oppure se la nostra comincia già
        /// con quella di riferimento.
        /// </summary>
        public static string Caption(string module, string tabId, string column, string ours)
        {
            // The key is built the same way as in Apply and also compared ignoring case. A tab
            // with no caption table returns our label untouched, even if it is null. This lookup
            // is independent of Order, so whether a tab is reordered by Apply has no bearing on
            // whether it is relabeled here.
            if (!Captions.TryGetValue(module + "/" + tabId, out var captions))
                return ours;

            // Aliases inside each caption table are also compared ignoring case, so "qta" finds
            // the "QTA" entry. An alias with no entry, or whose entry is the empty string, keeps
            // our label; the Length test is what lets an empty value mean "no override". A null
            // column makes TryGetValue throw ArgumentNullException, but only after the tab lookup
            // above has succeeded.
            if (!captions.TryGetValue(column, out var caption) || caption.Length == 0)
                return ours;

            // Keeps our label when it already begins with the reference one, compared ordinally
            // and ignoring case, so a more specific label survives. For "altre-anagrafiche/costi"
            // and column QTA the reference is "Q.tà". Ours "Q.tà ordinata" is kept, while ours
            // "Quantità" does not start with "Q.tà" and is replaced by it. A label equal to the
            // reference counts as starting with it and is returned as is. If ours is null and a
            // reference exists, calling StartsWith on it throws NullReferenceException.
            return ours.StartsWith(caption, System.StringComparison.OrdinalIgnoreCase) ? ours : caption;
        }

        /// <summary>
        /// Maps each "module/tabId" key to the tab's aliases in reference order; an alias's
        /// position in its array becomes the rank Apply sorts by. The outer comparer ignores case,
        /// while the arrays hold aliases as written; case is folded only later, by the rank map. A
        /// list may name aliases that a tab's columns lack; these are simply never matched, because
        /// Apply sorts only the columns it is given. To reorder a tab, move the alias within its
        /// array; anything not listed lands at the end. Nothing in the shown code writes to this
        /// dictionary after the type initializer fills it.
        /// </summary>
        private static readonly Dictionary<string, IReadOnlyList<string>> Order = new Dictionary<string, IReadOnlyList<string>>(System.StringComparer.OrdinalIgnoreCase)
        {
["altre-anagrafiche/articoli"] = new[] { "ID_ARTICOLO", "COD_ARTICOLO", "DESCR_ARTICOLO", "ART_ATTIVA", "DATA", "QTA", "NOTE", "ID_CESPITE", "COD_CESPITE", "DESCR_CESPITE", "DESCR_STATO_CESPITE", "DESCR_TIPO_CESPITE", "REFERENTE", "RESPONSABILE", "DESCR_UBICAZIONE", "MODELLO", "MATRICOLA_COSTRUTTORE", "MARCA", "COSTRUTTORE" },
["altre-anagrafiche/costi"] = new[] { "ID_CESPITE", "DESCR_TIPO_CESPITE", "COD_CESPITE", "DESCR_CESPITE", "ID_TESTATA_OP", "ID_MAN_COSTO", "DATA_COSTO", "DESCR_TIPO_COSTO", "ESECUTORE_COSTO", "QTA", "PREZZO", "IMPORTO", "DESCR_COSTO", "DESCR_STATO_CESPITE", "DESCR_UBICAZIONE", "MODELLO", "MATRICOLA_COSTRUTTORE", "MARCA", "COSTRUTTORE", "RESPONSABILE", "REFERENTE" },
["altre-anagrafiche/docCollegati"] = new[] { "DESCR_TIPO_CESPITE", "DESCR_STATO_CESPITE", "COD_CESPITE", "DESCR_CESPITE", "RESPONSABILE", "REFERENTE", "NOTE", "COD_DOCUMENTO", "DESCR_DOCUMENTO", "NRO_REVISIONE", "DESCR_UBICAZIONE", "ID_CESPITE", "ID_DOCUMENTO", "MODELLO", "MATRICOLA_COSTRUTTORE", "MARCA", "COSTRUTTORE" },
["altre-anagrafiche/docCollegatiInterventi"] = new[] { "ID_TESTATA_OP", "DESCR_STATO_CESPITE", "DESCR_OPERAZIONE_TXT", "REFERENTE", "RESPONSABILE", "NOTE", "COD_DOCUMENTO", "DESCR_DOCUMENTO", "NRO_REVISIONE", "DESCR_UBICAZIONE", "ID_DOCUMENTO", "ID_CESPITE", "COD_CESPITE", "DESCR_CESPITE", "DESCR_TIPO_CESPITE", "MODELLO", "MATRICOLA_COSTRUTTORE", "MARCA", "COSTRUTTORE" },
["altre-anagrafiche/documenti"] = new[] { "DESCR_TIPO_CESPITE", "DESCR_STATO_CESPITE", "COD_CESPITE", "DESCR_CESPITE", "RESPONSABILE", "REFERENTE", "ESTENSIONE_FILE", "DESCR_GRUPPO", "DATA_CREAZIONE", "ID_CESPITE", "DESCR_UBICAZIONE", "MODELLO", "MATRICOLA_COSTRUTTORE", "MARCA", "COSTRUTTORE", "ID_FILE", "DESCRIZIONE" },
["altre-anagrafiche/documentiInterventi"] = new[] { "ID_TESTATA_OP", "DESCR_STATO_CESPITE", "DESCR_OPERAZIONE_TXT", "REFERENTE", "RESPONSABILE", "ESTENSIONE_FILE", "DESCR_GRUPPO", "DESCR_CESPITE", "ID_CESPITE", "COD_CESPITE", "DESCR_TIPO_CESPITE", "DESCR_UBICAZIONE", "MODELLO", "MATRICOLA_COSTRUTTORE", "MARCA", "COSTRUTTORE", "ID_FILE", "DESCRIZIONE" },
["altre-anagrafiche/generale"] = new[] { "DESCR_TIPO_CESPITE", "DESCR_STATO_CESPITE", "COD_CESPITE", "DESCR_UBICAZIONE", "DESCR_CESPITE", "RESPONSABILE", "REFERENTE", "MARCA", "MODELLO", "MATRICOLA_COSTRUTTORE", "COSTRUTTORE", "NOTE_TXT", "ID_CESPITE" },
["altre-anagrafiche/interventi"] = new[] { "ID_TESTATA_OP", "DESCR_STATO_CESPITE", "DATA", "DESCR_TIPO_CESPITE", "COD_CESPITE", "DESCR_CESPITE", "DESCR_TIPO_OPERAZIONE", "DESCR_OPERAZIONE_TXT", "REFERENTE", "RESPONSABILE", "COSTO_TOTALE", "DESCR_UBICAZIONE", "ID_CESPITE", "MODELLO", "MATRICOLA_COSTRUTTORE", "MARCA", "COSTRUTTORE", "ESECUTORE_INTERVENTO", "STATO" },
["altre-anagrafiche/programmi"] = new[] { "ID_PROG_OPERAZIONE", "SOSPESO", "DESCR_TIPO_CESPITE", "COD_CESPITE", "DESCR_CESPITE", "DESCR_TIPO_OPERAZIONE", "DATA_SCADENZA", "REFERENTE", "FREQUENZA", "DATA_ULTIMA", "DESCR_UBICAZIONE", "ID_CESPITE", "DESCR_STATO_CESPITE", "MODELLO", "MATRICOLA_COSTRUTTORE", "MARCA", "COSTRUTTORE", "RESPONSABILE" },
["altre-anagrafiche/promemoria"] = new[] { "ID_PROMEMORIA", "DESCR_TIPO_PROMEMORIA", "DESCR_STATO_PROMEMORIA", "DESCR_PROMEMORIA", "DESCR_ESECUTORE", "DATA_INIZIO_PROMEMORIA", "ID_CESPITE", "COD_CESPITE", "DESCR_CESPITE", "DESCR_TIPO_CESPITE", "DESCR_STATO_CESPITE", "DESCR_UBICAZIONE", "MODELLO", "MATRICOLA_COSTRUTTORE", "MARCA", "COSTRUTTORE", "RESPONSABILE", "REFERENTE" },
["altre-anagrafiche/utilizzatori"] = new[] { "UTILIZZATORE", "DA_DATA", "A_DATA", "NOTE", "ID_CESPITE", "COD_CESPITE", "DESCR_CESPITE", "DESCR_STATO_CESPITE", "DESCR_TIPO_CESPITE", "RESPONSABILE", "REFERENTE", "ID_UTILIZZATORE", "DESCR_UBICAZIONE", "MODELLO", "MATRICOLA_COSTRUTTORE", "MARCA", "COSTRUTTORE" },
["articoli/correlazioni"] = new[] { "ID_ARTICOLO", "INTERNAL_EXTERNAL", "STATO", "COD_ARTICOLO", "DESCR_ARTICOLO", "RAGIONE_SOCIALE", "COD_ART_CORRISPONDENTE", "DESCR_ART_CORRISPONDENTE", "COD_UM_GESTIONE", "COD_UM_ACQUISTO", "COD_UM_VENDITA", "ART_ACQUISTO", "ART_VENDITA", "DESCR_CATEGORIA_MERCE", "DESCR_TIPO_ARTICOLO", "DESCR_MARCHE", "DESCR_FAMIGLIE", "DESCR_PRODUTTORE", "DESCR_CORR_ARTICOLO" },
["articoli/docCollegati"] = new[] { "ID_ARTICOLO", "STATO", "INTERNAL_EXTERNAL", "COD_ARTICOLO", "DESCR_ARTICOLO", "DESCR_TIPO_ARTICOLO", "DESCR_CATEGORIA_MERCE", "ART_ACQUISTO", "ART_VENDITA", "ID_DOCUMENTO", "NOTE", "ESTENSIONE_FILE", "DESCR_TIPO_DOCUMENTO", "COD_DOCUMENTO", "DESCR_DOCUMENTO", "NRO_REVISIONE", "REV_IS_LOCKED", "ID_REVISIONE", "DATA_APPROVAZIONE", "ID_TIPO_SUPPORTO", "DESCR_UBICAZIONE", "STATO_DOC", "NOTE_REV", "IS_COMPRESSED", "FILE_SIZE", "ID_FILE" },
["articoli/documenti"] = new[] { "ID_DOC_FILE", "INTERNAL_EXTERNAL", "STATO", "COD_ARTICOLO", "DESCR_ARTICOLO", "DESCR_TIPO_ARTICOLO", "DESCR_CATEGORIA_MERCE", "ART_ACQUISTO", "ART_VENDITA", "ESTENSIONE_FILE", "DESCR_GRUPPO", "DESCRIZIONE", "DATA_CREAZIONE", "DESCR_UT_CREATORE", "DATA_ULTIMA_MOD", "DESCR_UT_ULT_MOD", "ID_ARTICOLO", "IS_COMPRESSED", "FILE_SIZE" },
["articoli/generale"] = new[] { "ID_ARTICOLO", "INTERNAL_EXTERNAL", "STATO", "COD_ARTICOLO", "DESCR_ARTICOLO", "DESCR_TIPO_ARTICOLO", "DESCR_CATEGORIA_MERCE", "DESCR_FAMIGLIE", "DESCR_PRODUTTORE", "DESCR_CORR_ARTICOLO", "DESCR_MARCHE", "ART_ACQUISTO", "ART_VENDITA", "COD_UM_ACQUISTO", "COD_UM_VENDITA", "COD_UM_GESTIONE", "PESO_ACQUISTO", "PESO_VENDITA", "PESO_GESTIONE", "LUNGHEZZA_GEST", "ALTEZZA_GEST", "LARGHEZZA_GEST", "PZZO_VENDITA", "PZZO_ACQUISTO", "NOTE_TXT" },
["articoli/promemoria"] = new[] { "ID_PROMEMORIA", "PROMEMORIA_GRUPPO", "DESCR_PROMEMORIA", "DESCR_TIPO_PROMEMORIA", "DESCR_STATO_PROMEMORIA", "DATA_INIZIO_PROMEMORIA", "ORARIO_INIZIO", "ORARIO_FINE", "DURATION", "DESCR_ESECUTORE", "DATA_INS", "DESCR_UTENTE_INS", "DATA_ULTIMA_MOD", "DESCR_UTENTE_ULT_MOD", "DATA_CHIUSURA_PROMEMORIA", "DESCR_UTENTE_CHIUSURA", "NOTE_CHIUSURA", "ESITO", "ID_ARTICOLO", "INTERNAL_EXTERNAL", "STATO", "COD_ARTICOLO", "DESCR_ARTICOLO", "DESCR_TIPO_ARTICOLO", "DESCR_CATEGORIA_MERCE", "DESCR_FAMIGLIE" },
["clienti/contatti"] = new[] { "ID_CONTATTO", "STATO_CONTO", "COD_CONTO", "RAGIONE_SOCIALE", "COGNOME", "NOME", "RUOLO", "TELEFONO", "CELLULARE", "E_MAIL", "ID_CONTO" },
["clienti/docCollegati"] = new[] { "COD_CONTO", "RAGIONE_SOCIALE", "ID_DOCUMENTO", "NOTE", "DESCR_TIPO_DOCUMENTO", "COD_DOCUMENTO", "DESCR_DOCUMENTO", "NRO_REVISIONE", "DATA_APPROVAZIONE", "ID_CONTO", "STATO_CONTO" },
["clienti/documenti"] = new[] { "COD_CONTO", "RAGIONE_SOCIALE", "ESTENSIONE_FILE", "DESCR_GRUPPO", "DESCRIZIONE", "DATA_CREAZIONE", "DESCR_CREATORE", "ID_CONTO", "STATO_CONTO", "ID_FILE" },
["clienti/generale"] = new[] { "COD_CONTO", "DESCR_TIPO_CONTO", "STATO_CONTO", "RAGIONE_SOCIALE", "NOTE_TXT", "INDIRIZZO", "CAP", "COMUNE", "COD_PROVINCIA", "TELEFONO", "CELLULARE", "E_MAIL", "PARTITA_IVA", "CODICE_FISCALE", "ID_CONTO" },
["clienti/promemoria"] = new[] { "COD_CONTO", "RAGIONE_SOCIALE", "ID_PROMEMORIA", "DESCR_TIPO_PROMEMORIA", "DESCR_STATO_PROMEMORIA", "DESCR_PROMEMORIA", "DATA_INIZIO_PROMEMORIA", "DESCR_ESECUTORE", "ID_CONTO", "STATO_CONTO" },
["documenti/collegamentiDocumenti"] = new[] { "ID_DOCUMENTO", "STATO_DOC", "ESTENSIONE_FILE", "NRO_REVISIONE", "DATA_APPROVAZIONE", "COD_DOCUMENTO", "DESCR_DOCUMENTO", "REVISIONE_COLLEGATA", "COD_DOCUMENTO_COLLEGATO", "DESCR_DOCUMENTO_COLLEGATO", "DATA_VALIDITA", "DESCR_UBICAZIONE", "DISTRIBUITA", "DESCR_CARTELLA", "PATH_COMPLETO", "DESCR_TIPO_DOCUMENTO", "FILE_SIZE" },
["documenti/collegamentiModuli"] = new[] { "ID_DOCUMENTO", "STATO_DOC", "ESTENSIONE_FILE", "NRO_REVISIONE", "DATA_APPROVAZIONE", "COD_DOCUMENTO", "DESCR_DOCUMENTO", "MODULO", "DESCRIZIONE_RECORD", "DATA_VALIDITA", "DESCR_UBICAZIONE", "DISTRIBUITA", "DESCR_CARTELLA", "PATH_COMPLETO", "DESCR_TIPO_DOCUMENTO", "FILE_SIZE", "TIPO" },
["documenti/generale"] = new[] { "ID_DOCUMENTO", "STATO_DOC", "ESTENSIONE_FILE", "NRO_REVISIONE", "DATA_APPROVAZIONE", "COD_DOCUMENTO", "DESCR_DOCUMENTO", "DATA_VALIDITA", "DESCR_UBICAZIONE", "DISTRIBUITA", "DESCR_CARTELLA", "PATH_COMPLETO", "DESCR_TIPO_DOCUMENTO", "FILE_SIZE" },
["funzioni/docCollegati"] = new[] { "ID_FUNZIONE", "COD_FUNZIONE", "ATTIVA", "DESCR_FUNZIONE", "COLORE", "VISUALIZZA_MEMBRI", "FORMA", "TEAM", "ID_DOCUMENTO", "NOTE", "DESCR_TIPO_DOCUMENTO", "COD_DOCUMENTO", "DESCR_DOCUMENTO", "NRO_REVISIONE", "DATA_APPROVAZIONE" },
["funzioni/documenti"] = new[] { "ID_FUNZIONE", "COD_FUNZIONE", "ATTIVA", "DESCR_FUNZIONE", "ESTENSIONE_FILE", "COLORE", "VISUALIZZA_MEMBRI", "FORMA", "TEAM", "DESCR_GRUPPO", "DESCRIZIONE", "DATA_CREAZIONE", "ID_FILE", "DESCR_CREATORE" },
["funzioni/generale"] = new[] { "ID_FUNZIONE", "COD_FUNZIONE", "DESCR_FUNZIONE", "ATTIVA", "COLORE", "VISUALIZZA_MEMBRI", "FORMA", "TEAM", "NOTE" },
["funzioni/promemoria"] = new[] { "ID_PROMEMORIA", "ATTIVA", "COLORE", "VISUALIZZA_MEMBRI", "FORMA", "TEAM", "DESCR_PROMEMORIA", "DESCR_TIPO_PROMEMORIA", "DESCR_STATO_PROMEMORIA", "DATA_INIZIO_PROMEMORIA", "DESCR_ESECUTORE", "ID_FUNZIONE", "COD_FUNZIONE", "DESCR_FUNZIONE" },
["personale/carriera"] = new[] { "ID_CARRIERA", "ID_DIPENDENTE", "DESCR_TIPO_ANAGR", "NRO_MATRICOLA", "COGNOME", "NOME", "DESCR_REPARTO", "STATO", "COD_FUNZIONE", "DESCR_FUNZIONE", "DA_DATA", "A_DATA", "NOTE", "DESCR_QUALIFICA", "DESCR_TIPO_RAPPORTO" },
["personale/docCollegati"] = new[] { "NRO_MATRICOLA", "STATO", "NOME", "COGNOME", "DESCR_REPARTO", "ID_DOCUMENTO", "NOTE", "DESCR_TIPO_DOCUMENTO", "COD_DOCUMENTO", "DESCR_DOCUMENTO", "NRO_REVISIONE", "DATA_APPROVAZIONE", "ID_DIPENDENTE", "DESCR_TIPO_ANAGR" },
["personale/documenti"] = new[] { "NRO_MATRICOLA", "STATO", "NOME", "COGNOME", "DESCR_REPARTO", "DESCRIZIONE", "DESCR_GRUPPO", "ESTENSIONE_FILE", "DATA_CREAZIONE", "DESCR_CREATORE", "ID_DIPENDENTE", "DESCR_TIPO_ANAGR", "ID_FILE" },
["personale/funzioni"] = new[] { "ID_DIPENDENTE", "DESCR_TIPO_ANAGR", "NRO_MATRICOLA", "COGNOME", "NOME", "DESCR_REPARTO", "STATO", "COD_FUNZIONE", "DESCR_FUNZIONE", "FUNZIONE_ATTIVA", "ID_FUNZIONE" },
["personale/generale"] = new[] { "NRO_MATRICOLA", "STATO", "DESCR_TIPO_ANAGR", "COGNOME", "NOME", "DESCR_REPARTO", "INDIRIZZO", "CAP", "COMUNE", "COD_PROVINCIA", "TELEFONO", "CELLULARE", "DATA_NASCITA", "E_MAIL", "DATA_ASSUNZIONE", "DATA_CESSAZIONE", "DESCR_TIPO_RAPPORTO", "NOTE_TXT", "ID_DIPENDENTE" },
["personale/promemoria"] = new[] { "NRO_MATRICOLA", "COGNOME", "NOME", "DESCR_REPARTO", "ID_PROMEMORIA", "DESCR_PROMEMORIA", "DESCR_TIPO_PROMEMORIA", "DESCR_STATO_PROMEMORIA", "DATA_INIZIO_PROMEMORIA", "DESCR_ESECUTORE", "ID_DIPENDENTE", "STATO", "DESCR_TIPO_ANAGR" },
["privati/documenti"] = new[] { "CODICE", "COGNOME", "NOME", "DESCRIZIONE", "DESCR_GRUPPO", "ESTENSIONE_FILE", "DATA_CREAZIONE", "DESCR_CREATORE", "ID_CITTADINI", "ID_FILE", "STATO" },
["privati/generale"] = new[] { "CODICE", "COGNOME", "NOME", "INDIRIZZO", "CAP", "COMUNE", "COD_PROVINCIA", "TELEFONO", "CELLULARE", "E_MAIL", "DATA_NASCITA", "CODICE_FISCALE", "NOTE_TXT", "ID_CITTADINI", "DESCR_TIPO_ANAGR", "STATO" },
["privati/promemoria"] = new[] { "CODICE", "ID_PROMEMORIA", "DESCR_TIPO_PROMEMORIA", "DESCR_STATO_PROMEMORIA", "DESCR_PROMEMORIA", "DATA_INIZIO_PROMEMORIA", "DESCR_ESECUTORE", "ID_CITTADINI", "STATO", "COGNOME", "NOME" },
["progetti/attivita"] = new[] { "ID_ATTIVITA", "ID_PROGETTO", "DESCR_TIPO_PROGETTO", "DESCR_PRIORITA", "COD_PROGETTO", "DESCR_PROGETTO", "RESPONSABILE", "CLIENTE", "DESCR_TIPO_ATTIVITA", "PROGRAMMATA", "ESECUTORE", "DATA_ATTIVITA", "ORE", "DATA_FINE", "DESCR_ATTIVITA", "DATA_INIZIO", "DATA_FINE_PREV" },
["progetti/costi"] = new[] { "ID_COSTO", "DESCR_TIPO_PROGETTO", "DESCR_PRIORITA", "COD_PROGETTO", "DESCR_PROGETTO", "RESPONSABILE", "CLIENTE", "DATA_COSTO", "DESCR_TIPO_COSTO", "ESECUTORE", "QTA", "PREZZO", "IMPORTO", "ID_PROGETTO", "DATA_FINE", "DESCR_COSTO", "DATA_INIZIO", "DATA_FINE_PREV" },
["progetti/docCollegati"] = new[] { "ID_PROGETTO", "DESCR_TIPO_PROGETTO", "DESCR_PRIORITA", "COD_PROGETTO", "DESCR_PROGETTO", "RESPONSABILE", "ID_DOCUMENTO", "NOTE", "COD_DOCUMENTO", "DESCR_DOCUMENTO", "NRO_REVISIONE", "DATA_APPROVAZIONE", "DESCR_TIPO_DOCUMENTO", "CLIENTE", "DATA_INIZIO", "DATA_FINE_PREV", "DATA_FINE" },
["progetti/documenti"] = new[] { "ID_PROGETTO", "DESCR_TIPO_PROGETTO", "DESCR_PRIORITA", "COD_PROGETTO", "DESCR_PROGETTO", "ESTENSIONE_FILE", "DESCR_GRUPPO", "DESCRIZIONE", "DATA_CREAZIONE", "RESPONSABILE", "CLIENTE", "DATA_INIZIO", "DATA_FINE_PREV", "DATA_FINE", "ID_FILE" },
["progetti/fasi"] = new[] { "ID_FASE", "DESCR_TIPO_PROGETTO", "DESCR_PRIORITA", "COD_PROGETTO", "DESCR_PROGETTO", "CLIENTE", "DATA_INIZIO", "DATA_FINE", "COD_FASE", "DESCR_TIPO_FASE", "DATA_INIZIO_PREV_FASE", "DATA_FINE_PREV", "DESCR_FASE", "ID_PROGETTO", "RESPONSABILE", "RESPONSABILE_FASE", "DATA_FINE_PREV_FASE", "DATA_INIZIO_FASE", "DATA_FINE_FASE" },
["progetti/fasiRisorse"] = new[] { "ID_FASE", "RISORSA", "DESCR_TIPO_PROGETTO", "DESCR_PRIORITA", "COD_PROGETTO", "DESCR_PROGETTO", "CLIENTE", "DATA_INIZIO", "DATA_FINE", "COD_FASE", "DESCR_TIPO_FASE", "DATA_FINE_PREV", "DESCR_FASE", "ORE_PREVISTE", "NOTE_RISORSA", "ID_PROGETTO", "RESPONSABILE", "RESPONSABILE_FASE" },
["progetti/generale"] = new[] { "ID_PROGETTO", "DESCR_TIPO_PROGETTO", "DESCR_PROGETTO", "COD_PROGETTO", "DESCR_PRIORITA", "DATA_INIZIO", "DATA_FINE_PREV", "DATA_FINE", "CLIENTE", "NOTE_TXT", "RESPONSABILE" },
["progetti/promemoria"] = new[] { "ID_PROGETTO", "DESCR_TIPO_PROGETTO", "DESCR_PRIORITA", "COD_PROGETTO", "DESCR_PROGETTO", "RESPONSABILE", "CLIENTE", "DATA_FINE", "ID_PROMEMORIA", "DESCR_PROMEMORIA", "DESCR_TIPO_PROMEMORIA", "DESCR_STATO_PROMEMORIA", "DATA_INIZIO_PROMEMORIA", "DESCR_ESECUTORE", "DATA_INIZIO", "DATA_FINE_PREV" },
["progetti/ricavi"] = new[] { "ID_RICAVO", "DESCR_TIPO_PROGETTO", "DESCR_PRIORITA", "COD_PROGETTO", "DESCR_PROGETTO", "RESPONSABILE", "CLIENTE", "DATA_RICAVO", "DESCR_TIPO_RICAVO", "ESECUTORE", "QTA", "PREZZO", "IMPORTO", "ID_PROGETTO", "DATA_FINE", "DESCR_RICAVO", "DATA_INIZIO", "DATA_FINE_PREV" },
        };

        /// <summary>
        /// Etichette dall'export di riferimento (maestro.xlsx), per tab e per
        /// alias di colonna. Un valore vuoto lascia l'etichetta nostra.
        /// </summary>
        static readonly Dictionary<string, IReadOnlyDictionary<string, string>> Captions = new Dictionary<string, IReadOnlyDictionary<string, string>>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["altre-anagrafiche/articoli"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["ART_ATTIVA"] = "Art. Stato",
                ["DATA"] = "Data",
                ["QTA"] = "Q.tà",
                ["NOTE"] = "Note",
            },
            ["altre-anagrafiche/costi"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["DESCR_TIPO_CESPITE"] = "Tipo",
                ["COD_CESPITE"] = "Codice",
                ["DESCR_CESPITE"] = "Descrizione",
                ["ID_TESTATA_OP"] = "N.ro operaz.",
                ["DESCR_TIPO_COSTO"] = "Tipo costo",
                ["QTA"] = "Q.tà",
                ["PREZZO"] = "Prezzo",
                ["IMPORTO"] = "Importo",
                ["DESCR_COSTO"] = "Note costo",
            },
            ["altre-anagrafiche/docCollegati"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["DESCR_TIPO_CESPITE"] = "Tipo",
                ["DESCR_STATO_CESPITE"] = "Stato",
                ["COD_CESPITE"] = "Codice",
                ["DESCR_CESPITE"] = "Descrizione",
                ["NOTE"] = "Descrizione intervento",
                ["COD_DOCUMENTO"] = "Codice documento",
                ["DESCR_DOCUMENTO"] = "Descrizione documento",
                ["NRO_REVISIONE"] = "Rev.",
                ["DESCR_UBICAZIONE"] = "Ubicazione",
            },
            ["altre-anagrafiche/docCollegatiInterventi"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["ID_TESTATA_OP"] = "Nr",
                ["DESCR_OPERAZIONE_TXT"] = "Descrizione Intervento ",
                ["NOTE"] = "Descrizione intervento",
                ["COD_DOCUMENTO"] = "Codice documento",
                ["DESCR_DOCUMENTO"] = "Descrizione documento",
                ["NRO_REVISIONE"] = "Rev.",
                ["DESCR_UBICAZIONE"] = "Ubicazione",
            },
            ["altre-anagrafiche/documenti"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["DESCR_TIPO_CESPITE"] = "Tipo",
                ["DESCR_STATO_CESPITE"] = "Stato",
                ["COD_CESPITE"] = "Codice",
                ["DESCR_CESPITE"] = "Descrizione",
                ["ESTENSIONE_FILE"] = "Estensione",
                ["DESCR_GRUPPO"] = "Gruppo",
                ["DESCRIZIONE"] = "Descrizione documento",
                ["DATA_CREAZIONE"] = "Creato il",
            },
            ["altre-anagrafiche/documentiInterventi"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["ID_TESTATA_OP"] = "Nr",
                ["DESCR_OPERAZIONE_TXT"] = "Descrizione intervento",
                ["ESTENSIONE_FILE"] = "Estensione",
                ["DESCR_GRUPPO"] = "Gruppo",
                ["DESCRIZIONE"] = "Descrizione documento",
            },
            ["altre-anagrafiche/generale"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["DESCR_TIPO_CESPITE"] = "Tipo",
                ["COD_CESPITE"] = "Codice",
                ["DESCR_UBICAZIONE"] = "Ubicazione",
                ["DESCR_CESPITE"] = "Descrizione",
                ["MARCA"] = "Marca",
                ["MODELLO"] = "Modello",
                ["MATRICOLA_COSTRUTTORE"] = "Matr.costruttore",
                ["COSTRUTTORE"] = "Costruttore",
                ["NOTE_TXT"] = "Note",
            },
            ["altre-anagrafiche/interventi"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["ID_TESTATA_OP"] = "Nr",
                ["STATO"] = "Stato",
                ["DATA"] = "Data",
                ["DESCR_TIPO_CESPITE"] = "Tipo",
                ["COD_CESPITE"] = "Codice",
                ["DESCR_CESPITE"] = "Descrizione",
                ["DESCR_TIPO_OPERAZIONE"] = "Tipo intervento",
                ["DESCR_OPERAZIONE_TXT"] = "Descrizione Intervento",
                ["COSTO_TOTALE"] = "Costo",
                ["DESCR_UBICAZIONE"] = "Ubicazione",
            },
            ["altre-anagrafiche/programmi"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["ID_PROG_OPERAZIONE"] = "Id Programma",
                ["SOSPESO"] = "Sospeso/NA",
                ["DESCR_TIPO_CESPITE"] = "Tipo",
                ["COD_CESPITE"] = "Codice",
                ["DESCR_CESPITE"] = "Descrizione",
                ["DESCR_TIPO_OPERAZIONE"] = "Tipo intervento",
                ["DATA_SCADENZA"] = "Data inizio previsto",
                ["FREQUENZA"] = "Ricorrenza",
                ["DATA_ULTIMA"] = "Ultima registrazione",
                ["DESCR_UBICAZIONE"] = "Ubicazione",
            },
            ["altre-anagrafiche/promemoria"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["ID_PROMEMORIA"] = "N. ro",
                ["DESCR_TIPO_PROMEMORIA"] = "Tipo",
                ["DESCR_STATO_PROMEMORIA"] = "Stato",
                ["DESCR_PROMEMORIA"] = "Descrizione",
                ["DESCR_ESECUTORE"] = "Esecutore",
                ["DATA_INIZIO_PROMEMORIA"] = "Data",
            },
            ["altre-anagrafiche/utilizzatori"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["UTILIZZATORE"] = "Dipendente",
                ["NOTE"] = "Note",
                ["RESPONSABILE"] = "Responsabile",
                ["REFERENTE"] = "Referente",
            },
            ["articoli/correlazioni"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["INTERNAL_EXTERNAL"] = "Aziend./Conc.",
                ["STATO"] = "Stato",
                ["COD_ARTICOLO"] = "Codice",
                ["DESCR_ARTICOLO"] = "Descrizione articolo",
                ["RAGIONE_SOCIALE"] = "Cliente/Fornitore",
                ["COD_ART_CORRISPONDENTE"] = "Codice alternativo",
                ["DESCR_ART_CORRISPONDENTE"] = "Descrizione alternativo",
                ["COD_UM_GESTIONE"] = "Um gest.",
                ["COD_UM_ACQUISTO"] = "Um acq.",
                ["COD_UM_VENDITA"] = "Um ven.",
                ["ART_ACQUISTO"] = "Acquisto",
                ["ART_VENDITA"] = "Vendita",
                ["DESCR_CATEGORIA_MERCE"] = "Categoria",
                ["DESCR_TIPO_ARTICOLO"] = "Tipo articolo",
                ["DESCR_MARCHE"] = "Marca",
                ["DESCR_FAMIGLIE"] = "Famiglia",
                ["DESCR_PRODUTTORE"] = "Produttore",
                ["DESCR_CORR_ARTICOLO"] = "Corrispondente articolo aziendale",
            },
            ["articoli/docCollegati"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["STATO"] = "Stato",
                ["INTERNAL_EXTERNAL"] = "Aziend./Conc.",
                ["COD_ARTICOLO"] = "Codice",
                ["DESCR_ARTICOLO"] = "Descrizione articolo",
                ["DESCR_TIPO_ARTICOLO"] = "Tipo articolo",
                ["DESCR_CATEGORIA_MERCE"] = "Categoria",
                ["ART_ACQUISTO"] = "Acquisto",
                ["ART_VENDITA"] = "Vendita",
                ["NOTE"] = "Note doc. collegati",
                ["DESCR_TIPO_DOCUMENTO"] = "Tipo documento",
                ["COD_DOCUMENTO"] = "Codice documento",
                ["DESCR_DOCUMENTO"] = "Descrizione documento",
                ["NRO_REVISIONE"] = "Rev.",
                ["REV_IS_LOCKED"] = "Revisione bloccata",
                ["DESCR_UBICAZIONE"] = "Ubicazione",
                ["STATO_DOC"] = "Stato documento",
                ["NOTE_REV"] = "Note di revisione",
                ["IS_COMPRESSED"] = "Compresso",
                ["FILE_SIZE"] = "Dimensione",
            },
            ["articoli/documenti"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["INTERNAL_EXTERNAL"] = "Aziend./Conc.",
                ["STATO"] = "Stato",
                ["COD_ARTICOLO"] = "Codice",
                ["DESCR_ARTICOLO"] = "Descrizione articolo",
                ["DESCR_TIPO_ARTICOLO"] = "Tipo articolo",
                ["DESCR_CATEGORIA_MERCE"] = "Categoria",
                ["ART_ACQUISTO"] = "Acquisto",
                ["ART_VENDITA"] = "Vendita",
                ["DESCR_GRUPPO"] = "Gruppo",
                ["DESCRIZIONE"] = " Descrizione documento",
                ["DATA_CREAZIONE"] = "Creato il",
                ["DESCR_UT_CREATORE"] = "Creato da",
                ["DATA_ULTIMA_MOD"] = "Ultima modifica",
                ["DESCR_UT_ULT_MOD"] = "Modificato da",
                ["IS_COMPRESSED"] = "Compresso",
                ["FILE_SIZE"] = "Dimensione",
            },
            ["articoli/generale"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["INTERNAL_EXTERNAL"] = "Aziend./Conc.",
                ["STATO"] = "Stato",
                ["COD_ARTICOLO"] = "Codice",
                ["DESCR_ARTICOLO"] = "Descrizione articolo",
                ["DESCR_TIPO_ARTICOLO"] = "Tipo articolo",
                ["DESCR_CATEGORIA_MERCE"] = "Categoria",
                ["DESCR_FAMIGLIE"] = "Famiglia",
                ["DESCR_PRODUTTORE"] = "Produttore",
                ["DESCR_CORR_ARTICOLO"] = "Corrispondente articolo aziendale",
                ["DESCR_MARCHE"] = "Marca",
                ["ART_ACQUISTO"] = "Acquisto",
                ["ART_VENDITA"] = "Vendita",
                ["COD_UM_ACQUISTO"] = "Um acq.",
                ["COD_UM_VENDITA"] = "Um ven.",
                ["COD_UM_GESTIONE"] = "Um gest.",
                ["PESO_ACQUISTO"] = "Peso acquisto",
                ["PESO_VENDITA"] = "Peso vendita",
                ["PESO_GESTIONE"] = "Peso gestione",
                ["LUNGHEZZA_GEST"] = "Lunghezza",
                ["ALTEZZA_GEST"] = "Altezza",
                ["LARGHEZZA_GEST"] = "Larghezza",
                ["PZZO_VENDITA"] = "Prezzo vendita",
                ["PZZO_ACQUISTO"] = "Prezzo acquisto",
                ["NOTE_TXT"] = "Note",
            },
            ["articoli/promemoria"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["ID_PROMEMORIA"] = "N. ro",
                ["PROMEMORIA_GRUPPO"] = "Gruppo",
                ["DESCR_PROMEMORIA"] = "Descrizione",
                ["DESCR_TIPO_PROMEMORIA"] = "Tipo",
                ["DESCR_STATO_PROMEMORIA"] = "Stato",
                ["DATA_INIZIO_PROMEMORIA"] = "Data",
                ["ORARIO_INIZIO"] = "Ora di inizio",
                ["ORARIO_FINE"] = "Ora di fine",
                ["DURATION"] = "Durata",
                ["DESCR_ESECUTORE"] = "Esecutore",
                ["DATA_INS"] = "Inserito il",
                ["DESCR_UTENTE_INS"] = "Inserito da",
                ["DESCR_UTENTE_ULT_MOD"] = "Ultima modifica",
                ["DATA_CHIUSURA_PROMEMORIA"] = "Data chiusura prom.",
                ["DESCR_UTENTE_CHIUSURA"] = "Attuata da",
                ["NOTE_CHIUSURA"] = "Note di chiusura",
                ["ESITO"] = "Esito",
            },
            ["clienti/contatti"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["STATO_CONTO"] = "Stato",
                ["COD_CONTO"] = "Codice",
                ["RAGIONE_SOCIALE"] = "Ragione sociale",
                ["COGNOME"] = "Cognome",
                ["NOME"] = "Nome",
                ["TELEFONO"] = "Ufficio",
                ["CELLULARE"] = "Cellulare",
                ["E_MAIL"] = "E Mail",
            },
            ["clienti/docCollegati"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["COD_CONTO"] = "Codice",
                ["RAGIONE_SOCIALE"] = "Ragione sociale",
                ["NOTE"] = "Note doc. collegati",
                ["DESCR_TIPO_DOCUMENTO"] = "Tipo documento",
                ["COD_DOCUMENTO"] = "Codice documento",
                ["DESCR_DOCUMENTO"] = "Descrizione documento",
                ["NRO_REVISIONE"] = "Rev.",
            },
            ["clienti/documenti"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["COD_CONTO"] = "Cod.conto",
                ["RAGIONE_SOCIALE"] = "Ragione sociale",
                ["ESTENSIONE_FILE"] = "Estensione",
                ["DESCR_GRUPPO"] = "Gruppo",
                ["DESCRIZIONE"] = "Descrizione documento",
                ["DATA_CREAZIONE"] = "Creato il",
                ["DESCR_CREATORE"] = "Creato da",
            },
            ["clienti/generale"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["COD_CONTO"] = "Codice",
                ["DESCR_TIPO_CONTO"] = "Tipo conto",
                ["STATO_CONTO"] = "Stato",
                ["RAGIONE_SOCIALE"] = "Ragione sociale",
                ["NOTE_TXT"] = "Note",
                ["INDIRIZZO"] = "Indirizzo",
                ["CAP"] = "Cap",
                ["COMUNE"] = "Comune",
                ["COD_PROVINCIA"] = "Sigla prov.",
                ["TELEFONO"] = "Telefono",
                ["CELLULARE"] = "Cellulare",
                ["E_MAIL"] = "E Mail",
                ["PARTITA_IVA"] = "Partita Iva",
                ["CODICE_FISCALE"] = "Codice fiscale",
            },
            ["clienti/promemoria"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["COD_CONTO"] = "Codice",
                ["RAGIONE_SOCIALE"] = "Ragione sociale",
                ["ID_PROMEMORIA"] = "N. ro",
                ["DESCR_TIPO_PROMEMORIA"] = "Tipo",
                ["DESCR_STATO_PROMEMORIA"] = "Stato",
                ["DESCR_PROMEMORIA"] = "Descrizione",
                ["DATA_INIZIO_PROMEMORIA"] = "Data",
                ["DESCR_ESECUTORE"] = "Esecutore",
            },
            ["documenti/collegamentiDocumenti"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["STATO_DOC"] = "Stato",
                ["NRO_REVISIONE"] = "Revisione",
                ["DATA_APPROVAZIONE"] = "Data",
                ["COD_DOCUMENTO"] = "Codice",
                ["DESCR_DOCUMENTO"] = "Descrizione",
                ["DATA_VALIDITA"] = "Valido fino al",
                ["DESCR_UBICAZIONE"] = "Ubicazione",
                ["DISTRIBUITA"] = "Distribuita",
                ["DESCR_CARTELLA"] = "Cartella",
                ["PATH_COMPLETO"] = "Percorso completo",
                ["DESCR_TIPO_DOCUMENTO"] = "Tipo documento",
                ["ESTENSIONE_FILE"] = "Estensione",
                ["FILE_SIZE"] = "Dimensione",
            },
            ["documenti/collegamentiModuli"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["STATO_DOC"] = "Stato",
                ["NRO_REVISIONE"] = "Revisione",
                ["DATA_APPROVAZIONE"] = "Data",
                ["COD_DOCUMENTO"] = "Codice",
                ["DESCR_DOCUMENTO"] = "Descrizione",
                ["DATA_VALIDITA"] = "Valido fino al",
                ["DESCR_UBICAZIONE"] = "Ubicazione",
                ["DISTRIBUITA"] = "Distribuita",
                ["DESCR_CARTELLA"] = "Cartella",
                ["PATH_COMPLETO"] = "Percorso completo",
                ["DESCR_TIPO_DOCUMENTO"] = "Tipo documento",
                ["ESTENSIONE_FILE"] = "Estensione",
                ["FILE_SIZE"] = "Dimensione",
            },
            ["documenti/generale"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["STATO_DOC"] = "Stato",
                ["NRO_REVISIONE"] = "Revisione",
                ["DATA_APPROVAZIONE"] = "Data",
                ["COD_DOCUMENTO"] = "Codice",
                ["DESCR_DOCUMENTO"] = "Descrizione",
                ["DATA_VALIDITA"] = "Valido fino al",
                ["DESCR_UBICAZIONE"] = "Ubicazione",
                ["DISTRIBUITA"] = "Distribuita",
                ["DESCR_CARTELLA"] = "Cartella",
                ["PATH_COMPLETO"] = "Percorso completo",
                ["DESCR_TIPO_DOCUMENTO"] = "Tipo documento",
                ["ESTENSIONE_FILE"] = "Estensione",
                ["FILE_SIZE"] = "Dimensione",
            },
            ["funzioni/docCollegati"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["ID_FUNZIONE"] = "Numero",
                ["COD_FUNZIONE"] = "Codice",
                ["ATTIVA"] = "Attiva",
                ["DESCR_FUNZIONE"] = "Descrizione Funzioni",
                ["COLORE"] = "Colore",
                ["VISUALIZZA_MEMBRI"] = "Visualizza membri",
                ["FORMA"] = "Forma",
                ["TEAM"] = "Rapporto gerarchico",
                ["NOTE"] = "Note doc. collegati",
                ["DESCR_TIPO_DOCUMENTO"] = "Tipo documento",
                ["COD_DOCUMENTO"] = "Codice documento",
                ["DESCR_DOCUMENTO"] = "Descrizione documento",
                ["NRO_REVISIONE"] = "Rev.",
            },
            ["funzioni/documenti"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["ID_FUNZIONE"] = "Numero",
                ["COD_FUNZIONE"] = "Codice",
                ["ATTIVA"] = "Attiva",
                ["DESCR_FUNZIONE"] = "Descrizione Funzioni",
                ["COLORE"] = "Colore",
                ["VISUALIZZA_MEMBRI"] = "Visualizza membri",
                ["FORMA"] = "Forma",
                ["TEAM"] = "Rapporto gerarchico",
                ["DESCR_GRUPPO"] = "Gruppo",
                ["DESCRIZIONE"] = " Descrizione documento",
                ["DATA_CREAZIONE"] = "Creato il",
            },
            ["funzioni/generale"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["ID_FUNZIONE"] = "Numero",
                ["COD_FUNZIONE"] = "Codice",
                ["DESCR_FUNZIONE"] = "Descrizione Funzione",
                ["ATTIVA"] = "Attiva",
                ["COLORE"] = "Colore",
            },
            ["funzioni/promemoria"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["ID_PROMEMORIA"] = "N. ro",
                ["ATTIVA"] = "Attiva",
                ["COLORE"] = "Colore",
                ["VISUALIZZA_MEMBRI"] = "Visualizza membri",
                ["FORMA"] = "Forma",
                ["TEAM"] = "Rapporto gerarchico",
                ["DESCR_PROMEMORIA"] = "Descrizione",
                ["DESCR_TIPO_PROMEMORIA"] = "Tipo",
                ["DESCR_STATO_PROMEMORIA"] = "Stato",
                ["DATA_INIZIO_PROMEMORIA"] = "Data",
                ["DESCR_ESECUTORE"] = "Esecutore",
                ["ID_FUNZIONE"] = "Numero",
            },
            ["personale/carriera"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["ID_CARRIERA"] = "ID Carriera",
                ["ID_DIPENDENTE"] = "ID Dipendente",
                ["DESCR_TIPO_ANAGR"] = "Tipo",
                ["NRO_MATRICOLA"] = "Nro Matricola",
                ["COGNOME"] = "Cognome",
                ["NOME"] = "Nome",
                ["DESCR_REPARTO"] = "Reparto",
                ["STATO"] = "Stato",
                ["COD_FUNZIONE"] = "Cod. Funzione",
                ["DESCR_FUNZIONE"] = "Descr. Funzione",
                ["DA_DATA"] = "Da Data",
                ["A_DATA"] = "A Data",
                ["NOTE"] = "Note doc. collegati",
                ["DESCR_QUALIFICA"] = "Contratto",
                ["DESCR_TIPO_RAPPORTO"] = "Tipo Rapporto attuale",
            },
            ["personale/docCollegati"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["NRO_MATRICOLA"] = "Matricola",
                ["STATO"] = "Stato",
                ["NOME"] = "Nome",
                ["COGNOME"] = "Cognome",
                ["DESCR_REPARTO"] = "Reparto",
                ["NOTE"] = "Note doc. collegati",
                ["DESCR_TIPO_DOCUMENTO"] = "Tipo documento",
                ["COD_DOCUMENTO"] = "Codice documento",
                ["DESCR_DOCUMENTO"] = "Descrizione documento",
                ["NRO_REVISIONE"] = "Rev.",
            },
            ["personale/documenti"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["NRO_MATRICOLA"] = "Matricola",
                ["STATO"] = "Stato",
                ["NOME"] = "Nome",
                ["COGNOME"] = "Cognome",
                ["DESCR_REPARTO"] = "Reparto",
                ["DESCRIZIONE"] = "Descrizione documento",
                ["DESCR_GRUPPO"] = "Gruppo",
                ["ESTENSIONE_FILE"] = "Estensione",
                ["DATA_CREAZIONE"] = "Data creazione",
                ["DESCR_CREATORE"] = "Creatore",
            },
            ["personale/funzioni"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["DESCR_TIPO_ANAGR"] = "Tipo Anagrafica",
                ["NRO_MATRICOLA"] = "Nro Matricola",
                ["COGNOME"] = "Cognome",
                ["NOME"] = "Nome",
                ["DESCR_REPARTO"] = "Reparto",
                ["STATO"] = "Stato",
                ["COD_FUNZIONE"] = "Cod. Funzione",
                ["DESCR_FUNZIONE"] = "Descr. Funzione",
            },
            ["personale/generale"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["NRO_MATRICOLA"] = "Matricola",
                ["STATO"] = "Stato",
                ["DESCR_TIPO_ANAGR"] = "Tipo",
                ["COGNOME"] = "Cognome",
                ["NOME"] = "Nome",
                ["DESCR_REPARTO"] = "Reparto",
                ["INDIRIZZO"] = "Indirizzo",
                ["CAP"] = "Cap",
                ["COMUNE"] = "Comune",
                ["COD_PROVINCIA"] = "Sigla prov.",
                ["TELEFONO"] = "Telefono",
                ["CELLULARE"] = "Cellulare",
                ["DATA_NASCITA"] = "Data nascita",
                ["E_MAIL"] = "Email aziendale",
                ["DATA_ASSUNZIONE"] = "Data di assunzione",
                ["DATA_CESSAZIONE"] = "Data di cessazione",
                ["DESCR_TIPO_RAPPORTO"] = "Tipo rapporto",
                ["NOTE_TXT"] = "Note",
            },
            ["personale/promemoria"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["NRO_MATRICOLA"] = "Matricola",
                ["COGNOME"] = "Cognome",
                ["NOME"] = "Nome",
                ["DESCR_REPARTO"] = "Reparto",
                ["ID_PROMEMORIA"] = "N. ro",
                ["DESCR_PROMEMORIA"] = "Descrizione",
                ["DESCR_TIPO_PROMEMORIA"] = "Tipo",
                ["DESCR_STATO_PROMEMORIA"] = "Stato",
                ["DATA_INIZIO_PROMEMORIA"] = "Data",
                ["DESCR_ESECUTORE"] = "Esecutore",
            },
            ["privati/documenti"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["CODICE"] = "Codice",
                ["COGNOME"] = "Cognome",
                ["NOME"] = "Nome",
                ["DESCRIZIONE"] = "Descrizione documento",
                ["DESCR_GRUPPO"] = "Gruppo",
                ["ESTENSIONE_FILE"] = "Estensione",
                ["DATA_CREAZIONE"] = "Data creazione",
                ["DESCR_CREATORE"] = "Creatore",
            },
            ["privati/generale"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["CODICE"] = "Codice",
                ["COGNOME"] = "Cognome",
                ["NOME"] = "Nome",
                ["INDIRIZZO"] = "Indirizzo",
                ["CAP"] = "Cap",
                ["COMUNE"] = "Comune",
                ["COD_PROVINCIA"] = "Sigla prov.",
                ["TELEFONO"] = "Telefono",
                ["CELLULARE"] = "Cellulare",
                ["E_MAIL"] = "E-Mail",
                ["DATA_NASCITA"] = "Data nascita",
                ["CODICE_FISCALE"] = "Codice fiscale",
                ["NOTE_TXT"] = "Note",
                ["STATO"] = "Stato",
            },
            ["privati/promemoria"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["CODICE"] = "Codice",
                ["ID_PROMEMORIA"] = "N. ro",
                ["DESCR_TIPO_PROMEMORIA"] = "Tipo",
                ["DESCR_STATO_PROMEMORIA"] = "Stato",
                ["DESCR_PROMEMORIA"] = "Descrizione",
                ["DATA_INIZIO_PROMEMORIA"] = "Data",
                ["DESCR_ESECUTORE"] = "Esecutore",
            },
            ["progetti/attivita"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["ID_ATTIVITA"] = "N.ro",
                ["DESCR_TIPO_PROGETTO"] = "Tipo progetto",
                ["DESCR_PRIORITA"] = "Priorità progetto",
                ["COD_PROGETTO"] = "Codice",
                ["DESCR_TIPO_ATTIVITA"] = "Tipo attività",
                ["PROGRAMMATA"] = "Prog.",
                ["DATA_ATTIVITA"] = "Data attività",
                ["ORE"] = "Ore",
                ["DESCR_ATTIVITA"] = "Descrizione attività",
            },
            ["progetti/costi"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["ID_COSTO"] = "N.ro",
                ["DESCR_TIPO_PROGETTO"] = "Tipo progetto",
                ["DESCR_PRIORITA"] = "Priorità progetto",
                ["COD_PROGETTO"] = "Codice",
                ["DESCR_TIPO_COSTO"] = "Tipo costo",
                ["QTA"] = "Q.tà",
                ["PREZZO"] = "Costo unitario",
                ["IMPORTO"] = "Importo",
                ["DESCR_COSTO"] = "Descrizione costo",
            },
            ["progetti/docCollegati"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["DESCR_TIPO_PROGETTO"] = "Tipo",
                ["DESCR_PRIORITA"] = "Priorità progetto",
                ["COD_PROGETTO"] = "Codice",
                ["DESCR_PROGETTO"] = "Descrizione",
                ["RESPONSABILE"] = "Resp. progetto",
                ["NOTE"] = "Note Interfaccia",
                ["COD_DOCUMENTO"] = "Codice documento",
                ["DESCR_DOCUMENTO"] = "Descrizione documento",
                ["NRO_REVISIONE"] = "Rev.",
                ["DESCR_TIPO_DOCUMENTO"] = "Tipo documento",
            },
            ["progetti/documenti"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["DESCR_TIPO_PROGETTO"] = "Tipo",
                ["DESCR_PRIORITA"] = "Priorità progetto",
                ["COD_PROGETTO"] = "Codice",
                ["ESTENSIONE_FILE"] = "Estensione",
                ["DESCR_GRUPPO"] = "Gruppo",
                ["DATA_CREAZIONE"] = "Creato il",
            },
            ["progetti/fasi"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["DESCR_TIPO_PROGETTO"] = "Tipo progetto",
                ["DESCR_PRIORITA"] = "Priorità progetto",
                ["COD_PROGETTO"] = "Codice progetto",
                ["COD_FASE"] = "Cod. fase",
                ["DATA_FINE_PREV"] = "Data fine prev.",
                ["DATA_INIZIO"] = "Data inizio",
                ["DATA_FINE"] = "Data fine",
                ["DESCR_FASE"] = "Fase",
            },
            ["progetti/fasiRisorse"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["DESCR_TIPO_PROGETTO"] = "Tipo progetto",
                ["DESCR_PRIORITA"] = "Priorità progetto",
                ["COD_PROGETTO"] = "Codice progetto",
                ["COD_FASE"] = "Cod. fase",
                ["DATA_INIZIO"] = "Data inizio",
                ["DATA_FINE"] = "Data fine",
                ["DATA_FINE_PREV"] = "Data fine prev.",
                ["DESCR_FASE"] = "Fase",
                ["ORE_PREVISTE"] = "Ore prev. interf.",
            },
            ["progetti/generale"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["DESCR_TIPO_PROGETTO"] = "Tipo",
                ["DESCR_PROGETTO"] = "Descrizione",
                ["COD_PROGETTO"] = "Codice",
                ["DESCR_PRIORITA"] = "Priorità progetto",
                ["DATA_INIZIO"] = "Data inizio",
                ["DATA_FINE_PREV"] = "Data fine prev.",
                ["DATA_FINE"] = "Data fine",
                ["NOTE_TXT"] = "Note",
            },
            ["progetti/promemoria"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["DESCR_TIPO_PROGETTO"] = "Tipo progetto",
                ["DESCR_PRIORITA"] = "Priorità progetto",
                ["COD_PROGETTO"] = "Codice",
                ["ID_PROMEMORIA"] = "N. ro",
                ["DESCR_PROMEMORIA"] = "Descrizione",
                ["DESCR_TIPO_PROMEMORIA"] = "Tipo",
                ["DESCR_STATO_PROMEMORIA"] = "Stato",
                ["DATA_INIZIO_PROMEMORIA"] = "Data",
                ["DESCR_ESECUTORE"] = "Esecutore",
            },
            ["progetti/ricavi"] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["ID_RICAVO"] = "N.ro",
                ["DESCR_TIPO_PROGETTO"] = "Tipo",
                ["DESCR_PRIORITA"] = "Priorità progetto",
                ["COD_PROGETTO"] = "Codice",
                ["DESCR_TIPO_RICAVO"] = "Tipo ricavo",
                ["QTA"] = "Q.tà",
                ["PREZZO"] = "Costo unitario",
                ["IMPORTO"] = "Importo",
                ["DESCR_RICAVO"] = "Descrizione ricavo",
            },
        };
    }
}
