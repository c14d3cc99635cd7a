/*
 * Describes one searchable view over client and supplier accounts as a ConsultazioneDescriptor
 * made of five tabs, each pairing a SQL base query with its allowed criteria and its grid columns.
 * Shared criterion objects are built once as static fields, and small helper methods put together
 * a fresh list for each tab from them and from new factory calls. Every tab's query starts from
 * GCF_ANAGRAFICA under the alias GA and uses GA.ID_CONTO as record id, so each child tab can open
 * with the account's own columns. Static fields initialize in textual order, so the criterion
 * fields must stay above Descriptor, which reads them.
 */
using System.Collections.Generic;

namespace Syrilio.Consultazioni;

/// <summary>
/// Consultazione "clienti e fornitori" (ANACLIFOR). Ha cinque schede/result set: dati anagrafici, contatti,
/// promemoria, documenti comunicazioni e documenti collegati.
/// Il kord è 5. I promemoria del cliente si cercano con DIS_PROMEMORIA.KORD_APP=5 e
/// DIS_PROMEMORIA.ID_ITEM=GCF_ANAGRAFICA.ID_CONTO. I documenti collegati usano GCF_DOCUMENTI e la vista
/// V_DOC_REVISIONI_VALIDE.
///
/// Filtri di cliente (schede anagrafica e promemoria):
///   ragioneSociale/comune/provincia/stato → GCF_ANAGRAFICA.RAGIONE_SOCIALE/COMUNE/COD_PROVINCIA/COD_STATO (prefisso)
///   ancheContiChiusi / soloPotenziali → GCF_ANAGRAFICA.STATO_CONTO
///   tipiCaratterizzazione → esistenza di una caratterizzazione del cliente con uno dei tipi scelti
///   tipiCaratterizzazioneTutte → il cliente ne ha tutti i tipi scelti
///
/// Filtri del solo result set promemoria:
///   daDataInizio/aDataInizio/daDataChiusura/aDataChiusura/tipiPromemoria/statiPromemoria/esecutore
/// </summary>
public static class CliforConsultazione
{
    /// <summary>
    /// The query texts below write the literal 5 into DIS_PROMEMORIA.KORD_APP and
    /// DOC_ALTRI_FILE.ID_ORIGINE instead of reading this constant, so changing the value here alone
    /// leaves those joins on 5.
    /// </summary>
    public const int Kord = 5;

    // Esclusioni sullo stato del conto: ancheContiChiusi e soloPotenziali partono spenti,
    // mostraPotenziali parte acceso.
    private static readonly CriterionDef ContiChiusi =
        CriterionDef.FlagOff("ancheContiChiusi", "GA.STATO_CONTO <> 'C'");
    /// <summary>
    /// Restricts to accounts in state 'P'. It sits in Core, so the general and reminder tabs get
    /// it, while the contact tab has no soloPotenziali and uses MostraPotenziali, whose fragment is
    /// the inverse test STATO_CONTO &lt;&gt; 'P'.
    /// </summary>
    private static readonly CriterionDef SoloPotenziali =
        CriterionDef.Flag("soloPotenziali", "GA.STATO_CONTO = 'P'");
    /// <summary>
    /// Used only by ContactCriteria, where it takes the place of soloPotenziali.
    /// </summary>
    private static readonly CriterionDef MostraPotenziali =
        CriterionDef.FlagOff("mostraPotenziali", "GA.STATO_CONTO <> 'P'", defaultOn: true)
                    .Captioned("Mostra potenziali");
    /// <summary>
    /// Prefix match on the country code, kept as a field because Anagrafica adds it after Core;
    /// ContactCriteria builds its own criterion on the same column instead of reusing this one.
    /// </summary>
    private static readonly CriterionDef Stato =
        CriterionDef.PrefixLike("stato", "GA.COD_STATO");

    // Esecutore del promemoria: senza esecutore, assegnati ma non chiusi, assegnati e chiusi.
    private static readonly CriterionDef Esecutore =
        CriterionDef.TriStateSet("esecutore", new (string, string)[]
        {
            ("senza", "DP.ID_ESECUTORE IS NULL"),
            ("nonAttuati", "DP.ID_ESECUTORE IS NOT NULL AND DP.DATA_CHIUSURA IS NULL"),
            ("attuati", "DP.ID_ESECUTORE IS NOT NULL AND DP.DATA_CHIUSURA IS NOT NULL"),
        });

