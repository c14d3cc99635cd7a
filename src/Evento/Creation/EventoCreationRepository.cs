/*
 * Builds a new event from an event modello and answers the lookups and preflight checks that come
 * before creating it. LoadModello reads the modello and its class into a ModelloCreationInfo. The
 * insert and Copy* methods take that object to write the event's parts: the header, the
 * dispositions with their checklists and notification seeds, custom data, references, costs,
 * documents, the calculation sheet and the public info row. Dispositions come either from the
 * template activity list, with a date recompute for workflow type 'L', or from the workflow start
 * step alone. SendCreationNotifications reads the stored header back, so it only finds the event
 * once InsertTestata has run, and writes internal messages to the responsible and to watchers.
 */
using System.Data;
using Dapper;
using Syrilio.Cdata;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Documenti;
using Syrilio.Evento.Domain;
using Syrilio.Riferimenti;
using static Syrilio.Common.ItalianDate;

namespace Syrilio.Evento.Creation;

/// <summary>
/// No method here opens a connection or commits. Each one works on the connection, and in most
/// cases the transaction, that its caller passes in, so one instance can serve many creations.
/// </summary>
public sealed class EventoCreationRepository
{
    /// <summary>
    /// Sequence names passed to Sequences.NextId. SeqReference keys every EVA_REFERENCES row that
    /// this class writes, both in AttachSourceReference and in CopyRiferimentiFromTemplate.
    /// </summary>
    public const string SeqEvento = "EVAN_ID_EVENTO";
    public const string SeqReference = "EVAN_ID_EVA_REFERENCES";

    /// <summary>
    /// Used only to seed the notification settings of each new disposition, and only after that
    /// disposition's EVA_ATTIVITA row has been inserted.
    /// </summary>
    private readonly DisposizioniWriteRepository _disp;

    public EventoCreationRepository(DisposizioniWriteRepository disp) => _disp = disp;
    /// <summary>
    /// Convenience constructor that builds its own DisposizioniWriteRepository from the connection
    /// factory, so _disp is set whichever constructor is used.
    /// </summary>
    public EventoCreationRepository(IDbConnectionFactory db) : this(new DisposizioniWriteRepository(db)) { }

    /// <summary>
    /// Dapper target for LoadModelloSql. Property names match the selected column names, including
    /// the CLASSE_HIDDEN alias, so renaming either side breaks the mapping. Y/N columns stay
    /// strings here and become bools only in LoadModello.
    /// </summary>
    private sealed class ModelloRow
    {
        public int ID_TEMPLATE_EVENTO { get; set; }
        public string DESCR_TEMPLATE { get; set; } = "";
        public int ID_CLASSE { get; set; }
        public int? ID_AMBITO { get; set; }
        public int? ID_TIPOLOGIA { get; set; }
        public int? ID_UTENTE_RESP { get; set; }
        public string? IS_FUNCTION { get; set; }
        public string? DESCR_TITOLO { get; set; }
        public string? DESCR_EVENTO { get; set; }
        public string? DESCR_EVENTO_HTML { get; set; }
        public string? INSTRUCTIONS { get; set; }
        public decimal COSTO_FISSO { get; set; }
        public string? WORKFLOW_TYPE { get; set; }
        public string? ATTIVO { get; set; }
        public string? SUPPORT_PUBLIC_INFO { get; set; }
        public string COD_CLASSE { get; set; } = "";
        public string OPZIONI_CODICE { get; set; } = "";
        public string? COD_ANNO { get; set; }
        public string? CLASSE_HIDDEN { get; set; }
    }

    /// <summary>
    /// htmlCol is spliced into the select list as raw text, so it must be a full column expression
    /// that yields the DESCR_EVENTO_HTML name. The join to EVA_CLASSI_EVENTO is inner, so a modello
    /// whose class row is missing returns no row.
    /// </summary>
    internal static string LoadModelloSql(string htmlCol) => $@"
            SELECT ETT.ID_TEMPLATE_EVENTO, ETT.ID_CLASSE, ETT.ID_AMBITO, ETT.ID_TIPOLOGIA,
                   ETT.ID_UTENTE_RESP, ETT.IS_FUNCTION, ETT.DESCR_TEMPLATE, ETT.DESCR_TITOLO,
                   ETT.DESCR_EVENTO, {htmlCol}, ETT.INSTRUCTIONS, ETT.COSTO_FISSO,
                   ETT.WORKFLOW_TYPE, ETT.ATTIVO, ETT.SUPPORT_PUBLIC_INFO,
                   EC.COD_CLASSE, EC.OPZIONI_CODICE, EC.COD_ANNO, {ClasseHiddenColumn}
              FROM EVA_TEMPL_TESTATA ETT
              JOIN EVA_CLASSI_EVENTO EC ON EC.ID_CLASSE = ETT.ID_CLASSE
             WHERE ETT.ID_TEMPLATE_EVENTO = @modelloId";

    /// <summary>
    /// Returns null when no modello has that id or when its class row is missing. The HTML column's
    /// select text depends on whether SchemaColumns.Has finds DESCR_EVENTO_HTML on
    /// EVA_TEMPL_TESTATA within the same transaction.
    /// </summary>
    public ModelloCreationInfo? LoadModello(IDbConnection conn, IDbTransaction? tx, int modelloId)
    {
        var htmlSel = SchemaSql.OptionalSelect(SchemaColumns.Has(conn, "EVA_TEMPL_TESTATA", "DESCR_EVENTO_HTML", tx),
            "ETT.DESCR_EVENTO_HTML", "DESCR_EVENTO_HTML", "nvarchar(max)");
        var r = conn.QuerySingleOrDefault<ModelloRow>(LoadModelloSql(htmlSel), new { modelloId }, tx);
        if (r is null) return null;
        // Normalisation: a null WORKFLOW_TYPE becomes "N" and is trimmed, because
        // CopyDisposizioniFromTemplate compares it to "L" exactly. OPZIONI_CODICE defaults to "N"
        // and COD_CLASSE to "". Every Y/N column, COD_ANNO included, goes through IsY, so NULL or
        // any value other than Y reads as false.
        return new ModelloCreationInfo(r.ID_TEMPLATE_EVENTO, r.ID_CLASSE, r.ID_AMBITO, r.ID_TIPOLOGIA, r.ID_UTENTE_RESP,
            IsY(r.IS_FUNCTION), r.DESCR_TEMPLATE, r.DESCR_TITOLO, r.DESCR_EVENTO, r.DESCR_EVENTO_HTML, r.INSTRUCTIONS,
            r.COSTO_FISSO, (r.WORKFLOW_TYPE ?? "N").Trim(), IsY(r.ATTIVO), IsY(r.SUPPORT_PUBLIC_INFO), (r.COD_CLASSE ?? "").Trim(),
            (r.OPZIONI_CODICE ?? "N").Trim(), IsY(r.COD_ANNO), IsY(r.CLASSE_HIDDEN));
    }

    /// <summary>
    /// Trimmed, case-insensitive test: " y " → true, "Y" → true, "N" → false, null → false.
    /// </summary>
    private static bool IsY(string? v) => string.Equals(v?.Trim(), "Y", StringComparison.OrdinalIgnoreCase);

    /// <summary>Dipendente linked to the user (null if not linked).</summary>
    public int? DipendenteOfUser(IDbConnection conn, IDbTransaction? tx, int userId)
        => conn.ExecuteScalar<int?>("SELECT ID_DIPENDENTE FROM V_UTENTI_DIPENDENTI WHERE ID_UTENTE = @userId", new { userId }, tx);

    /// <summary>
    /// The EXISTS inside CASE always returns one row holding 0 or 1, so an unknown ambito and an
    /// inactive one both give false.
    /// </summary>
    public bool AmbitoIsActive(IDbConnection conn, IDbTransaction? tx, int idAmbito)
        => conn.ExecuteScalar<int>("SELECT CASE WHEN EXISTS (SELECT 1 FROM EVA_AMBITI_EVENTO WHERE ID_AMBITO = @idAmbito AND ATTIVO = 'Y') THEN 1 ELSE 0 END",
            new { idAmbito }, tx) == 1;

    /// <summary>
    /// Null when no ambito has the id; otherwise the code with its padding trimmed.
    /// </summary>
    public string? CodAmbito(IDbConnection conn, IDbTransaction? tx, int idAmbito)
        => conn.ExecuteScalar<string>("SELECT COD_AMBITO FROM EVA_AMBITI_EVENTO WHERE ID_AMBITO = @idAmbito", new { idAmbito }, tx)?.Trim();

    /// <summary>
    /// The tipologia must belong to the given class. A tipologia id from another class gives null,
    /// the same as an unknown id.
    /// </summary>
    public string? CodTipologia(IDbConnection conn, IDbTransaction? tx, int idClasse, int idTipologia)
        => conn.ExecuteScalar<string>("SELECT COD_TIPOLOGIA FROM EVA_TIPOLOGIE_EVENTO WHERE ID_TIPOLOGIA = @idTipologia AND ID_CLASSE = @idClasse",
            new { idTipologia, idClasse }, tx)?.Trim();

    /// <summary>Event header INSERT: fields and snapshots from the modello;
    /// DESCR_EVENTO_HTML when the column exists.</summary>
    public void InsertTestata(IDbConnection conn, IDbTransaction? tx, int idEvento, string nro, ModelloCreationInfo m,
        int idAmbito, int idTipologia, int idUtenteResp, int? idDipAvvio, int userId, DateTime dataEvento,
        string? titolo, string? descrEvento, string? descrHtml, string? descrTxt)
    {
        // Fixed values on insert: state 1, COSTO_TOTALE 0, PROF_ID 0 and CROSS_COMPANY 'N'.
        // DATA_CREAZIONE is the server's GETDATE() and the time of dataEvento is dropped.
        // PREVIEW_ON_CALENDAR becomes 'Y' when any EVA_TEMPL_REFERENCE row of the modello has it.
        // Cost, instructions and workflow type come from m. DESCR_EVENTO_HTML is left out of the
        // column list; the later UPDATE fills it and needs this row to exist already.
        conn.Execute(@"
            INSERT INTO EVA_TESTATA_EVENTO
              (ID_EVENTO, NRO_EVENTO, ID_CLASSE, ID_AMBITO, ID_TIPOLOGIA, ID_STATO_EVENTO,
               ID_DIP_AVVIO, ID_UTENTE_INS, ID_UTENTE_RESP, DATA_EVENTO,
               DESCR_EVENTO, DESCR_EVENTO_TXT,
               COSTO_FISSO, COSTO_TOTALE, ID_TEMPLATE_EVENTO, DATA_CREAZIONE, PROF_ID,
               DESCR_TITOLO, CROSS_COMPANY, INSTRUCTIONS, PREVIEW_ON_CALENDAR, WORKFLOW_TYPE)
            VALUES (@idEvento, @nro, @idClasse, @idAmbito, @idTipologia, 1,
                    @idDipAvvio, @userId, @idUtenteResp, @dataEvento,
                    @descrEvento, @descrTxt,
                    @costoFisso, 0, @modelloId, GETDATE(), 0,
                    @titolo, 'N', @instructions,
                    CASE WHEN EXISTS (SELECT 1 FROM EVA_TEMPL_REFERENCE
                                      WHERE ID_TEMPLATE_EVENTO = @modelloId AND PREVIEW_ON_CALENDAR = 'Y')
                         THEN 'Y' ELSE 'N' END,
                    @workflowType)",
            new { idEvento, nro, idClasse = m.IdClasse, idAmbito, idTipologia, idDipAvvio, userId, idUtenteResp,
                  dataEvento = dataEvento.Date, descrEvento, descrTxt, costoFisso = m.CostoFisso,
                  modelloId = m.Id, titolo, instructions = m.Instructions, workflowType = m.WorkflowType },
            tx);
        // HTML copy is conditional on the DESCR_EVENTO_HTML column
        if (SchemaColumns.Has(conn, "EVA_TESTATA_EVENTO", "DESCR_EVENTO_HTML", tx))
            conn.Execute("UPDATE EVA_TESTATA_EVENTO SET DESCR_EVENTO_HTML = @descrHtml WHERE ID_EVENTO = @idEvento",
                new { descrHtml, idEvento }, tx);
    }