    /// <summary>
    /// Returns a new list on each call, which Anagrafica then extends in place; returning one
    /// shared instance would let each tab's additions pile onto the others. All five criteria test
    /// GA columns only, so they fit any query that defines the GA alias.
    /// </summary>
    private static System.Collections.Generic.List<CriterionDef> Core() => new()
    {
        CriterionDef.PrefixLike("ragioneSociale", "GA.RAGIONE_SOCIALE"),
        CriterionDef.PrefixLike("comune", "GA.COMUNE"),
        CriterionDef.PrefixLike("provincia", "GA.COD_PROVINCIA"),
        SoloPotenziali,
        ContiChiusi,
    };

    // Filtri di cliente: quelli del Core, lo stato per codice e i criteri di caratterizzazione, più gli
    // eventuali criteri propri della scheda.
    private static System.Collections.Generic.List<CriterionDef> Anagrafica(params CriterionDef[] extra)
    {
        List<CriterionDef> r = Core();
        // The resulting order is Core, then country, then the two characterization criteria, then
        // the tab's extras; for the reminder tab the date, type, status and executor filters
        // therefore come last.
        r.Add(Stato);
        // Example of the "all" variant with 2 chosen types, 3 and 7: an account holding types 3, 3
        // and 7 counts 2 distinct and passes, while one holding type 3 twice counts 1 and fails,
        // where a plain COUNT would have given 2.
        r.AddRange(Tags());
        r.AddRange(extra);
        return r;
    }

    // Criteri dei soli documenti: la ragione sociale del cliente più i criteri "prefisso" propri della scheda.
    private static System.Collections.Generic.List<CriterionDef> DocumentCriteria(
        params CriterionDef[] extra)
    {
        // Document tabs get only the account name, not the city, province, state or
        // characterization filters. Extras naming DCG, DAF or V work only because the matching
        // query defines those aliases.
        List<CriterionDef> r = new() { CriterionDef.PrefixLike("ragioneSociale", "GA.RAGIONE_SOCIALE") };
        r.AddRange(extra);
        return r;
    }

    private static System.Collections.Generic.List<CriterionDef> Contatto()
    {
        // ContactCriteria returns a new list, which is extended here with the characterization
        // filters; these test GA.ID_CONTO, so they select contacts by their account's
        // characterizations.
        List<CriterionDef> r = ContactCriteria();
        r.AddRange(Tags());
        return r;
    }

    // Filtri dei soli contatti: oltre ai dati del contatto ci sono quelli del cliente, lo stato per codice
    // e le esclusioni di conti chiusi e potenziali.
    private static System.Collections.Generic.List<CriterionDef> ContactCriteria() => new()
    {
        CriterionDef.PrefixLike("contatto", "GC.COGNOME"),
        CriterionDef.PrefixLike("nome", "GC.NOME"),
        CriterionDef.PrefixLike("ruolo", "GC.RUOLO"),
        CriterionDef.PrefixLike("ragioneSociale", "GA.RAGIONE_SOCIALE"),
        CriterionDef.PrefixLike("comune", "GA.COMUNE"),
        CriterionDef.PrefixLike("provincia", "GA.COD_PROVINCIA").Captioned("Prov."),
        CriterionDef.PrefixLike("stato", "GA.COD_STATO"),
        ContiChiusi.Captioned("Mostra conti chiusi"),
        MostraPotenziali,
        // Esclude i contatti con ATTIVO='N'; il valore nullo vale come attivo.
        CriterionDef.Flag("soloContattiAttivi", "ISNULL(GC.ATTIVO, 'Y') <> 'N'", defaultOn: true),
    };