    // ------------------------------------------------------------------ creation notifications (MSG_*)

    private sealed class NotifyLabelsRow
    {
        /// <summary>
        /// Aliased from the tipologia's MESSAGGIO column. A value of 'Y' enables the type 7 message
        /// to the responsible.
        /// </summary>
        public string? TIP_MSG { get; set; }
        public string? DESCR_CLASSE { get; set; }
        public string? DESCR_AMBITO { get; set; }
        public string? DESCR_TIPOLOGIA { get; set; }
        public string? DESCR_EVENTO_TXT { get; set; }
        public string? DESCR_EVENTO_HTML { get; set; }
        public string? RIFERIMENTI { get; set; }
        public string? LOTTO { get; set; }
        public string? COD_UM_GESTIONE { get; set; }
        /// <summary>
        /// The query wraps this value in ISNULL(...,0), so a missing quantity maps to 0, and
        /// BuildReferencesString then writes no lot line.
        /// </summary>
        public decimal QTA_ARTICOLO { get; set; }
        /// <summary>
        /// CREATOR and RESP come from LEFT JOINs on the ids passed in. They are null when an id
        /// matches no user, and the message then shows an empty name.
        /// </summary>
        public string? CREATOR { get; set; }
        public string? RESP { get; set; }
    }

    /// <summary>Creation messages: type 7 to the responsible, type 8 to the watchers.</summary>
    public void SendCreationNotifications(IDbConnection conn, int idEvento, int idClasse, int idAmbito, int idTipologia,
        int idUtenteResp, int creatorUserId, string? nro, string? titolo, DateTime dataEvento)
    {
        // The tipologia and class joins are inner. If the event row, its tipologia or its class is
        // missing, no row comes back and the method sends nothing.
        var e = conn.QueryFirstOrDefault<NotifyLabelsRow>(@"
            SELECT ET.MESSAGGIO AS TIP_MSG, EC.DESCR_CLASSE, EA.DESCR_AMBITO,
                   ET.DESCR_TIPOLOGIA, E.DESCR_EVENTO_TXT, E.DESCR_EVENTO_HTML, E.RIFERIMENTI,
                   E.LOTTO, A.COD_UM_GESTIONE, ISNULL(E.QTA_ARTICOLO,0) AS QTA_ARTICOLO,
                   UC.DESCR_UTENTE AS CREATOR, UR.DESCR_UTENTE AS RESP
              FROM EVA_TESTATA_EVENTO E
              JOIN EVA_TIPOLOGIE_EVENTO ET ON ET.ID_TIPOLOGIA = E.ID_TIPOLOGIA
              JOIN EVA_CLASSI_EVENTO EC ON EC.ID_CLASSE = E.ID_CLASSE
              LEFT JOIN EVA_AMBITI_EVENTO EA ON EA.ID_AMBITO = E.ID_AMBITO
              LEFT JOIN ART_ANAGRAFICA A ON A.ID_ARTICOLO = E.ID_ARTICOLO
              LEFT JOIN NGT_UTENTI UC ON UC.ID_UTENTE = @creatorUserId
              LEFT JOIN NGT_UTENTI UR ON UR.ID_UTENTE = @idUtenteResp
             WHERE E.ID_EVENTO = @idEvento",
            new { idEvento, creatorUserId, idUtenteResp });
        if (e is null) return;

        string classe = (e.DESCR_CLASSE ?? "").Trim(), ambito = (e.DESCR_AMBITO ?? "").Trim(), tipo = (e.DESCR_TIPOLOGIA ?? "").Trim();
        string creator = (e.CREATOR ?? "").Trim();
        // Subject suffix: nro "R12" with class "Reclami" gives "Notifica inserimento evento
        // (Reclami - R12): …"; a blank nro drops the " - " part.
        string nroPart = string.IsNullOrWhiteSpace(nro) ? "" : $" - {nro}";
        // Prefers DESCR_EVENTO_TXT and strips the HTML only when the text column is blank.
        string text = PlainText(e.DESCR_EVENTO_TXT, e.DESCR_EVENTO_HTML);
        string refs = BuildReferencesString(conn, idEvento, e);

        // body1 carries today's date, the day of sending, while body2 carries the event date. Both
        // go through ItalianDate.ToItalianDate and end lines with CRLF.
        string body1 = $"Il {ItalianDate.ToItalianDate(DateTime.Today)} è stato inserito dall’utente {creator} il seguente evento:\r\n";
        string body2 = $"Evento n.ro {idEvento} del {ItalianDate.ToItalianDate(dataEvento)}\r\nRif.: {nro}\r\n";

        // type 7 — notify the responsible, unless it is the creator
        if (string.Equals((e.TIP_MSG ?? "").Trim(), "Y", StringComparison.OrdinalIgnoreCase) && idUtenteResp != creatorUserId && idUtenteResp > 0)
        {
            // Traced: a TIP_MSG of " y " passes the check; a responsible of 0, or one equal to the
            // creator, stops the message. Trunc caps the subject at 200 characters. The body adds
            // class, title, tipologia, the plain description and the references block.
            InsertMessage(conn, creatorUserId, idEvento,
                Trunc($"Notifica inserimento evento ({classe}{nroPart}): Responsabile gestione"),
                body1 + body2 + $"{classe}\r\nTitolo: {titolo}\r\n" + $"Tipologia: {tipo}\r\nDescrizione: {text}\r\n{refs}",
                new[] { idUtenteResp });
        }

        // type 8 — watchers (the responsible excluded)
        var watchers = conn.Query<int>(@"
            SELECT DISTINCT ERE.ID_UTENTE
              FROM EVA_RUOLI_EVENTO ERE
              JOIN NGT_UTENTI NU ON NU.ID_UTENTE = ERE.ID_UTENTE
              JOIN EVA_AMBITO_CLASSI EAC ON EAC.ID_CLASSE = ERE.ID_CLASSE
              JOIN EVA_RUOLI_AMBITO ERA ON ERA.ID_UTENTE = NU.ID_UTENTE AND EAC.ID_AMBITO = ERA.ID_AMBITO
             WHERE NU.ATTIVO = 'Y' AND ERE.ID_CLASSE = @idClasse AND ERA.ID_AMBITO = @idAmbito
               AND ERA.VISUALIZZA = 'Y' AND ERE.MESSAGGIO = 'Y' AND ERE.ID_UTENTE <> @idUtenteResp",
            new { idClasse, idAmbito, idUtenteResp }).ToList();
        // Watchers are active users with a class role flagged MESSAGGIO 'Y' and a VISUALIZZA 'Y'
        // role on the same ambito, where that ambito is linked to the class. DISTINCT keeps each
        // user once. The query removes the responsible but not the creator, so a creator who is
        // also a watcher gets this copy.
        if (watchers.Count > 0)
        {
            // One message is shared by all watchers. Its body adds the responsible's name and the
            // class/ambito pair to what type 7 carries.
            InsertMessage(conn, creatorUserId, idEvento,
                Trunc($"Notifica inserimento evento ({classe}{nroPart}): per conoscenza"),
                body1 + body2 + $"Titolo: {titolo}\r\nResponsabile: {(e.RESP ?? "").Trim()}\r\n" +
                $"Classe/Ambito: {classe}/{ambito}\r\nTipologia: {tipo}\r\nDescrizione: {text}\r\n{refs}",
                watchers);
        }
    }

    /// <summary>
    /// Example: a blank text with html "&lt;p&gt;Ciao&lt;/p&gt;&lt;p&gt;a &amp;amp; b&lt;/p&gt;"
    /// turns each &lt;/p&gt; into CRLF, removes the &lt;p&gt; tags, decodes to "a &amp; b" and
    /// trims, giving "Ciao\r\na &amp; b". Blank text and blank html give "".
    /// </summary>
    private static string PlainText(string? text, string? html)
    {
        if (!string.IsNullOrWhiteSpace(text)) return text.Trim();
        if (string.IsNullOrWhiteSpace(html)) return "";
        // HTML → text: line breaks kept, tags out, entities decoded
        var s = System.Text.RegularExpressions.Regex.Replace(html, @"(?i)<br\s*/?>|</p>|</div>|</li>", "\r\n");
        // Strips every remaining tag. This runs after the block-closing tags have already become
        // line breaks.
        s = System.Text.RegularExpressions.Regex.Replace(s, "<[^>]+>", "");
        // Decoding comes last, so a '<' or '>' produced by decoding an entity is not removed as if
        // it were a tag.
        return System.Net.WebUtility.HtmlDecode(s).Trim();
    }