    // Filtri sulle caratterizzazioni del cliente (GCF_CARATTERIZZAZIONI). Niente di selezionato = nessun filtro.
    private static System.Collections.Generic.List<CriterionDef> Tags() => new()
    {
        CriterionDef.IdList("tipiCaratterizzazione",
            "GA.ID_CONTO IN (SELECT ID_CONTO FROM GCF_CARATTERIZZAZIONI WHERE ID_TIPO_CARATT IN ({0}))",
            "tipiCaratterizzazione"),
        // Variante AND: il cliente passa se ha una caratterizzazione per ciascuno dei tipi scelti
        // (DISTINCT evita che due caratterizzazioni dello stesso tipo falsino il conteggio).
        CriterionDef.IdList("tipiCaratterizzazioneTutte",
            "(SELECT COUNT(DISTINCT GCX.ID_TIPO_CARATT) FROM GCF_CARATTERIZZAZIONI GCX WHERE " +
                "GCX.ID_CONTO = GA.ID_CONTO AND GCX.ID_TIPO_CARATT IN ({0})) = {1}",
            "tipiCaratterizzazione"),
    };

    /// <summary>
    /// ID_CONTO is given no width and false, like the hidden id in ChildColumns; STATO_CONTO
    /// carries the extra "stato" argument, the only column of this tab that has one.
    /// </summary>
    private static System.Collections.Generic.List<ColumnSpec> AnagraficaColumns() => new()
    {
        new ColumnSpec("ID_CONTO", "Id", null, null, false),
        new ColumnSpec("STATO_CONTO", "Stato", 72, "center", true, "stato"),
        new ColumnSpec("COD_CONTO", "Codice", 120),
        new ColumnSpec("RAGIONE_SOCIALE", "Ragione sociale", 280),
        new ColumnSpec("DESCR_TIPO_CONTO", "Tipo conto", 170),
        new ColumnSpec("INDIRIZZO", "Indirizzo", 220),
        new ColumnSpec("CAP", "CAP", 75),
        new ColumnSpec("COMUNE", "Comune", 150),
        new ColumnSpec("COD_PROVINCIA", "Prov.", 65, "center"),
        new ColumnSpec("TELEFONO", "Telefono", 130),
        new ColumnSpec("CELLULARE", "Cellulare", 130),
        new ColumnSpec("E_MAIL", "E-mail", 220),
        new ColumnSpec("PARTITA_IVA", "Partita IVA", 130),
        new ColumnSpec("CODICE_FISCALE", "Codice fiscale", 145),
        new ColumnSpec("NOTE_TXT", "Note", 240),
    };

    // Le schede figlie aprono con le colonne del cliente (l'id resta nascosto), seguite dalle proprie.
    private static System.Collections.Generic.List<ColumnSpec> ChildColumns(params ColumnSpec[] child)
    {
        // Every child query selects GA.ID_CONTO, COD_CONTO, RAGIONE_SOCIALE and STATO_CONTO, which
        // these four columns need. The code and name widths (115 and 250) are narrower than the
        // 120 and 280 used in AnagraficaColumns.
        List<ColumnSpec> r = new()
        {
            new ColumnSpec("ID_CONTO", "Id", null, null, false),
            new ColumnSpec("STATO_CONTO", "Stato", 72, "center", true, "stato"),
            new ColumnSpec("COD_CONTO", "Codice", 115),
            new ColumnSpec("RAGIONE_SOCIALE", "Ragione sociale", 250),
        };
        // The child columns follow the four account columns in the order passed in.
        r.AddRange(child);
        return r;
    }