    /// <summary>Riferimenti: block grouped by reference type for the message text.</summary>
    private static string BuildReferencesString(IDbConnection conn, int idEvento, NotifyLabelsRow e)
    {
        // The CASE picks the lookup table from the reference type's KORD_APP and returns one
        // display string per row. A KORD_APP with no branch, or an ID_FOR_ALL that matches nothing
        // (such as the -1 placeholder rows), gives NULL, which shows as an empty entry. Only
        // reference types with MODULE_KORD_ID 14 are listed.
        const string refSelect = @"
            SELECT ERT.ID_EVA_REFERENCE_TYPES AS TYPE_ID, ERT.REF_NAME,
                   CASE
                     WHEN ERT.KORD_APP = 5 THEN (SELECT RAGIONE_SOCIALE FROM GCF_ANAGRAFICA WHERE ID_CONTO=ER.ID_FOR_ALL)
                     WHEN ERT.KORD_APP = 7 THEN (SELECT NOME+' '+COGNOME FROM PER_ANAGRAFICA WHERE ID_DIPENDENTE=ER.ID_FOR_ALL)
                     WHEN ERT.KORD_APP = 22 THEN (SELECT COD_CESPITE+' '+DESCR_CESPITE FROM CES_ANAGRAFICA WHERE ID_CESPITE=ER.ID_FOR_ALL)
                     WHEN ERT.KORD_APP = 4 THEN (SELECT COD_ARTICOLO+' '+DESCR_ARTICOLO FROM ART_ANAGRAFICA WHERE ID_ARTICOLO=ER.ID_FOR_ALL)
                     WHEN ERT.KORD_APP = 46 THEN (SELECT NOME+' '+COGNOME FROM CIT_ANAGRAFICA WHERE ID_CITTADINI=ER.ID_FOR_ALL)
                     WHEN ERT.KORD_APP = 6 THEN (SELECT DESCR_FUNZIONE FROM MSQ_FUNZIONI WHERE ID_FUNZIONE=ER.ID_FOR_ALL)
                     WHEN ERT.KORD_APP = 38 THEN (SELECT COD_PROGETTO+' - '+DESCR_PROGETTO FROM PRG_PROGETTI WHERE ID_PROGETTO=ER.ID_FOR_ALL)
                     WHEN ERT.KORD_APP = 14 THEN (SELECT CONVERT(varchar(10),ID_EVENTO)+' - '+NRO_EVENTO+' - '+ISNULL(DESCR_TITOLO,'') FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO=ER.ID_FOR_ALL)
                   END AS REF_VALUE
              FROM EVA_REFERENCE_TYPES ERT
              JOIN EVA_REFERENCES ER ON ER.ID_EVA_REFERENCE_TYPES=ERT.ID_EVA_REFERENCE_TYPES
             WHERE ER.ID_EVENTO=@idEvento AND ERT.MODULE_KORD_ID=14";
        // group by ID_EVA_REFERENCE_TYPES preserving row order (first() header label = REF_NAME of the group)
        var groups = conn.Query(refSelect + " ORDER BY ERT.ID_EVA_REFERENCE_TYPES, ER.ID_EVA_REFERENCES", new { idEvento })
            .GroupBy(r => (int)r.TYPE_ID)
            .Select(g => $"{g.First().REF_NAME}: {string.Join(",", g.Select(x => (x.REF_VALUE ?? "").Trim()))}")
            .ToList();

        // Example: two rows of type 3 named "Cliente" with values A and B, plus one row of type 5
        // named "Progetto" with value P1, give the entries "Cliente: A,B" and "Progetto: P1".
        // Within each type the values follow reference id order.
        var extra = new List<string>(groups);
        // Lot line only when the quantity is above 0. LOTTO "L7", unit "KG" and quantity 2.5 give
        // "Lotto: L7 Qt.a: KG " followed by the quantity in current-culture formatting. A blank
        // unit drops both the unit and its space.
        if (e.QTA_ARTICOLO > 0)
            extra.Add($"Lotto: {e.LOTTO ?? ""} Qt.a: {(string.IsNullOrWhiteSpace(e.COD_UM_GESTIONE) ? "" : e.COD_UM_GESTIONE.Trim() + " ")}{e.QTA_ARTICOLO}");
        if (!string.IsNullOrWhiteSpace(e.RIFERIMENTI))
            extra.Add("Altri rif.: " + e.RIFERIMENTI.Trim());
        // Returns "" when there are no references, no lot and no free-text references, so the
        // message body ends right after the description line.
        return extra.Count == 0 ? "" : "Riferimenti:\r\n" + string.Join("\r\n", extra);
    }

    /// <summary>
    /// Strings of up to 200 characters pass unchanged; a 230-character subject keeps only its first
    /// 200.
    /// </summary>
    private static string Trunc(string s) => s.Length <= 200 ? s : s[..200];

    /// <summary>
    /// Writes one MSG_MESSAGGI row sent by the creator, one MSG_DESTINATARI row per recipient with
    /// every flag 'N', and one MSG_LINK row that ties the message to the event under KORD_APP 14.
    /// </summary>
    private static void InsertMessage(IDbConnection conn, int creatorUserId, int idEvento, string oggetto, string testo,
        IReadOnlyList<int> recipients)
    {
        // Returns before any id is drawn, so an empty list writes neither a message nor a link.
        if (recipients.Count == 0) return;
        int idMsg = Sequences.NextId(conn, null, "MSGN_ID_MESSAGGIO");
        conn.Execute(@"
            INSERT INTO MSG_MESSAGGI (ID_MESSAGGIO, OGGETTO, TESTO, ID_UTENTE, DATA_MESSAGGIO, ELIMINATO,
                                      RICHIEDI_CONFERMA, ID_FILE_DOC, ID_ORIGINE_DOC)
            VALUES (@idMsg, @oggetto, @testo, @creatorUserId, GETDATE(), 'N', 'N', 0, 0)",
            new { idMsg, oggetto, testo, creatorUserId });
        // A repeated id in recipients would insert a second recipient row for the same message.
        // The watcher query uses DISTINCT, and type 7 passes a single id.
        foreach (int uid in recipients)
            conn.Execute(@"
                INSERT INTO MSG_DESTINATARI (ID_MESSAGGIO, ID_UTENTE, ELIMINATO, NOTIFICATO, LETTO, APERTO)
                VALUES (@idMsg, @uid, 'N', 'N', 'N', 'N')", new { idMsg, uid });
        int idLink = Sequences.NextId(conn, null, "MSGN_ID_MSG_LINK");
        conn.Execute("INSERT INTO MSG_LINK (ID_LINK, ID_MESSAGIO, KORD_APP, ID_ITEM) VALUES (@idLink, @idMsg, 14, @idEvento)",
            new { idLink, idMsg, idEvento });
    }

    /// <summary>Source reference (single-value snapshot), added once per event, reference type and record.</summary>
    public void AttachSourceReference(IDbConnection conn, IDbTransaction? tx, int idEvento, SourceRefIn source)
    {
        // Duplicate check: only the event's own rows (IS_MODELLO 'N') count, matched on both
        // reference type and target record. A second call with the same pair returns without
        // writing, while the same record under another type is still added.
        var exists = conn.ExecuteScalar<int?>(@"
            SELECT TOP 1 1 FROM EVA_REFERENCES
             WHERE ID_EVENTO = @idEvento AND IS_MODELLO = 'N'
               AND ID_EVA_REFERENCE_TYPES = @refType AND ID_FOR_ALL = @dest",
            new { idEvento, refType = source.IdReferenceType, dest = source.IdDestRecord }, tx);
        if (exists is not null) return;
        int idRef = Sequences.NextId(conn, tx, SeqReference);
        // ID_CONTATTO is taken from source as given and may be null. IS_MODELLO 'N' marks the row
        // as the event's own reference.
        conn.Execute(@"
            INSERT INTO EVA_REFERENCES (ID_EVA_REFERENCES, ID_EVA_REFERENCE_TYPES, ID_EVENTO, ID_FOR_ALL,
                                        ID_CONTATTO, IS_MODELLO)
            VALUES (@idRef, @refType, @idEvento, @dest, @contatto, 'N')",
            new { idRef, refType = source.IdReferenceType, idEvento, dest = source.IdDestRecord, contatto = source.IdContatto }, tx);
    }

    /// <summary>Links the child event to the parent question: reference to the parent event through the
    /// question's result type, then ID_EVENTO_CHILD on the question.</summary>
    public void LinkChildToParent(IDbConnection conn, IDbTransaction? tx, int childEventoId, int parentDomandaId)
    {
        // REFTYPE comes through a LEFT JOIN wrapped in ISNULL(...,0), so a question with no
        // results type still returns a row, with 0.
        var parent = conn.QueryFirstOrDefault(@"
            SELECT d.ID_EVENTO AS PARENT, ISNULL(rt.ID_EVA_REFERENCE_TYPES,0) AS REFTYPE
            FROM EVA_DOMANDE_EVENTO d
              LEFT JOIN EVA_RESULTS_TYPE rt ON rt.ID_EVA_RESULTS_TYPE = d.ID_EVA_RESULTS_TYPE
            WHERE d.ID_DOMANDA = @did", new { did = parentDomandaId }, tx);
        // An unknown question id returns before any write, so ID_EVENTO_CHILD is not set either.
        if (parent is null) return;
        // The untyped Dapper row is read as a dictionary, and Cols.IntOr pulls the two values from
        // it by alias.
        var p = DapperExtensions.AsDict((IDictionary<string, object>)parent);
        int parentEventoId = Cols.IntOr(p, "PARENT");
        int refType = Cols.IntOr(p, "REFTYPE");
        // Both values must be positive. A question with REFTYPE 0 gets no reference, yet its
        // ID_EVENTO_CHILD is still set below. Going through AttachSourceReference means that
        // linking twice adds no second reference.
        if (parentEventoId > 0 && refType > 0)
            AttachSourceReference(conn, tx, childEventoId, new SourceRefIn(refType, parentEventoId, null));
        // Replaces any child event id already stored on that question.
        conn.Execute("UPDATE EVA_DOMANDE_EVENTO SET ID_EVENTO_CHILD=@child WHERE ID_DOMANDA=@did",
            new { child = childEventoId, did = parentDomandaId }, tx);
    }

    // ------------------------------------------------------------- per-table copies from the template

    private sealed class TemplAttivitaRow
    {
        /// <summary>
        /// Dapper target for EVA_TEMPL_ATTIVITA. Property names must match the select list in
        /// CopyDisposizioniFromTemplate, and each NOTIFY_* value is copied unchanged to
        /// EVA_ATTIVITA and into the notification form.
        /// </summary>
        public int ID_TEMPL_ATTIVITA { get; set; }
        public int ID_TIPO_ATTIVITA { get; set; }
        public int NRO_RIGA { get; set; }
        public string? DESCR_ATTIVITA { get; set; }
        public int GG_DA_INS_EVENTO { get; set; }
        public int? ID_RESP_ATTIVITA { get; set; }
        public string? IS_FUNCTION { get; set; } = "N";
        public double ORARIO_PREVISTA { get; set; }
        public double ORARIO_FINE { get; set; }
        public decimal ORE { get; set; }
        public int? DELAY_DAYS { get; set; }
        public string? NOTIFICA { get; set; }
        public string? NOTIFY_RESPONSIBLE { get; set; } = "N";
        public string? NOTIFY_EXECUTOR { get; set; } = "N";
        public string? NOTIFY_OTHERS { get; set; }
        public string? NOTIFY_INADVANCE { get; set; } = "N";
        public int? NOTIFY_ADVANCE_DAYS { get; set; }
        public string? NOTIFY_ONEXECUTION { get; set; } = "N";
        public string? NOTIFY_ONCLOSE { get; set; } = "N";
        public string? NOTIFY_DELAYS { get; set; } = "N";
        public int? NOTIFY_DELAYS_DAYS { get; set; }
        public string? NOTIFY_INS_USER { get; set; } = "N";
        public string? NOTIFY_DELAYS_CONTINUE { get; set; } = "N";
        public int? NOTIFY_DELAYS_CONTINUE_DAYS { get; set; }
        public string? NOTIFY_PER_REFERENCE { get; set; } = "N";
        public string? NOTIFY_CLIFOR_REFERENCE { get; set; } = "N";
    }

    /// <summary>Dispositions + checklists + linear bindings.</summary>
    public void CopyDisposizioniFromTemplate(IDbConnection conn, IDbTransaction? tx, int idEvento, ModelloCreationInfo m,
        DateTime dataEvento, int userId, int? dipAvvio, int idUtenteResp, IReadOnlyList<DispExecutorIn>? dispExecutors = null)
    {
        // Activities are read in NRO_RIGA order, so their new ids are drawn in that order. A
        // modello with no activities inserts nothing, and for type 'L' the recompute then finds no
        // rows.
        var attivita = conn.Query<TemplAttivitaRow>(@"
            SELECT ID_TEMPL_ATTIVITA, ID_TIPO_ATTIVITA, NRO_RIGA, DESCR_ATTIVITA, GG_DA_INS_EVENTO,
                   ID_RESP_ATTIVITA, IS_FUNCTION, ORARIO_PREVISTA, ORARIO_FINE, ORE, DELAY_DAYS, NOTIFICA,
                   NOTIFY_RESPONSIBLE, NOTIFY_EXECUTOR, NOTIFY_OTHERS, NOTIFY_INADVANCE, NOTIFY_ADVANCE_DAYS,
                   NOTIFY_ONEXECUTION, NOTIFY_ONCLOSE, NOTIFY_DELAYS, NOTIFY_DELAYS_DAYS, NOTIFY_INS_USER,
                   NOTIFY_DELAYS_CONTINUE, NOTIFY_DELAYS_CONTINUE_DAYS, NOTIFY_PER_REFERENCE, NOTIFY_CLIFOR_REFERENCE
              FROM EVA_TEMPL_ATTIVITA WHERE ID_TEMPLATE_EVENTO = @tpl ORDER BY NRO_RIGA",
            new { tpl = m.Id }, tx).ToList();

        foreach (var r in attivita)
        {
            int idAtt = Sequences.NextId(conn, tx, "EVAN_ID_ATTIVITA");
            // executor: the template's, or the caller's choice when the template leaves it unset
            var o = r.ID_RESP_ATTIVITA is null or 0 ? dispExecutors?.FirstOrDefault(o => o.IdTemplAttivita == r.ID_TEMPL_ATTIVITA && o.IdResp > 0) : null;
            // Traced: a template executor of 12 gives 12 with the template's IS_FUNCTION. Null or
            // 0 gives the first dispExecutors entry with the same ID_TEMPL_ATTIVITA and IdResp >
            // 0, with 'Y' only when that entry's IsFunction is true. With no such entry, or no
            // list, the executor is null and the flag is 'N'.
            int? idResp = r.ID_RESP_ATTIVITA is null or 0 ? o?.IdResp : r.ID_RESP_ATTIVITA;
            string? isFunction = r.ID_RESP_ATTIVITA is null or 0 ? (o?.IsFunction == true ? "Y" : "N") : r.IS_FUNCTION;
            // The checklist is read before the insert so that STATO_CKL can show whether any
            // questions exist.
            var domande = LoadChecklist(conn, tx, @"SELECT NRO_RIGA, RIFERIMENTI, DESCR_DOMANDA, NOTE, MANDATORY FROM EVA_TEMPL_DOMANDE_EVENTO WHERE ID_TEMPL_ATTIVITA = @key ORDER BY NRO_RIGA", new { key = r.ID_TEMPL_ATTIVITA } );
            string statoCkl = domande.Count > 0 ? "A" : "N";   // checklist present → open
            // Event day plus GG_DA_INS_EVENTO with the time dropped: day D with 5 gives D+5, with
            // -2 gives D-2. For workflow type 'L', ApplyLinearBindings later replaces this date.
            DateTime dataPrev = dataEvento.Date.AddDays(r.GG_DA_INS_EVENTO);

            // ORARIO_DA and ORARIO_A start at 0. ID_RESP_EVENTO stores the event responsible on
            // every disposition, and a null description becomes "". Both the insert and the
            // last-change audit columns get userId and GETDATE().
            conn.Execute(@"
                INSERT INTO EVA_ATTIVITA
                  (ID_ATTIVITA, ID_EVENTO, ID_TIPO_ATTIVITA, NRO_RIGA, DESCR_ATTIVITA, DATA_PREVISTA,
                   ORA_PREVISTA, ORARIO_FINE, ORE, ORARIO_DA, ORARIO_A, DELAY_DAYS, STATO_CKL,
                   ID_RESP_ATTIVITA, ID_RESP_EVENTO, IS_FUNCTION, NOTIFICA,
                   ID_UTENTE_INS, DATA_INS, ID_UTENTE_ULT_MOD, DATA_ULTIMA_MOD,
                   NOTIFY_RESPONSIBLE, NOTIFY_EXECUTOR, NOTIFY_OTHERS, NOTIFY_INADVANCE, NOTIFY_ADVANCE_DAYS,
                   NOTIFY_ONEXECUTION, NOTIFY_ONCLOSE, NOTIFY_DELAYS, NOTIFY_DELAYS_DAYS, NOTIFY_INS_USER,
                   NOTIFY_DELAYS_CONTINUE, NOTIFY_DELAYS_CONTINUE_DAYS, NOTIFY_PER_REFERENCE, NOTIFY_CLIFOR_REFERENCE)
                VALUES (@idAtt, @idEvento, @tipo, @nro, @descr, @dataPrev, @oraPrev, @oraFine, @ore, 0, 0, @delay,
                        @statoCkl, @idResp, @idRespEvento, @isFunction, @notifica, @userId, GETDATE(), @userId, GETDATE(),
                        @nR, @nE, @nO, @nIA, @nAD, @nOE, @nOC, @nD, @nDD, @nIU, @nDC, @nDCD, @nPR, @nCR)",
                new
                {
                    idAtt, idEvento, tipo = r.ID_TIPO_ATTIVITA, nro = r.NRO_RIGA, descr = r.DESCR_ATTIVITA ?? "",
                    dataPrev, oraPrev = r.ORARIO_PREVISTA, oraFine = r.ORARIO_FINE, ore = r.ORE, delay = r.DELAY_DAYS,
                    statoCkl, idResp, idRespEvento = idUtenteResp, isFunction = isFunction, notifica = r.NOTIFICA,
                    userId, nR = r.NOTIFY_RESPONSIBLE, nE = r.NOTIFY_EXECUTOR, nO = r.NOTIFY_OTHERS,
                    nIA = r.NOTIFY_INADVANCE, nAD = r.NOTIFY_ADVANCE_DAYS, nOE = r.NOTIFY_ONEXECUTION, nOC = r.NOTIFY_ONCLOSE,
                    nD = r.NOTIFY_DELAYS, nDD = r.NOTIFY_DELAYS_DAYS, nIU = r.NOTIFY_INS_USER,
                    nDC = r.NOTIFY_DELAYS_CONTINUE, nDCD = r.NOTIFY_DELAYS_CONTINUE_DAYS, nPR = r.NOTIFY_PER_REFERENCE, nCR = r.NOTIFY_CLIFOR_REFERENCE
                }, tx);

            // Checklist rows need the new idAtt, so they are written only after the activity row.
            InsertChecklist(conn, tx, idEvento, idAtt, domande);

            // The form uses the effective executor and function flag that were written to the row,
            // not the template's raw values. Y/N strings become bools through IsY.
            var nf = new EventoDisposizioneForm(r.ID_TIPO_ATTIVITA, r.DESCR_ATTIVITA, dataPrev, (double)r.ORE, idResp, IsY(isFunction),
                r.ORARIO_PREVISTA, r.ORARIO_FINE, IsY(r.NOTIFICA), IsY(r.NOTIFY_RESPONSIBLE), IsY(r.NOTIFY_EXECUTOR), IsY(r.NOTIFY_INS_USER), IsY(r.NOTIFY_PER_REFERENCE), IsY(r.NOTIFY_CLIFOR_REFERENCE), r.NOTIFY_OTHERS,
                IsY(r.NOTIFY_INADVANCE), r.NOTIFY_ADVANCE_DAYS, IsY(r.NOTIFY_DELAYS), r.NOTIFY_DELAYS_DAYS, IsY(r.NOTIFY_DELAYS_CONTINUE), r.NOTIFY_DELAYS_CONTINUE_DAYS, IsY(r.NOTIFY_ONCLOSE), IsY(r.NOTIFY_ONEXECUTION));
            // Seeding runs once per disposition, keyed by the template activity id and the new
            // idAtt.
            _disp.SeedDispositionNotifications(conn, tx, m.Id, r.ID_TEMPL_ATTIVITA, idEvento, idAtt, nf);
        }

        // Exact, case-sensitive match on the trimmed WORKFLOW_TYPE. It runs once after every
        // activity is inserted, because it walks them all in order.
        if (m.WorkflowType == "L")
            ApplyLinearBindings(conn, tx, idEvento, dataEvento);
    }

    // sequential recompute in NRO_RIGA order: each date = previous date + DELAY_DAYS
    private static void ApplyLinearBindings(IDbConnection conn, IDbTransaction? tx, int idEvento, DateTime dataEvento)
    {
        // Walks the event's activities from the event day. Delays 2, null and 3 from day D give
        // D+2, D+2 and D+5. DATA_PREVISTA and BINDING_DATE get that date and BINDING_ATTIVO gets
        // 'N'. The GG_DA_INS_EVENTO dates written earlier are overwritten.
        var rows = conn.Query<LinearRow>(@"SELECT ID_ATTIVITA, DELAY_DAYS FROM EVA_ATTIVITA WHERE ID_EVENTO = @idEvento ORDER BY NRO_RIGA",
            new { idEvento }, tx).ToList();
        DateTime cur = dataEvento.Date;
        foreach (var r in rows)
        {
            DateTime dp = cur.AddDays(r.DELAY_DAYS ?? 0);
            conn.Execute(@"UPDATE EVA_ATTIVITA SET DATA_PREVISTA = @data, BINDING_DATE = @bind, BINDING_ATTIVO = 'N' WHERE ID_ATTIVITA = @id",
                new { data = dp, bind = dp.Date, id = r.ID_ATTIVITA }, tx);
            cur = dp;
        }
    }

    /// <summary>
    /// A null DELAY_DAYS counts as 0 days in ApplyLinearBindings.
    /// </summary>
    private sealed class LinearRow { public int ID_ATTIVITA { get; set; } public int? DELAY_DAYS { get; set; } }

    /// <summary>Checklist row copied from the template into EVA_DOMANDE_EVENTO.</summary>
    private sealed class TemplDomandaRow
    {
        public int NRO_RIGA { get; set; }
        public string? RIFERIMENTI { get; set; }
        public string? DESCR_DOMANDA { get; set; }
        public string? NOTE { get; set; }
        public string? MANDATORY { get; set; } = "N";
    }

    /// <summary>
    /// The SQL comes from the caller, so the template-activity checklist (keyed by
    /// ID_TEMPL_ATTIVITA) and the workflow-step checklist (keyed by ID_STEP and modello) share one
    /// row type. Each query must select the TemplDomandaRow column names.
    /// </summary>
    private List<TemplDomandaRow> LoadChecklist(IDbConnection conn, IDbTransaction? tx, string selectSql, object keyParam)
        => conn.Query<TemplDomandaRow>(selectSql, keyParam, tx).ToList();

    private void InsertChecklist(IDbConnection conn, IDbTransaction? tx, int idEvento, int idAttivita,
        List<TemplDomandaRow> domande)
    {
        // One new id per question, taken in list order; an empty list writes nothing. A null
        // question text is stored as "", while references, note and MANDATORY are copied as they
        // are.
        foreach (var dm in domande)
        {
            int idDom = Sequences.NextId(conn, tx, "EVAN_ID_DOMANDA_EVENTO");
            conn.Execute(@"
                INSERT INTO EVA_DOMANDE_EVENTO (ID_DOMANDA, ID_EVENTO, ID_ATTIVITA, NRO_RIGA, RIFERIMENTI, DESCR_DOMANDA, NOTE, MANDATORY)
                VALUES (@idDomanda, @idEvento, @idAttivita, @nro, @rif, @descr, @note, @mandatory)",
                new { idDomanda = idDom, idEvento, idAttivita, nro = dm.NRO_RIGA, rif = dm.RIFERIMENTI, descr = dm.DESCR_DOMANDA ?? "", note = dm.NOTE, mandatory = dm.MANDATORY }, tx);
        }
    }

    /// <summary>Start step of the modello's workflow, used for the first disposition: EXECUTOR_TYPE 'M' = step's
    /// dipendente or the caller's choice, 'I' = the starting dipendente, 'R' = the event responsible's dipendente.</summary>
    private sealed class WkfStartStepRow
    {
        /// <summary>
        /// Every column comes from WKF_STEPS except DELAY_DAYS, which is the start flow's value
        /// from WKF_FLOW.
        /// </summary>
        public int ID_STEP { get; set; }
        public string? STEP_DESCRIPTION { get; set; }
        public int? ID_TIPO_ATTIVITA { get; set; }
        public int? DELAY_DAYS { get; set; }
        public int? ID_DIPENDENTE { get; set; }
        public string? IS_FUNCTION { get; set; }
        public string? EXECUTOR_TYPE { get; set; }
        public double? ORARIO_INIZIO { get; set; }
        public double? ORARIO_FINE { get; set; }
        public string? NOTIFICA { get; set; }
        public string? NOTIFY_RESPONSIBLE { get; set; } = "N";
        public string? NOTIFY_EXECUTOR { get; set; } = "N";
        public string? NOTIFY_OTHERS { get; set; }
        public string? NOTIFY_INADVANCE { get; set; } = "N";
        public int? NOTIFY_ADVANCE_DAYS { get; set; }
        public string? NOTIFY_ONEXECUTION { get; set; } = "N";
        public string? NOTIFY_ONCLOSE { get; set; } = "N";
        public string? NOTIFY_DELAYS { get; set; } = "N";
        public int? NOTIFY_DELAYS_DAYS { get; set; }
        public string? NOTIFY_INS_USER { get; set; } = "N";
        public string? NOTIFY_DELAYS_CONTINUE { get; set; } = "N";
        public int? NOTIFY_DELAYS_CONTINUE_DAYS { get; set; }
        public string? NOTIFY_PER_REFERENCE { get; set; } = "N";
        public string? NOTIFY_CLIFOR_REFERENCE { get; set; } = "N";
    }

    /// <summary>
    /// Creates one disposition with NRO_RIGA 1, tied to the start step's ID_STEP. A missing start
    /// step, missing activity type, unknown override type, unknown executor type or unresolved
    /// executor each throw ApiException.Validation before any id is drawn or any row is written.
    /// </summary>
    public void CreateFirstWorkflowDisposition(IDbConnection conn, IDbTransaction? tx, int idEvento, ModelloCreationInfo m,
        DateTime dataEvento, int userId, int? dipAvvio, int idUtenteResp, int? idExecFirstDisp, bool execFirstDispIsFunction,
        FirstDispOverride? ov = null)
    {
        // The start flow is the WKF_FLOW row with IS_START 'Y' for this modello and no event id;
        // its ID_NEXT_STEP names the step. If several rows match, the first one returned is used.
        var step = conn.QueryFirstOrDefault<WkfStartStepRow>(@"
            SELECT WS.ID_STEP, WS.STEP_DESCRIPTION, WS.ID_TIPO_ATTIVITA, WF.DELAY_DAYS,
                   WS.ID_DIPENDENTE, WS.IS_FUNCTION, WS.EXECUTOR_TYPE, WS.ORARIO_INIZIO, WS.ORARIO_FINE,
                   WS.NOTIFICA, WS.NOTIFY_RESPONSIBLE, WS.NOTIFY_EXECUTOR, WS.NOTIFY_OTHERS,
                   WS.NOTIFY_INADVANCE, WS.NOTIFY_ADVANCE_DAYS, WS.NOTIFY_ONEXECUTION, WS.NOTIFY_ONCLOSE,
                   WS.NOTIFY_DELAYS, WS.NOTIFY_DELAYS_DAYS, WS.NOTIFY_INS_USER,
                   WS.NOTIFY_DELAYS_CONTINUE, WS.NOTIFY_DELAYS_CONTINUE_DAYS,
                   WS.NOTIFY_PER_REFERENCE, WS.NOTIFY_CLIFOR_REFERENCE
              FROM WKF_FLOW WF JOIN WKF_STEPS WS ON WS.ID_STEP = WF.ID_NEXT_STEP
             WHERE WF.IS_START = 'Y' AND WF.ID_TEMPLATE_EVENTO = @tpl AND WF.ID_EVENTO IS NULL",
            new { tpl = m.Id }, tx)
            ?? throw ApiException.Validation("modelloId", "Il modello workflow non ha uno step iniziale (IS_START).");

        // An override type counts only when it is positive: 9 gives 9, while 0 or null gives the
        // step's type. A step with no type gives 0, which the next check rejects.
        int idTipo = ov?.IdTipoAttivita is int t && t > 0 ? t : step.ID_TIPO_ATTIVITA ?? 0;
        if (idTipo <= 0)
            throw ApiException.Validation("modelloId", "Il primo step del workflow non ha un tipo attività.");
        // Only an override type is checked against EVA_TIPI_ATTIVITA; the step's own type is used
        // as stored.
        if (ov?.IdTipoAttivita is int ox && ox > 0 && !TipoAttivitaExists(conn, tx, ox))
            throw ApiException.Validation("tipo", "Tipo attività non valido.");

        // executor by the step's EXECUTOR_TYPE
        (int? idResp, bool isFirstFn) resp = (step.EXECUTOR_TYPE ?? "").Trim() switch
        {
            "M" => step.ID_DIPENDENTE is > 0 ? (step.ID_DIPENDENTE, IsY(step.IS_FUNCTION)) : (idExecFirstDisp, execFirstDispIsFunction),
            "I" => (dipAvvio, false),   // the starting dipendente
            "R" => (conn.ExecuteScalar<int?>("SELECT ID_DIPENDENTE FROM V_UTENTI_DIPENDENTI WHERE ID_UTENTE = @u", new { u = idUtenteResp }, tx), false),
            _ => throw ApiException.Validation("modelloId", "Esecutore 'Rif. personale' non valido sul primo step.")
        };
        // Traced: 'M' with step dipendente 12 gives 12 and the step's IS_FUNCTION; 'M' without one
        // gives the caller's idExecFirstDisp and flag. 'I' gives dipAvvio as a person, and 'R'
        // gives the dipendente linked to the responsible's user. Any other value, blank included,
        // throws. The key is trimmed but case-sensitive.
        var (idRespFirst, isFirstFn) = resp;
        // Null or 0 at this point stops creation, for example 'I' with no dipAvvio or 'R' with a
        // responsible not linked to a dipendente.
        if (idRespFirst is null or 0)
            throw ApiException.Validation("modelloId", "Impossibile determinare l'esecutore della prima disposizione.");
        int idAtt = Sequences.NextId(conn, tx, "EVAN_ID_ATTIVITA");

        // step checklist copy
        var dom = LoadChecklist(conn, tx, @"SELECT NRO_RIGA, RIFERIMENTI, DESCR_DOMANDA, NOTE, MANDATORY FROM EVA_TEMPL_DOMANDE_EVENTO WHERE ID_STEP = @key AND ID_TEMPLATE_EVENTO = @tpl ORDER BY NRO_RIGA", new { key = step.ID_STEP, tpl = m.Id } );
        // 'A' when the step has checklist rows and 'N' otherwise, the same rule as for template
        // activities.
        string statoCheckList = dom.Count > 0 ? "A" : "N";

        // the caller's override wins over the step's stored values
        double oraInizio = ov?.OraInizio ?? step.ORARIO_INIZIO ?? 0;
        // Each hour falls back from the override to the step's value and then to 0.
        double oraFine = ov?.OraFine ?? step.ORARIO_FINE ?? 0;
        // The order check applies only when the override sets at least one hour; hours taken
        // purely from the step are not checked.
        if (ov is not null && (ov.OraInizio is not null || ov.OraFine is not null) && oraFine < oraInizio)
            throw ApiException.Validation("oraFine", "L'ora di fine non può essere precedente all'ora di inizio.");
        // Hours are ov.Ore when given, else (end - start) * 24, so the times are day fractions:
        // 0.375 to 0.5 gives 3. With no hours anywhere the result is 0.
        decimal ore = ov?.Ore.HasValue == true ? (decimal)ov.Ore!.Value : (decimal)((oraFine - oraInizio) * 24d);
        // The description falls back from the override to the step description and then to "".
        string descrAtt = ov?.Descr ?? step.STEP_DESCRIPTION ?? "";
        // The override date with its time dropped, else the event day plus the start flow's
        // DELAY_DAYS, where null counts as 0.
        DateTime dataPrev = ov?.DataPrevista?.Date ?? dataEvento.Date.AddDays(step.DELAY_DAYS ?? 0);

        // NOTIFY_* copied from the start step
        conn.Execute(@"
            INSERT INTO EVA_ATTIVITA
              (ID_ATTIVITA, ID_EVENTO, ID_STEP, ID_TIPO_ATTIVITA, NRO_RIGA, DESCR_ATTIVITA, DATA_PREVISTA,
               ORA_PREVISTA, ORARIO_FINE, ORE, ORARIO_DA, ORARIO_A, STATO_CKL, ID_RESP_ATTIVITA, ID_RESP_EVENTO,
               IS_FUNCTION, NOTIFICA,
               ID_UTENTE_INS, DATA_INS, ID_UTENTE_ULT_MOD, DATA_ULTIMA_MOD,
               NOTIFY_RESPONSIBLE, NOTIFY_EXECUTOR, NOTIFY_OTHERS, NOTIFY_INADVANCE, NOTIFY_ADVANCE_DAYS,
               NOTIFY_ONEXECUTION, NOTIFY_ONCLOSE, NOTIFY_DELAYS, NOTIFY_DELAYS_DAYS, NOTIFY_INS_USER,
               NOTIFY_DELAYS_CONTINUE, NOTIFY_DELAYS_CONTINUE_DAYS, NOTIFY_PER_REFERENCE, NOTIFY_CLIFOR_REFERENCE)
            VALUES (@idAtt, @idEvento, @idStep, @tipo, 1, @descr, @dataPrev, @oraPrev, @oraFine, @ore, 0, 0,
                    @statoCkl, @idResp, @idRespEvento, @isFunction, @notifica, @userId, GETDATE(), @userId, GETDATE(),
                    @nR, @nE, @nO, @nIA, @nAD, @nOE, @nOC, @nD, @nDD, @nIU, @nDC, @nDCD, @nPR, @nCR)",
            new
            {
                idAtt, idEvento, idStep = step.ID_STEP, tipo = idTipo, descr = descrAtt,
                dataPrev, oraPrev = oraInizio, oraFine, ore, statoCkl = statoCheckList, idResp = idRespFirst,
                idRespEvento = idUtenteResp, isFunction = isFirstFn ? "Y" : "N",
                notifica = step.NOTIFICA, userId,
                nR = step.NOTIFY_RESPONSIBLE, nE = step.NOTIFY_EXECUTOR, nO = step.NOTIFY_OTHERS,
                nIA = step.NOTIFY_INADVANCE, nAD = step.NOTIFY_ADVANCE_DAYS, nOE = step.NOTIFY_ONEXECUTION, nOC = step.NOTIFY_ONCLOSE,
                nD = step.NOTIFY_DELAYS, nDD = step.NOTIFY_DELAYS_DAYS, nIU = step.NOTIFY_INS_USER,
                nDC = step.NOTIFY_DELAYS_CONTINUE, nDCD = step.NOTIFY_DELAYS_CONTINUE_DAYS, nPR = step.NOTIFY_PER_REFERENCE, nCR = step.NOTIFY_CLIFOR_REFERENCE
            }, tx);
        // The checklist follows the activity insert because it needs the new idAtt.
        InsertChecklist(conn, tx, idEvento, idAtt, dom);

        // effective form (start step + the caller's override) drives the notification seeding
        var nf = new EventoDisposizioneForm(idTipo, descrAtt, dataPrev, (double)ore, idRespFirst, isFirstFn, oraInizio, oraFine,
            IsY(step.NOTIFICA), IsY(step.NOTIFY_RESPONSIBLE), IsY(step.NOTIFY_EXECUTOR), IsY(step.NOTIFY_INS_USER), IsY(step.NOTIFY_PER_REFERENCE), IsY(step.NOTIFY_CLIFOR_REFERENCE), step.NOTIFY_OTHERS,
            IsY(step.NOTIFY_INADVANCE), step.NOTIFY_ADVANCE_DAYS, IsY(step.NOTIFY_DELAYS), step.NOTIFY_DELAYS_DAYS, IsY(step.NOTIFY_DELAYS_CONTINUE), step.NOTIFY_DELAYS_CONTINUE_DAYS, IsY(step.NOTIFY_ONCLOSE), IsY(step.NOTIFY_ONEXECUTION));
        // Seeding is keyed by step.ID_STEP, where the template path passes ID_TEMPL_ATTIVITA. The
        // form's type, description, date, hours, times and executor already include the override.
        _disp.SeedDispositionNotifications(conn, tx, m.Id, step.ID_STEP, idEvento, idAtt, nf);
    }

    /// <summary>Custom data values of the modello copied to the event, per value table; text values only when not empty.</summary>
    public void CopyCdataFromTemplate(IDbConnection conn, IDbTransaction? tx, int idEvento, ModelloCreationInfo m)
    {
        // One INSERT…SELECT per CdataType value. It copies the modello's rows (ISMODELLO 'Y',
        // keyed by the modello id) into rows keyed by the event with ISMODELLO 'N'. NULL values
        // are never copied.
        foreach (var type in Enum.GetValues<CdataType>())
        {
            // Text and Memo also skip empty strings, comparing the value cast to nvarchar(max).
            string nonEmpty = type is CdataType.Text or CdataType.Memo
                ? " AND CAST(v.VALUE AS nvarchar(max)) <> ''"
                : "";
            // The table name comes from the enum through ValueTable and is spliced into the SQL;
            // only the ids are parameters.
            string table = type.ValueTable();
            conn.Execute($@"
                INSERT INTO {table} (ID_CDATA_FLD, ID_MODULE_REC_ID, VALUE, ISMODELLO)
                SELECT v.ID_CDATA_FLD, @idEvento, v.VALUE, 'N'
                  FROM {table} v
                 WHERE v.ID_MODULE_REC_ID = @modelloId AND v.ISMODELLO = 'Y' AND v.VALUE IS NOT NULL{nonEmpty}",
                new { idEvento, modelloId = m.Id }, tx);
        }
    }

    /// <summary>Values supplied for the mandatory EVA_TEMPL_REFERENCE slots (written with their EVA_*_VALUE rows;
    /// shortfall → sentinel row ID_FOR_ALL=-1 so the mandatories check reports it), then the modello's own
    /// references (+ value copies).</summary>
    public void CopyRiferimentiFromTemplate(IDbConnection conn, IDbTransaction? tx, int idEvento, ModelloCreationInfo m,
        IReadOnlyList<MandatoryRefIn>? supplied = null)
    {
        // Two passes: first the mandatory slots of EVA_TEMPL_REFERENCE, filled from supplied, then
        // the modello's own reference rows. Every row written has IS_MODELLO 'N' and a new
        // SeqReference id.
        int modelloId = m.Id;
        var templRef = conn.Query<TemplReferenceRow>(@"SELECT ID_EVA_REFERENCE_TYPES, MANDATORY_ROWS FROM EVA_TEMPL_REFERENCE WHERE ID_TEMPLATE_EVENTO = @modelloId",
            new { modelloId }, tx).ToList();
        var consumedSources = new HashSet<int>();
        foreach (var slot in templRef)
        {
            int typeId = slot.ID_EVA_REFERENCE_TYPES;
            int mandatory = slot.MANDATORY_ROWS;
            // Slots with MANDATORY_ROWS of 0 or less are skipped, so supplied entries for a type
            // with no mandatory slot are never written.
            if (mandatory <= 0) continue;
            // An entry is usable only with the slot's type and DestinationId > 0. Every usable
            // entry is written, even beyond MANDATORY_ROWS.
            var usable = (supplied ?? Array.Empty<MandatoryRefIn>()).Where(r => r.TypeId == typeId && r.DestinationId > 0).ToList();
            foreach (var src in usable)
            {
                int newId = Sequences.NextId(conn, tx, SeqReference);
                conn.Execute(@"
                    INSERT INTO EVA_REFERENCES (ID_EVA_REFERENCES, ID_EVA_REFERENCE_TYPES, ID_EVENTO, ID_FOR_ALL, ID_CONTATTO, IS_MODELLO)
                    VALUES (@newId, @typeId, @idEvento, @dest, @contact, 'N')",
                    new { newId, typeId, idEvento, dest = src.DestinationId, contact = src.ContactId }, tx);
                // Null Values writes no value rows. Each value goes through
                // RiferimentiWriteRepository.WriteValue under the new reference id.
                foreach (var value in src.Values ?? Array.Empty<RefValueIn>())
                    RiferimentiWriteRepository.WriteValue(newId, value, conn, tx);
                // Records the modello reference this entry replaces so that the second pass skips
                // it; SourceModelloRefId 77 means modello reference 77 is not copied.
                if (src.SourceModelloRefId is int s && s > 0) consumedSources.Add(s);
            }
            // Shortfall example: MANDATORY_ROWS 3 with one usable entry gives one real row and two
            // rows with ID_FOR_ALL -1 and no contact. Three or more usable entries give no -1
            // rows.
            for (int k = usable.Count; k < mandatory; k++)
            {
                int newId = Sequences.NextId(conn, tx, SeqReference);
                conn.Execute(@"
                    INSERT INTO EVA_REFERENCES (ID_EVA_REFERENCES, ID_EVA_REFERENCE_TYPES, ID_EVENTO, ID_FOR_ALL, ID_CONTATTO, IS_MODELLO)
                    VALUES (@newId, @typeId, @idEvento, -1, NULL, 'N')",
                    new { newId, typeId, idEvento }, tx);
            }
        }
        // the modello's own references, except those replaced by supplied values, copied with their values
        var templateRows = conn.Query<ModelloReferenceRow>(@"SELECT ID_EVA_REFERENCES, ID_EVA_REFERENCE_TYPES, ID_FOR_ALL, ID_CONTATTO FROM EVA_REFERENCES WHERE ID_EVENTO = @modelloId AND IS_MODELLO = 'Y'", new { modelloId }, tx);
        foreach (var s in templateRows)
        {
            // Skips only the modello references named by a supplied entry's SourceModelloRefId;
            // every other modello reference is copied.
            if (consumedSources.Contains(s.ID_EVA_REFERENCES)) continue;
            int newId = Sequences.NextId(conn, tx, SeqReference);
            conn.Execute(@"
                INSERT INTO EVA_REFERENCES (ID_EVA_REFERENCES, ID_EVA_REFERENCE_TYPES, ID_EVENTO, ID_FOR_ALL, ID_CONTATTO, IS_MODELLO)
                VALUES (@newId, @typeId, @idEvento, @forAll, @contatto, 'N')",
                new { newId, typeId = s.ID_EVA_REFERENCE_TYPES, idEvento, forAll = s.ID_FOR_ALL, contatto = s.ID_CONTATTO }, tx);
            // Every table in RefValueTables.All is copied for this reference, re-keyed from the
            // modello reference id to the new one. A table with no rows for it inserts nothing.
            foreach (var table in RefValueTables.All)
                conn.Execute($@"
                    INSERT INTO {table} (ID_EVA_REF_CDATA, ID_EVA_REFERENCES, VALUE)
                    SELECT ID_EVA_REF_CDATA, @newId, VALUE FROM {table} WHERE ID_EVA_REFERENCES = @oldId",
                    new { newId, oldId = s.ID_EVA_REFERENCES }, tx);
        }
    }

    private sealed class ModelloReferenceRow
    {
        public int ID_EVA_REFERENCES { get; set; }
        public int ID_EVA_REFERENCE_TYPES { get; set; }
        public int ID_FOR_ALL { get; set; }
        public int? ID_CONTATTO { get; set; }
    }

    private sealed class TemplReferenceRow
    {
        public int ID_EVA_REFERENCE_TYPES { get; set; }
        public int MANDATORY_ROWS { get; set; }
    }

    /// <summary>
    /// ID_TIPO_COSTO is nullable and is passed through unchanged.
    /// </summary>
    private sealed class TemplCostoRow
    {
        public int? ID_TIPO_COSTO { get; set; }
        public decimal ORE { get; set; }
        public decimal PREZZO { get; set; }
        public string? NOTE { get; set; }
    }

    /// <summary>
    /// Each cost row stored under the modello id gets a new row for the event with its own id. DATA
    /// is today's server date rather than the event date, and ID_DIPENDENTE is the starting
    /// dipendente, which may be null.
    /// </summary>
    public void CopyCostiFromTemplate(IDbConnection conn, IDbTransaction? tx, int idEvento, ModelloCreationInfo m, int userId, int? dipAvvio)
    {
        int modelloId = m.Id;
        foreach (var r in conn.Query<TemplCostoRow>(@"SELECT ID_TIPO_COSTO, ORE, PREZZO, NOTE FROM EVA_COSTI WHERE ID_TEMPLATE_EVENTO = @modelloId", new { modelloId }, tx).ToList())
        {
            int idCosto = Sequences.NextId(conn, tx, "EVAN_ID_COSTO");
            conn.Execute(@"
                INSERT INTO EVA_COSTI
                  (ID_COSTO, ID_EVENTO, ID_TIPO_COSTO, ORE, PREZZO, NOTE, DATA, ID_DIPENDENTE,
                   ID_UTENTE_INS, DATA_INS, ID_UTENTE_ULT_MOD, DATA_ULTIMA_MOD)
                VALUES (@idCosto, @idEvento, @idTipoCosto, @ore, @prezzo, @note, CAST(GETDATE() AS date), @dipAvvio,
                        @userId, GETDATE(), @userId, GETDATE())",
                new { idCosto, idEvento, idTipoCosto = r.ID_TIPO_COSTO, ore = r.ORE, prezzo = r.PREZZO, note = r.NOTE, dipAvvio, userId }, tx);
        }
    }

    /// <summary>Documentation references copied from EVA_TEMPL_DOCUMENTI.</summary>
    public void CopyDocumentiFromTemplate(IDbConnection conn, IDbTransaction? tx, int idEvento, ModelloCreationInfo m)
        => conn.Execute(@"
            INSERT INTO EVA_DOCUMENTI (ID_EVENTO, ID_DOCUMENTO, NOTE)
            SELECT @idEvento, ID_DOCUMENTO, NOTE FROM EVA_TEMPL_DOCUMENTI WHERE ID_TEMPLATE_EVENTO = @modelloId",
            new { idEvento, modelloId = m.Id }, tx);

    /// <summary>Calculation sheet copy (DOC_MODULE_REC_TYPE=15, destination module 14).</summary>
    public void CopyFoglioCalcoloFromTemplate(IDbConnection conn, IDbTransaction? tx, int idEvento, ModelloCreationInfo m)
        => SpreadsheetCopy.CopyItem(conn, tx, 15, m.Id, idEvento, 14);

    /// <summary>EVA_PUBLIC_INFO row (applicant data) for modelli with SUPPORT_PUBLIC_INFO — GUID generated
    /// server-side (never comes from the client); returns null when the modello doesn't support it or has no initial
    /// public status configured on its workflow.</summary>
    public string? CreatePublicInfo(IDbConnection conn, IDbTransaction? tx, int idEvento, ModelloCreationInfo m)
    {
        // Needs both the modello flag and a positive ID_EVA_PUBLIC_STATUS on the start flow. A
        // missing start flow, NULL or 0 returns null without writing anything.
        if (!m.SupportPublicInfo) return null;
        int? statusId = conn.ExecuteScalar<int?>(
            "SELECT ID_EVA_PUBLIC_STATUS FROM WKF_FLOW WHERE IS_START = 'Y' AND ID_TEMPLATE_EVENTO = @tpl AND ID_EVENTO IS NULL",
            new { tpl = m.Id }, tx);
        if (statusId is null or 0) return null;
        // Format "D" gives 36 characters in hyphenated groups of 8-4-4-4-12, here in upper case.
        // The string stored is the string returned.
        string guid = Guid.NewGuid().ToString("D").ToUpperInvariant();
        conn.Execute(@"INSERT INTO EVA_PUBLIC_INFO (ID_EVENTO, ID_EVA_PUBLIC_STATUS, GUID, NOTES) VALUES (@idEvento, @statusId, @guid, NULL)",
            new { idEvento, statusId, guid }, tx);
        return guid;
    }

    // ------------------------------------------------------------------ responsible candidates

    public List<RespCandidate> FunctionMembers(IDbConnection conn, IDbTransaction? tx, int idFunzione)
        => conn.Query<UserRow>(@"
            SELECT U.ID_UTENTE, U.DESCR_UTENTE
              FROM MSQ_PERS_FUNZIONI PF
              JOIN V_UTENTI_DIPENDENTI V ON V.ID_DIPENDENTE = PF.ID_DIPENDENTE
              JOIN NGT_UTENTI U ON U.ID_UTENTE = V.ID_UTENTE
             WHERE PF.ID_FUNZIONE = @idFunzione AND U.ATTIVO = 'Y'
             ORDER BY U.DESCR_UTENTE", new { idFunzione }, tx)
            .Select(r => new RespCandidate(r.ID_UTENTE, (r.DESCR_UTENTE ?? "").Trim())).ToList();

    /// <summary>
    /// True only when the user is active and appears in V_UTENTI_DIPENDENTI; an active user with no
    /// dipendente link gives false.
    /// </summary>
    public bool UserActiveAndLinked(IDbConnection conn, IDbTransaction? tx, int idUtente) =>
        conn.ExecuteScalar<int>(@"
            SELECT CASE WHEN EXISTS (
                SELECT 1 FROM NGT_UTENTI U JOIN V_UTENTI_DIPENDENTI V ON V.ID_UTENTE = U.ID_UTENTE
                 WHERE U.ID_UTENTE = @idUtente AND U.ATTIVO = 'Y') THEN 1 ELSE 0 END",
            new { idUtente }, tx) == 1;

    /// <summary>
    /// Every active user, without the dipendente link that UserActiveAndLinked requires. Names are
    /// trimmed and sorted.
    /// </summary>
    public List<RespCandidate> ActiveUsers(IDbConnection conn, IDbTransaction? tx)
        => conn.Query<UserRow>(@"SELECT ID_UTENTE, DESCR_UTENTE FROM NGT_UTENTI WHERE ATTIVO = 'Y' ORDER BY DESCR_UTENTE", null, tx)
            .Select(r => new RespCandidate(r.ID_UTENTE, (r.DESCR_UTENTE ?? "").Trim())).ToList();

    /// <summary>
    /// Shared by FunctionMembers and ActiveUsers. Both queries select these two column names.
    /// </summary>
    private sealed class UserRow { public int ID_UTENTE { get; set; } public string? DESCR_UTENTE { get; set; } }

    // first disposition preview row
    private sealed class FirstStepInfoRow
    {
        /// <summary>
        /// Properties match the aliases in FirstStepInfo's select: DESCR, TIPO, ORA_INIZIO and
        /// ORA_FINE.
        /// </summary>
        public int? ID_TIPO { get; set; }
        public string? DESCR { get; set; }
        public string? TIPO { get; set; }
        public int? DELAY_DAYS { get; set; }
        public double? ORA_INIZIO { get; set; }
        public double? ORA_FINE { get; set; }
    }

    // preflight queries
    public bool FirstStepNeedsManualExecutor(IDbConnection conn, IDbTransaction? tx, int modelloId) =>
        conn.ExecuteScalar<int>(@"
            SELECT CASE WHEN EXISTS (
                SELECT 1 FROM WKF_FLOW WF JOIN WKF_STEPS WS ON WS.ID_STEP = WF.ID_NEXT_STEP
                 WHERE WF.IS_START = 'Y' AND WF.ID_TEMPLATE_EVENTO = @modelloId AND WF.ID_EVENTO IS NULL
                   AND RTRIM(ISNULL(WS.EXECUTOR_TYPE, '')) = 'M' AND WS.ID_DIPENDENTE IS NULL) THEN 1 ELSE 0 END",
            new { modelloId }, tx) == 1;

    /// <summary>
    /// True when the start step's executor is fixed by the modello: type 'R', or type 'M' with a
    /// stored dipendente. A modello with no start flow gives false.
    /// </summary>
    public bool FirstStepExecutorIsManualOrResponsabile(IDbConnection conn, IDbTransaction? tx, int modelloId) =>
        conn.ExecuteScalar<int>(@"
            SELECT CASE WHEN EXISTS (
                SELECT 1 FROM WKF_FLOW WF JOIN WKF_STEPS WS ON WS.ID_STEP = WF.ID_NEXT_STEP
                 WHERE WF.IS_START = 'Y' AND WF.ID_TEMPLATE_EVENTO = @modelloId AND WF.ID_EVENTO IS NULL
                   AND ( RTRIM(ISNULL(WS.EXECUTOR_TYPE, '')) = 'R'
                      OR (RTRIM(ISNULL(WS.EXECUTOR_TYPE, '')) = 'M' AND WS.ID_DIPENDENTE IS NOT NULL) )) THEN 1 ELSE 0 END",
            new { modelloId }, tx) == 1;

    /// <summary>Whether the anonymous user configured in TAB_PARAMETRI_1 is active and can log in.</summary>
    public bool AnonymousUserCanLogin(IDbConnection conn, IDbTransaction? tx) =>
        conn.ExecuteScalar<int>(@"
            SELECT CASE WHEN EXISTS (
                SELECT 1 FROM TAB_PARAMETRI_1 p JOIN NGT_UTENTI u ON u.ID_UTENTE = p.ID_UTENTE_ANONYMOUS
                 WHERE RTRIM(ISNULL(u.ATTIVO, 'N')) = 'Y' AND RTRIM(ISNULL(u.CAN_LOGIN, 'N')) = 'Y') THEN 1 ELSE 0 END",
            null, tx) == 1;

    /// <summary>
    /// True when the modello has at least one template activity, that is, when
    /// CopyDisposizioniFromTemplate would insert something.
    /// </summary>
    public bool HasAnyDisposizione(IDbConnection conn, IDbTransaction? tx, int modelloId) =>
        conn.ExecuteScalar<int>(@"SELECT CASE WHEN EXISTS (SELECT 1 FROM EVA_TEMPL_ATTIVITA WHERE ID_TEMPLATE_EVENTO = @modelloId) THEN 1 ELSE 0 END",
            new { modelloId }, tx) == 1;

    /// <summary>The template has a visible cdata section for kord_app=14 (module 'EVENTI') that carries at least
    /// one CHIUSURA='Y' field.</summary>
    public bool HasMandatoryOnClosureCdata(IDbConnection conn, IDbTransaction? tx, int modelloId) =>
        conn.ExecuteScalar<int>(@"
            SELECT CASE WHEN EXISTS (
                SELECT 1 FROM CDATA_FIELDS f
                  JOIN CDATA_SECTIONS s ON s.ID_CDATA_SEC = f.ID_CDATA_SEC
                WHERE f.ATTIVO = 'Y' AND RTRIM(ISNULL(f.CHIUSURA, 'N')) = 'Y'
                  AND s.KORD_APP = 14 AND s.ATTIVO = 'Y' AND ISNULL(s.HIDDEN, 'N') <> 'Y'
                  AND EXISTS (SELECT 1 FROM CDATA_MODULE_TYPE cmt
                              WHERE cmt.ID_CDATA_SEC = s.ID_CDATA_SEC
                                AND cmt.ID_TIPO = (SELECT ID_CLASSE FROM EVA_TEMPL_TESTATA WHERE ID_TEMPLATE_EVENTO = @modelloId))
                  AND ( EXISTS (SELECT 1 FROM EVA_TEMPL_CDATA_SECTIONS ts
                                WHERE ts.ID_CDATA_SEC = s.ID_CDATA_SEC AND ts.ID_TEMPLATE_EVENTO = @modelloId AND ts.VISIBLE = 'Y')
                     OR NOT EXISTS (SELECT 1 FROM EVA_TEMPL_CDATA_SECTIONS ts WHERE ts.ID_TEMPLATE_EVENTO = @modelloId) )
            ) THEN 1 ELSE 0 END",
            new { modelloId }, tx) == 1;

    /// <summary>
    /// Hands off to EventoStato.Chiudi on the same connection and transaction and returns its
    /// result unchanged.
    /// </summary>
    public int AutoCloseEvento(IDbConnection conn, IDbTransaction? tx, int idEvento, int esitoGravita, int userId) =>
        EventoStato.Chiudi(conn, tx, idEvento, esitoGravita, userId);

    public string FirstStepDescr(IDbConnection conn, IDbTransaction? tx, int modelloId)
    {
        // TOP 1 without ORDER BY, so when a modello has several start flows the one read is not
        // fixed.
        var d = conn.ExecuteScalar<string>(@"
            SELECT TOP 1 RTRIM(ISNULL(WS.STEP_DESCRIPTION, ''))
              FROM WKF_FLOW WF JOIN WKF_STEPS WS ON WS.ID_STEP = WF.ID_NEXT_STEP
             WHERE WF.IS_START = 'Y' AND WF.ID_TEMPLATE_EVENTO = @modelloId AND WF.ID_EVENTO IS NULL",
            new { modelloId }, tx);
        // A missing start step, or a blank description, gives the label "Prima disposizione".
        return string.IsNullOrWhiteSpace(d) ? "Prima disposizione" : d.Trim();
    }

    /// <summary>Prima disposizione preview from the start step's defaults.</summary>
    public FirstDispPreview FirstStepInfo(IDbConnection conn, IDbTransaction? tx, int modelloId)
    {
        // With no start flow r is null. The preview then has the default label, no type, delay 0,
        // null times and a duration of 0.
        var r = conn.QueryFirstOrDefault<FirstStepInfoRow>(@"
            SELECT RTRIM(ISNULL(WS.STEP_DESCRIPTION, '')) AS DESCR, WS.ID_TIPO_ATTIVITA AS ID_TIPO,
                   RTRIM(ISNULL(T.DESCR_TIPO_ATTIVITA, '')) AS TIPO,
                   WF.DELAY_DAYS AS DELAY_DAYS, WS.ORARIO_INIZIO AS ORA_INIZIO, WS.ORARIO_FINE AS ORA_FINE
              FROM WKF_FLOW WF
              JOIN WKF_STEPS WS ON WS.ID_STEP = WF.ID_NEXT_STEP
              LEFT JOIN EVA_TIPI_ATTIVITA T ON T.ID_TIPO_ATTIVITA = WS.ID_TIPO_ATTIVITA
             WHERE WF.IS_START = 'Y' AND WF.ID_TEMPLATE_EVENTO = @modelloId AND WF.ID_EVENTO IS NULL",
            new { modelloId }, tx);
        string descr = string.IsNullOrWhiteSpace(r?.DESCR) ? "Prima disposizione" : r!.DESCR!.Trim();
        string? tipo = string.IsNullOrWhiteSpace(r?.TIPO) ? null : r.TIPO!.Trim();
        double oraInizio = r?.ORA_INIZIO ?? 0;
        // Duration in hours from day fractions: start 0.375 and end 0.5 give 3.
        double ore = ((r?.ORA_FINE ?? 0) - oraInizio) * 24d;
        // The raw nullable times are returned, not the 0-defaulted ones, so a time that is not set
        // stays separate from 0.
        return new FirstDispPreview(r?.ID_TIPO, tipo, descr, r?.DELAY_DAYS ?? 0, r?.ORA_INIZIO, r?.ORA_FINE, ore);
    }

    /// <summary>
    /// Lists template activities with no executor (null or 0), the same test
    /// CopyDisposizioniFromTemplate applies before it looks in dispExecutors. Each ID is
    /// ID_TEMPL_ATTIVITA, the key that DispExecutorIn.IdTemplAttivita is matched against.
    /// </summary>
    public List<DispExecRow> DisposizioniMissingExecutor(IDbConnection conn, IDbTransaction? tx, int modelloId)
        => conn.Query<LookupRow>(@"
            SELECT ID_TEMPL_ATTIVITA AS ID, DESCR_ATTIVITA AS DESCR
              FROM EVA_TEMPL_ATTIVITA
             WHERE ID_TEMPLATE_EVENTO = @modelloId AND (ID_RESP_ATTIVITA IS NULL OR ID_RESP_ATTIVITA = 0)
             ORDER BY NRO_RIGA", new { modelloId }, tx)
            .Select(r => new DispExecRow(r.ID, (r.DESCR ?? "").Trim())).ToList();

    /// <summary>
    /// Returns a 0/1 existence flag. CreateFirstWorkflowDisposition calls it only for an override
    /// type.
    /// </summary>
    public bool TipoAttivitaExists(IDbConnection conn, IDbTransaction? tx, int id) =>
        conn.ExecuteScalar<int>("SELECT CASE WHEN EXISTS (SELECT 1 FROM EVA_TIPI_ATTIVITA WHERE ID_TIPO_ATTIVITA = @id) THEN 1 ELSE 0 END",
            new { id }, tx) == 1;

    /// <summary>
    /// isFunction picks the test. A function must be active (ATTIVA 'Y') and have at least one
    /// member; a person must be an active dipendente in V_UTENTI_DIPENDENTI. These are the same
    /// conditions ActiveFunzioni and ActiveDipendenti list by.
    /// </summary>
    public bool ExecutorValid(IDbConnection conn, IDbTransaction? tx, int id, bool isFunction) => conn.ExecuteScalar<int>(
            isFunction ? @"SELECT CASE WHEN EXISTS (
                    SELECT 1 FROM MSQ_FUNZIONI MF WHERE MF.ID_FUNZIONE = @id AND MF.ATTIVA = 'Y'
                       AND EXISTS (SELECT 1 FROM MSQ_PERS_FUNZIONI WHERE ID_FUNZIONE = MF.ID_FUNZIONE)) THEN 1 ELSE 0 END"
            : @"SELECT CASE WHEN EXISTS (
                    SELECT 1 FROM V_UTENTI_DIPENDENTI WHERE ID_DIPENDENTE = @id AND ATTIVO = 'Y') THEN 1 ELSE 0 END", new { id }, tx) == 1;

    public List<ExecCandidate> ActiveDipendenti(IDbConnection conn, IDbTransaction? tx)
        => conn.Query<LookupRow>(@"
            SELECT ID_DIPENDENTE AS ID, DESCR_DIPENDENTE AS DESCR
              FROM V_UTENTI_DIPENDENTI WHERE ATTIVO = 'Y' ORDER BY DESCR_DIPENDENTE", null, tx)
            .Select(r => new ExecCandidate(r.ID, (r.DESCR ?? "").Trim())).ToList();

    public List<ExecCandidate> ActiveFunzioni(IDbConnection conn, IDbTransaction? tx)
        => conn.Query<LookupRow>(@"
            SELECT MF.ID_FUNZIONE AS ID, MF.DESCR_FUNZIONE AS DESCR
              FROM MSQ_FUNZIONI MF
             WHERE MF.ATTIVA = 'Y'
               AND EXISTS (SELECT 1 FROM MSQ_PERS_FUNZIONI WHERE ID_FUNZIONE = MF.ID_FUNZIONE)
             ORDER BY MF.DESCR_FUNZIONE", null, tx)
            .Select(r => new ExecCandidate(r.ID, (r.DESCR ?? "").Trim())).ToList();

    /// <summary>
    /// Shared by the ID/DESCR lookups. Each query aliases its columns to ID and DESCR.
    /// </summary>
    private sealed class LookupRow { public int ID { get; set; } public string? DESCR { get; set; } }

    /// <summary>
    /// Read by LoadModelloSql. The CASE yields 'N' when HiddenClass.Visible's condition on alias EC
    /// holds and 'Y' otherwise, so that query must keep EC as the alias of EVA_CLASSI_EVENTO.
    /// </summary>
    private static readonly string ClasseHiddenColumn = $"CASE WHEN {HiddenClass.Visible("EC")} THEN 'N' ELSE 'Y' END AS CLASSE_HIDDEN";
}