    public static readonly ConsultazioneDescriptor Descriptor = new(
        "clienti",
        Kord,
        [
            new(
                Id: "generale",
                Label: "Dati anagrafici",
                BaseSelect: Generale,
                RecordIdExpression: "GA.ID_CONTO",
                Criteria: Anagrafica()
                ,
                OrderBy: "RAGIONE_SOCIALE",
                Columns: AnagraficaColumns()),
            new(
                Id: "contatti",
                Label: "Contatti",
                BaseSelect: Contatti,
                RecordIdExpression: "GA.ID_CONTO",
                Criteria: Contatto()
                ,
                Columns: ChildColumns(
                    new ColumnSpec("ID_CONTATTO", "Id contatto", null, null, false),
                    new ColumnSpec("COGNOME", "Cognome", 160),
                    new ColumnSpec("NOME", "Nome", 150),
                    new ColumnSpec("RUOLO", "Ruolo", 150),
                    new ColumnSpec("TELEFONO", "Telefono", 130),
                    new ColumnSpec("CELLULARE", "Cellulare", 130),
                    new ColumnSpec("E_MAIL", "E-mail", 220))),
            new(
                Id: "promemoria",
                Label: "Promemoria",
                BaseSelect: Promemoria,
                RecordIdExpression: "GA.ID_CONTO",
                Criteria:
                [
                    .. Anagrafica(
                        CriterionDef.DateFrom("daDataInizio", "DP.DATA_INIZIO_PROMEMORIA", CriterionDefaultValue.Min),
                        CriterionDef.DateTo("aDataInizio", "DP.DATA_INIZIO_PROMEMORIA", CriterionDefaultValue.Min),
                        CriterionDef.DateFrom("daDataChiusura", "DP.DATA_CHIUSURA", CriterionDefaultValue.Min),
                        CriterionDef.DateTo("aDataChiusura", "DP.DATA_CHIUSURA", CriterionDefaultValue.Min),
                        CriterionDef.IdList("tipiPromemoria", "DP.ID_TIPO_PROMEMORIA"),
                        CriterionDef.IdList("statiPromemoria", "DP.ID_STATO_PROMEMORIA"),
                        Esecutore),
                ],
                InnerWhere: "(VUD.ID_UTENTE = @userId OR DP.ID_UTENTE_INS = @userId OR " +
                    "DP.ID_UTENTE_ULT_MOD = @userId OR 1 = @tutte)",
                Columns: ChildColumns(
                    new ColumnSpec("ID_PROMEMORIA", "N. ro", 80),
                    new ColumnSpec("DESCR_PROMEMORIA", "Descrizione", 250),
                    new ColumnSpec("DESCR_TIPO_PROMEMORIA", "Tipo", 150),
                    new ColumnSpec("DESCR_STATO_PROMEMORIA", "Stato promemoria", 150),
                    new ColumnSpec("DATA_INIZIO_PROMEMORIA", "Data", 105),
                    new ColumnSpec("DESCR_ESECUTORE", "Esecutore", 170))),
            new(
                Id: "documenti",
                Label: "Documenti comunicazioni",
                BaseSelect: Documenti,
                RecordIdExpression: "GA.ID_CONTO",
                Criteria: DocumentCriteria(
                    CriterionDef.PrefixLike("gruppo", "DCG.DESCR_GRUPPO"),
                    CriterionDef.PrefixLike("descrizioneDocumento", "DAF.DESCRIZIONE"))
                ,
                Columns: ChildColumns(
                    new ColumnSpec("ID_FILE", "Id file", null, null, false),
                    new ColumnSpec("ESTENSIONE_FILE", "Tipo file", 90, "center", true, "fileIcon"),
                    new ColumnSpec("DESCR_GRUPPO", "Gruppo", 140),
                    new ColumnSpec("DESCRIZIONE", "Descrizione documento", 280),
                    new ColumnSpec("DATA_CREAZIONE", "Creato il", 110),
                    new ColumnSpec("DESCR_CREATORE", "Creato da", 160))),
            new(
                Id: "docCollegati",
                Label: "Documenti collegati",
                BaseSelect: Collegati,
                RecordIdExpression: "GA.ID_CONTO",
                Criteria: DocumentCriteria(
                    // Nei collegati "descrizioneDocumento" è la descrizione del documento collegato (vista).
                    CriterionDef.PrefixLike("descrizioneDocumento", "V.DESCR_DOCUMENTO"))
                ,
                Columns: ChildColumns(
                    new ColumnSpec("ID_DOCUMENTO", "Id documento", null, null, false),
                    new ColumnSpec("COD_DOCUMENTO", "Codice documento", 140),
                    new ColumnSpec("DESCR_DOCUMENTO", "Descrizione documento", 260),
                    new ColumnSpec("DESCR_TIPO_DOCUMENTO", "Tipo documento", 180),
                    new ColumnSpec("NRO_REVISIONE", "Rev.", 65, "right"),
                    new ColumnSpec("DATA_APPROVAZIONE", "Data approvazione", 120),
                    new ColumnSpec("NOTE", "Note", 220))),
        ],
        "ANACLIFOR",
        "Clienti e fornitori",
        "ID_CONTO",
        "GA",
        true,
        null);

    /// <summary>
    /// All joins are LEFT, so an account with a missing type, state, country or province lookup
    /// still returns its row with NULL descriptions, and DISTINCT removes rows that come out
    /// identical. The text has no WHERE or ORDER BY; this tab's ordering is the OrderBy given in
    /// the descriptor.
    /// </summary>
    private const string Generale = """

        SELECT DISTINCT GA.ID_CONTO, GA.COD_CONTO, GA.ID_TIPO_CONTO, GTC.DESCR_TIPO_CONTO,
          GA.STATO_CONTO, GSC.DESCR_STATO_CONTO, GA.DATA_CHIUSURA, GA.RAGIONE_SOCIALE,
          GA.INDIRIZZO, GA.CAP, GA.COMUNE, GA.COD_PROVINCIA, TP.DESCR_PROVINCIA,
          GA.COD_STATO, TS.DESCR_STATO, GA.TELEFONO, GA.FAX, GA.CELLULARE, GA.E_MAIL,
          GA.INTERNET, GA.PARTITA_IVA, GA.CODICE_FISCALE, GA.TIPO_PERSONA,
          GA.CONTATTO_PRINCIPALE, GA.NOTE_TXT
        FROM GCF_ANAGRAFICA GA
        LEFT JOIN GCF_TIPI_CONTO GTC ON GTC.ID_TIPI_CLIFOR = GA.ID_TIPO_CONTO
        LEFT JOIN GCF_STATI_CONTO GSC ON GSC.STATO_CONTO = GA.STATO_CONTO
        LEFT JOIN TAB_STATI TS ON TS.COD_STATO = GA.COD_STATO
        LEFT JOIN TAB_PROVINCE TP ON TP.COD_PROVINCIA = GA.COD_PROVINCIA
        """;

    /// <summary>
    /// The INNER JOIN on GCF_CONTATTI means an account with no contacts yields no rows and one with
    /// three contacts yields three. TELEFONO, CELLULARE and E_MAIL here are the contact's, since
    /// the account's are not selected. GAI is LEFT joined, so a contact without a linked address
    /// keeps its row.
    /// </summary>
    private const string Contatti = """

        SELECT DISTINCT GA.ID_CONTO, GA.COD_CONTO, GA.RAGIONE_SOCIALE, GA.STATO_CONTO,
          GC.ID_CONTATTO, GC.COGNOME, GC.NOME, GC.TITOLO, GC.RUOLO, GC.TELEFONO,
          GC.TEL_ABITAZIONE, GC.CELLULARE, GC.FAX, GC.E_MAIL, GC.SKYPE_ID, GC.ATTIVO,
          GAI.DESCR_INDIRIZZO, GAI.INDIRIZZO, GAI.CAP, GAI.COMUNE, GAI.COD_PROVINCIA
        FROM GCF_ANAGRAFICA GA
        INNER JOIN GCF_CONTATTI GC ON GC.ID_CONTO = GA.ID_CONTO
        LEFT JOIN GCF_ANAGRAFICA_INDIRIZZI GAI ON GAI.ID_INDIRIZZO = GC.ID_INDIRIZZO
        """;

    private const string Promemoria = """

        SELECT GA.ID_CONTO, GA.COD_CONTO, GA.RAGIONE_SOCIALE, GA.STATO_CONTO,
          DP.ID_PROMEMORIA, DP.PROMEMORIA_GRUPPO, DP.DESCR_PROMEMORIA,
          DTP.DESCR_TIPO_PROMEMORIA, DSP.DESCR_STATO_PROMEMORIA,
          DP.DATA_INIZIO_PROMEMORIA, DP.ORARIO_INIZIO, DP.ORARIO_FINE,
          DP.DATA_CHIUSURA, DP.NOTE_CHIUSURA, CASE DP.ESITO WHEN 'Y' THEN 'Positivo' WHEN 'N' THEN 'Negativo' ELSE NULL END AS ESITO,
          VUD.DESCR_DIPENDENTE AS DESCR_ESECUTORE,
          NU1.DESCR_UTENTE AS DESCR_UTENTE_INS, DP.DATA_INS,
          NU2.DESCR_UTENTE AS DESCR_UTENTE_ULT_MOD, DP.DATA_ULTIMA_MOD,
          NU3.DESCR_UTENTE AS DESCR_UTENTE_CHIUSURA
        FROM GCF_ANAGRAFICA GA
        INNER JOIN DIS_PROMEMORIA DP ON DP.KORD_APP = 5 AND DP.ID_ITEM = GA.ID_CONTO
        LEFT JOIN DIS_TIPI_PROMEMORIA DTP ON DTP.ID_TIPO_PROMEMORIA = DP.ID_TIPO_PROMEMORIA
        LEFT JOIN DIS_STATI_PROMEMORIA DSP ON DSP.ID_STATO_PROMEMORIA = DP.ID_STATO_PROMEMORIA
        LEFT JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = DP.ID_ESECUTORE
        LEFT JOIN NGT_UTENTI NU1 ON NU1.ID_UTENTE = DP.ID_UTENTE_INS
        LEFT JOIN NGT_UTENTI NU2 ON NU2.ID_UTENTE = DP.ID_UTENTE_ULT_MOD
        LEFT JOIN NGT_UTENTI NU3 ON NU3.ID_UTENTE = DP.ID_UTENTE_CHIUSURA
        """;

    /// <summary>
    /// Lists files with ID_ORIGINE 5 tied to the account through DAF.ID_CONTO. DOC_FILES is LEFT
    /// joined on ID_DOC_FILE to add the compression flag and size, so a file entry without a
    /// matching DOC_FILES row still shows, with those two as NULL.
    /// </summary>
    private const string Documenti = """

        SELECT GA.ID_CONTO, GA.COD_CONTO, GA.RAGIONE_SOCIALE, GA.STATO_CONTO,
          DAF.ID_FILE, DAF.ID_DOC_FILE, DAF.ESTENSIONE_FILE, DCG.DESCR_GRUPPO,
          DAF.DESCRIZIONE, DAF.DATA_CREAZIONE, DAF.DATA_ULTIMA_MOD,
          NU1.DESCR_UTENTE AS DESCR_CREATORE, NU2.DESCR_UTENTE AS DESCR_MODIFICATORE,
          DF.IS_COMPRESSED, DF.FILE_SIZE
        FROM GCF_ANAGRAFICA GA
        INNER JOIN DOC_ALTRI_FILE DAF ON DAF.ID_ORIGINE = 5 AND DAF.ID_CONTO = GA.ID_CONTO
        LEFT JOIN DOC_COMM_GROUPS DCG ON DCG.ID_DOC_COMM_GROUP = DAF.ID_DOC_COMM_GROUP
        LEFT JOIN NGT_UTENTI NU1 ON NU1.ID_UTENTE = DAF.ID_CREATORE
        LEFT JOIN NGT_UTENTI NU2 ON NU2.ID_UTENTE = DAF.ID_UTENTE_ULT_MOD
        LEFT JOIN DOC_FILES DF ON DF.ID_DOC_FILE = DAF.ID_DOC_FILE
        """;

    /// <summary>
    /// Both joins are INNER, so a linked document with no row in V_DOC_REVISIONI_VALIDE is left out
    /// entirely. Code, description, revision number and approval date come from the view, while
    /// NOTE comes from GCF_DOCUMENTI.
    /// </summary>
    private const string Collegati = """

        SELECT GA.ID_CONTO, GA.COD_CONTO, GA.RAGIONE_SOCIALE, GA.STATO_CONTO,
          GD.ID_DOCUMENTO, GD.ID_REVISIONE, GD.NOTE,
          V.COD_DOCUMENTO, V.DESCR_DOCUMENTO, V.DESCR_TIPO_DOCUMENTO,
          V.NRO_REVISIONE, V.DATA_APPROVAZIONE, V.ESTENSIONE_FILE, V.DESCR_UBICAZIONE
        FROM GCF_ANAGRAFICA GA
        INNER JOIN GCF_DOCUMENTI GD ON GD.ID_CONTO = GA.ID_CONTO
        INNER JOIN V_DOC_REVISIONI_VALIDE V ON V.ID_DOCUMENTO = GD.ID_DOCUMENTO
        """;
}
