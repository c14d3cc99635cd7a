/*
 * Lookup and distribution-management queries for the document archive, each method opening its own
 * connection from _db. The read methods build email drafts, filtered lists of distributed
 * documents, document-type lookups and auto-distribution rules. Folder access is checked inside
 * the SQL against DOC_PERMESSI rows unless isAdmin is set. The write methods (cancelling or
 * deleting a distribution, saving auto-distribution) run in a serializable transaction and lock
 * the target row first. They check existence, permission and state, and roll back with a status
 * value on a failed check before any change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Dapper;
using Syrilio.Common;

namespace Syrilio.Documenti.Archivio;

public sealed partial class DocArchivioRepository
{
    /// <summary>
    /// Returns null both for an unknown distribution and for a user without the D flag on the
    /// document's folder, so callers cannot tell the two apart. Recipients come only from list rows
    /// of type 'E' that have a non-empty address.
    /// </summary>
    public DocDistribuzioneEmailDraft DistribuzioneEmailDraft(int idDistribuzione, int userId, bool isAdmin)
    {
        using IDbConnection conn = _db.Create();
        // CanRead is computed in SQL, and isAdmin is sent as 1/0 for the bit comparison. The
        // extension prefers ESTENSIONE_FILE_ALT, then ESTENSIONE_FILE_TAG, then ESTENSIONE_FILE.
        var row = conn.QuerySingleOrDefault<(
            int IdRevisione, int NroRevisione, string Codice, string Descrizione, string? Note,
            string? Estensione, bool CanRead
        )>(@"
            SELECT DR.ID_REVISIONE AS IdRevisione, DR.NRO_REVISIONE AS NroRevisione,
                   DD.COD_DOCUMENTO AS Codice, DD.DESCR_DOCUMENTO AS Descrizione, DZ.NOTE AS Note,
                   COALESCE(DR.ESTENSIONE_FILE_ALT,DR.ESTENSIONE_FILE_TAG,DR.ESTENSIONE_FILE) AS Estensione,
                   CAST(CASE WHEN @isAdmin=1 OR EXISTS (SELECT 1 FROM DOC_PERMESSI P
                     WHERE P.ID_CARTELLA=DD.ID_CARTELLA AND P.ID_UTENTE=@userId AND P.D='Y')
                     THEN 1 ELSE 0 END AS bit) AS CanRead
            FROM DOC_DISTRIBUZIONE DZ JOIN DOC_REVISIONI DR ON DR.ID_REVISIONE=DZ.ID_REVISIONE
            JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO=DR.ID_DOCUMENTO
            WHERE DZ.ID_DISTRIBUZIONE=@idDistribuzione",
            new { idDistribuzione, userId, isAdmin = isAdmin ? 1 : 0 });
        // With no matching row, QuerySingleOrDefault yields the default tuple, which equals
        // default and also has CanRead false.
        if (row == default || !row.CanRead) return null;
        // The first branch takes employees, with the name as "surname name" trimmed. The second
        // takes accounts, preferring the trimmed contact email and otherwise the account email.
        // UNION ALL keeps duplicates, so an address reached through both branches appears twice.
        var recipients = conn.Query<DocDistribuzioneEmailRecipient>(@"
            SELECT LTRIM(RTRIM(ISNULL(PA.COGNOME,'')+' '+ISNULL(PA.NOME,''))) AS Nome, PA.E_MAIL AS Email
            FROM DOC_LISTE_DISTRIBUZIONE DLD JOIN PER_ANAGRAFICA PA ON PA.ID_DIPENDENTE=DLD.ID_DIPENDENTE
            WHERE DLD.ID_DISTRIBUZIONE=@idDistribuzione AND DLD.TIPO_DISTRIBUZIONE='E' AND ISNULL(PA.E_MAIL,'')<>''
            UNION ALL
            SELECT GA.RAGIONE_SOCIALE AS Nome,
                   COALESCE(NULLIF(LTRIM(RTRIM(GC.E_MAIL)),''),GA.E_MAIL) AS Email
            FROM DOC_LISTE_DISTRIBUZIONE DLD JOIN GCF_ANAGRAFICA GA ON GA.ID_CONTO=DLD.ID_CONTO
            LEFT JOIN GCF_CONTATTI GC ON GC.ID_CONTATTO=DLD.ID_CONTATTO
            WHERE DLD.ID_DISTRIBUZIONE=@idDistribuzione AND DLD.TIPO_DISTRIBUZIONE='E'
              AND ISNULL(LTRIM(RTRIM(COALESCE(NULLIF(LTRIM(RTRIM(GC.E_MAIL)),''),GA.E_MAIL))),'')<>''",
            new { idDistribuzione }).ToList();
        // Example: Codice "PQ-01", Descrizione "Procedura", NroRevisione 3 gives "PQ-01 Procedura
        // (Distribuzione Rev. 03)". The outer Trim removes the leading space when both the code
        // and the description are empty.
        var subject = $"{(row.Codice ?? "").Trim()} {(row.Descrizione ?? "").Trim()} (Distribuzione Rev. {row.NroRevisione:00})".Trim();
        // A null Note concatenates as an empty string, leaving only the fixed sentence and the
        // blank line.
        var body = "Si trasmette in allegato il documento in oggetto indicato.\r\n\r\n" + row.Note;
        // Example: " .pdf" becomes "pdf". The letter case is kept as stored.
        var extension = (row.Estensione ?? "").Trim().TrimStart('.');
        // With no usable extension the draft carries no attachment name. Otherwise the base "PQ-01
        // - Rev 03" goes through SafeFileName with "documento" as its second argument, and the
        // extension is added after a dot.
        var attachmentFileName = string.IsNullOrWhiteSpace(extension)
            ? null
            : $"{SafeFileName($"{row.Codice} - Rev {row.NroRevisione:00}","documento")}.{extension}";
        return new DocDistribuzioneEmailDraft(recipients, subject, body, row.IdRevisione, attachmentFileName);
    }

    public DocDistribuzioneWriteStatus CancelDistribuzione(int idDistribuzione, int userId, bool isAdmin)
        => ChangeDistribuzioneState(idDistribuzione, userId, isAdmin, "cancel");

    public DocDistribuzioneWriteStatus DeleteDistribuzione(int idDistribuzione, int userId, bool isAdmin)
        => ChangeDistribuzioneState(idDistribuzione, userId, isAdmin, "delete");

    /// <summary>
    /// Shared by cancel and delete, and any action other than "cancel" takes the delete path.
    /// Serializable isolation, together with UPDLOCK,HOLDLOCK on the distribution row, holds the
    /// row from the check through the update, so two concurrent calls cannot both pass the state
    /// test. The connection is opened explicitly because BeginTransaction needs an open connection.
    /// </summary>
    private DocDistribuzioneWriteStatus ChangeDistribuzioneState(int idDistribuzione, int userId, bool isAdmin, string action)
    {
        using IDbConnection conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        var row = conn.QuerySingleOrDefault<(string Distribuita, DateTime? Conservata, bool CanSend)>(@"
            SELECT DZ.DISTRIBUITA AS Distribuita, DR.DATA_CONSERVAZIONE AS Conservata,
              CAST(CASE WHEN @isAdmin=1 OR EXISTS (SELECT 1 FROM DOC_PERMESSI P
                WHERE P.ID_CARTELLA=DD.ID_CARTELLA AND P.ID_UTENTE=@userId AND P.D='Y')
                THEN 1 ELSE 0 END AS bit) AS CanSend
            FROM DOC_DISTRIBUZIONE DZ WITH (UPDLOCK,HOLDLOCK)
            INNER JOIN DOC_REVISIONI DR ON DR.ID_REVISIONE=DZ.ID_REVISIONE
            INNER JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO=DR.ID_DOCUMENTO
            WHERE DZ.ID_DISTRIBUZIONE=@idDistribuzione", new { idDistribuzione, userId, isAdmin = isAdmin ? 1 : 0 }, tx);
        // A missing row arrives as the default tuple (both values null, CanSend false) and is
        // reported as NotFound. An existing row the user may not act on falls through to
        // Forbidden.
        if (row.Distribuita == null && row.Conservata == null && !row.CanSend)
        {
            tx.Rollback();
            return DocDistribuzioneWriteStatus.NotFound;
        }
        if (!row.CanSend)
        {
            tx.Rollback();
            return DocDistribuzioneWriteStatus.Forbidden;
        }
        // The Trim means a padded 'Y ' still counts as sent.
        bool sent = row.Distribuita.Trim() == "Y";
        // Cancel is allowed only for a distribution that was sent and whose revision has no
        // DATA_CONSERVAZIONE. It resets the row to unsent and clears the date and the distributor.
        if (action == "cancel")
        {
            if (!sent || row.Conservata != null)
            {
                tx.Rollback();
                return DocDistribuzioneWriteStatus.WrongState;
            }
            conn.Execute("UPDATE DOC_DISTRIBUZIONE SET DISTRIBUITA='N', DATA_DISTRIBUZIONE=NULL,\r\n                           ID_DISTRIBUTORE=NULL WHERE ID_DISTRIBUZIONE=@idDistribuzione", new { idDistribuzione }, tx);
        }
        else
        {
            // Delete is allowed only while the distribution is unsent and the revision is not
            // preserved.
            if (sent || row.Conservata != null)
            {
                tx.Rollback();
                return DocDistribuzioneWriteStatus.WrongState;
            }
            // The recipient list rows are deleted before the distribution row, in the same
            // transaction, so a rollback restores both.
            conn.Execute("DELETE FROM DOC_LISTE_DISTRIBUZIONE WHERE ID_DISTRIBUZIONE=@idDistribuzione", new { idDistribuzione }, tx);
            conn.Execute("DELETE FROM DOC_DISTRIBUZIONE WHERE ID_DISTRIBUZIONE=@idDistribuzione", new { idDistribuzione }, tx);
        }
        tx.Commit();
        return DocDistribuzioneWriteStatus.Success;
    }

    /// <summary>
    /// The filter picks a WHERE fragment, and an unknown or null filter gets the default of
    /// approved, not-preserved revisions. "ame" and "dame" also require an active document that is
    /// still valid (a null DATA_VALIDITA counts as valid) and differ only in matching the user on
    /// VUD or on NU. "tuttiame" drops those checks and accepts either user match. The fragment is
    /// concatenated verbatim between DistribuitiBaseSql and DistribuitiOrderBy, so the base text
    /// has to end where a condition can follow.
    /// </summary>
    public List<DocDistribuitoItem> DocumentiDistribuiti(string filter, int userId, bool isAdmin)
    {
        // Filter → conditions appended to base
        string extra = filter switch
        {
            "ame"     => "(DR.DATA_APPROVAZIONE IS NOT NULL) AND (DR.DATA_CONSERVAZIONE IS NULL) AND (DD.STATO = 'A') AND (ISNULL(DR.DATA_VALIDITA, GETDATE()) >= GETDATE()) AND (VUD.ID_UTENTE = @userId)",
            "dame"    => "(DR.DATA_APPROVAZIONE IS NOT NULL) AND (DR.DATA_CONSERVAZIONE IS NULL) AND (DD.STATO = 'A') AND (ISNULL(DR.DATA_VALIDITA, GETDATE()) >= GETDATE()) AND (NU.ID_UTENTE = @userId)",
            "tuttiame"=> "(DR.DATA_APPROVAZIONE IS NOT NULL) AND (DR.DATA_CONSERVAZIONE IS NULL) AND ((VUD.ID_UTENTE = @userId) OR (NU.ID_UTENTE = @userId))",
            _         => "(DR.DATA_APPROVAZIONE IS NOT NULL) AND (DR.DATA_CONSERVAZIONE IS NULL)",
        };

        using IDbConnection db = _db.Create();
        return db.Query<DocDistribuitoItem>(DistribuitiBaseSql + extra + DistribuitiOrderBy,
                                            new { userId, isAdmin = isAdmin ? 1 : 0 }).ToList();
    }

    /// <summary>
    /// Returns the folder description of an active document that already uses the code, or null
    /// when there is nothing to report. A blank code returns null without any query. The duplicate
    /// search matches COD_DOCUMENTO across all active documents and does not filter by idTipo.
    /// </summary>
    public string? CheckDuplicateCode(string codice, int idTipo)
    {
        var trim = string.IsNullOrWhiteSpace(codice) ? null : codice.Trim();
        if (trim is null) return null;
        using IDbConnection db = _db.Create();
        var t = db.QueryFirstOrDefault<CreateTipoRow>(
            "SELECT CODICE_OBBLIGATORIO AS CodiceObbligatorio, DUPLICAZIONE_CODICE AS DuplicazioneCodice FROM DOC_TIPI_DOCUMENTO WHERE ID_TIPO_DOCUMENTO = @t", new { t = idTipo });
        // Blocco solo se il tipo richiede codici unici (codice obbligatorio 'Y' e duplicazione 'N'); altrimenti duplicati ammessi.
        if (t is null || t.CodiceObbligatorio != "Y" || t.DuplicazioneCodice != "N") return null;
        // TOP 1 without ORDER BY returns whichever matching folder the server yields first.
        return db.QueryFirstOrDefault<string>(@"
            SELECT TOP 1 DC.DESCR_CARTELLA FROM DOC_DOCUMENTI DD INNER JOIN DOC_CARTELLE DC ON DC.ID_CARTELLA = DD.ID_CARTELLA
            WHERE DD.COD_DOCUMENTO = @cod AND DD.STATO = 'A'", new { cod = trim });
    }

    /// <summary>
    /// Lists only active types that have no ID_TEMPLATE, ordered by description. Each 'Y' flag
    /// becomes true and any other value false, and null counts become 0. The LEFT JOINs keep types
    /// that have no support, location or list, with those names left null.
    /// </summary>
    public List<DocTipoLookup> TipiDocumentoLookup()
    {
        using IDbConnection db = _db.Create();
        return db.Query<DocTipoLookup>(@"
            SELECT DTD.ID_TIPO_DOCUMENTO AS Id, DTD.DESCR_TIPO_DOCUMENTO AS Descrizione, DTD.CODICE_PREFISSO AS CodicePrefisso,
                   CAST(CASE WHEN DTD.CODICE_OBBLIGATORIO = 'Y' THEN 1 ELSE 0 END AS BIT) AS CodiceObbligatorio,
                   CAST(CASE WHEN DTD.DUPLICAZIONE_CODICE = 'Y' THEN 1 ELSE 0 END AS BIT) AS DuplicazioneCodice,
                   CAST(CASE WHEN DTD.MODELLO = 'Y' THEN 1 ELSE 0 END AS BIT) AS Modello,
                   CAST(CASE WHEN DTD.REVISIONI = 'Y' THEN 1 ELSE 0 END AS BIT) AS GestioneRevisioni,
                   CAST(CASE WHEN DTD.VERIFICA_E_APPROVA = 'Y' THEN 1 ELSE 0 END AS BIT) AS VerificaEApprova,
                   ISNULL(DTD.NRO_VERIFICHE, 0) AS NroVerifiche, ISNULL(DTD.MESI_CONSERVAZIONE, 0) AS MesiConservazione,
                   CAST(CASE WHEN DTD.USE_ROLES_FOR_MULTI_VER = 'Y' THEN 1 ELSE 0 END AS BIT) AS UseRolesMultiVer,
                   CAST(CASE WHEN DTD.INTERNO = 'Y' THEN 1 ELSE 0 END AS BIT) AS Interno,
                   CAST(CASE WHEN DTD.MODIFICABILE = 'Y' THEN 1 ELSE 0 END AS BIT) AS Modificabile,
                   DTD.DESCR_NUOVO_DOCUMENTO AS DescrNuovoDocumento, DTS.DESCR_TIPO_SUPPORTO AS Supporto,
                   CAST(CASE WHEN DTS.GESTIONE_FILE = 'Y' THEN 1 ELSE 0 END AS BIT) AS GestioneFile,
                   CAST(CASE WHEN DTD.ATTIVO = 'Y' THEN 1 ELSE 0 END AS BIT) AS Attivo,
                   DU.DESCR_UBICAZIONE AS Ubicazione, DL.DESCR_LISTA_DISTRIB AS ListaDistribuzione,
                   CAST(CASE WHEN DTD.CONFERMA_NOTIFICA = 'Y' THEN 1 ELSE 0 END AS BIT) AS ConfermaNotifica,
                   CAST(CASE WHEN DTD.CREAZIONE_PDF = 'Y' THEN 1 ELSE 0 END AS BIT) AS CreazionePdf,
                   CAST(CASE WHEN DTD.AUTO_SUBSTITUTE = 'Y' THEN 1 ELSE 0 END AS BIT) AS AutoSubstitute,
                   CAST(CASE WHEN DTD.VERIFICA_AUTO_MESSAGE = 'Y' THEN 1 ELSE 0 END AS BIT) AS VerificaAutoMessage
            FROM DOC_TIPI_DOCUMENTO DTD
            LEFT JOIN DOC_TIPI_SUPPORTO DTS ON DTD.ID_TIPO_SUPPORTO = DTS.ID_TIPO_SUPPORTO
            LEFT JOIN DOC_UBICAZIONI DU ON DTD.ID_UBICAZIONE = DU.ID_UBICAZIONE
            LEFT JOIN DOC_LISTE_DISTRIB_TESTATA DL ON DTD.ID_LISTA_DISTRIB = DL.ID_LISTA_DISTRIB
            WHERE DTD.ATTIVO = 'Y' AND DTD.ID_TEMPLATE IS NULL
            ORDER BY DTD.DESCR_TIPO_DOCUMENTO").ToList();
    }

    /// <summary>
    /// Reads the first DOC_PARAMETRI row; if the table is empty the result is null.
    /// </summary>
    public string DefaultRevisionNote()
    {
        using IDbConnection db = _db.Create();
        return db.QueryFirstOrDefault<string>("SELECT TOP 1 DEFAULT_TEXT_REVISION_NOTE_FIRST_REVISION FROM DOC_PARAMETRI");
    }

    /// <summary>
    /// Tipo di documento da estensione file.
    /// Match per ESTENSIONE (case-insensitive, escluse le righe con id non positivo); se non trovato → default dai parametri.
    /// Ritorna anche descrizione/prefisso/codice-obbligatorio del tipo.
    /// </summary>
    public DocTipoDaEstensione TipoDaEstensione(string estensione)
    {
        using IDbConnection db = _db.Create();
        // The connection is opened once so that the up-to-three queries below share it.
        db.Open();
        // Example: ".DOCX" becomes "docx" to match LOWER(ESTENSIONE). A null extension becomes an
        // empty string.
        var ext = (estensione ?? "").TrimStart('.').ToLowerInvariant();
        // Fallback chain: a type mapped to the extension with a positive id, then
        // ID_TIPO_DOC_DEFAULT from the parameters, then 0. An id with no type row leaves
        // description and prefix null and the code-required flag false.
        int id = db.QueryFirstOrDefault<int?>("SELECT TOP 1 ID_TIPO_DOCUMENTO FROM DOC_TIPI_FILE WHERE LOWER(ESTENSIONE) = @ext AND ID_TIPO_DOCUMENTO > 0", new { ext })
                 ?? db.ExecuteScalar<int?>("SELECT TOP 1 ID_TIPO_DOC_DEFAULT FROM DOC_PARAMETRI") ?? 0;
        var t = db.QueryFirstOrDefault<TipoDaExtRow>(@"
            SELECT DESCR_TIPO_DOCUMENTO AS Descrizione, CODICE_PREFISSO AS CodicePrefisso, CODICE_OBBLIGATORIO AS CodiceObbligatorio
            FROM DOC_TIPI_DOCUMENTO WHERE ID_TIPO_DOCUMENTO = @t", new { t = id });
        return new DocTipoDaEstensione(id, t?.Descrizione, t?.CodicePrefisso, t?.CodiceObbligatorio == "Y");
    }

    public List<DocTipoDocumento> TipiDocumento()
    {
        using IDbConnection db = _db.Create();
        return db.Query<DocTipoDocumento>(TipiDocumentoSql).ToList();
    }

    /// <summary>
    /// A null result means no access (neither admin nor an L or M flag on the folder). An empty
    /// list means access but no rules. Destinations are loaded with one query per rule, and only
    /// for rules with a positive IdLista.
    /// </summary>
    public List<DocAutoDistribRule>? AutoDistribuzione(int idCartella, int userId, bool isAdmin)
    {
        using IDbConnection db = _db.Create();
        if (!(isAdmin || db.ExecuteScalar<int>(@"SELECT CASE WHEN EXISTS (SELECT 1 FROM DOC_PERMESSI DP
                  WHERE DP.ID_CARTELLA = @idCartella AND DP.ID_UTENTE = @userId AND (DP.L = 'Y' OR DP.M = 'Y'))
                THEN 1 ELSE 0 END", new { idCartella, userId }) == 1)) return null;
        var rules = db.Query<AutoDistribRuleRow>(AutoDistribRulesSql, new { idCartella }).ToList();
        var result = new List<DocAutoDistribRule>();
        foreach (var rule in rules)
        {
            var destinations = rule.IdLista > 0
                ? db.Query<DocAutoDistribDest>(AutoDistribDestSql, new { idLista = rule.IdLista }).ToList()
                : new List<DocAutoDistribDest>();
            result.Add(new(rule.Id, rule.IdLista, rule.Lista, rule.Attiva, rule.Propaga, rule.InviaMessaggio, rule.Note, destinations));
        }
        return result;
    }

    public List<DocListaLookup> ListeDistribuzione()
    {
        using IDbConnection db = _db.Create();
        return db.Query<DocListaLookup>("SELECT ID_LISTA_DISTRIB AS Id, DESCR_LISTA_DISTRIB AS Descrizione FROM DOC_LISTE_DISTRIB_TESTATA ORDER BY DESCR_LISTA_DISTRIB").ToList();
    }

    /// <summary>
    /// Replaces the folder's whole auto-distribution set. The steps are: lock and check the folder
    /// row, check CanAdminFolder, validate every list id, check the version, delete rows not in the
    /// input, then upsert each list. Any failed step rolls back everything, so nothing is written
    /// partially.
    /// </summary>
    public DocAutoDistribResult SaveAutoDistribuzione(int idCartella, DocAutoDistribSaveInput input, int userId, bool isAdmin, string expectedVersion = null)
    {
        using IDbConnection conn = _db.Create(); conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM DOC_CARTELLE WITH (UPDLOCK, HOLDLOCK) WHERE ID_CARTELLA = @idCartella", new { idCartella }, tx) == 0)
        { tx.Rollback(); return new(DocAutoDistribStatus.NotFound); }
        if (!CanAdminFolder(conn, tx, idCartella, userId, isAdmin))
        { tx.Rollback(); return new(DocAutoDistribStatus.Forbidden); }
        var desired = input.Liste ?? new List<DocAutoDistribListSel>();
        foreach (var lista in desired)
        {
            // Ids of zero or less are rejected without querying.
            if (lista.IdLista <= 0 || conn.ExecuteScalar<int>("SELECT COUNT(*) FROM DOC_LISTE_DISTRIB_TESTATA WHERE ID_LISTA_DISTRIB = @idLista", new { idLista = lista.IdLista }, tx) == 0)
            { tx.Rollback(); return new(DocAutoDistribStatus.InvalidLista); }
        }
        // The concurrency check runs after validation and before any write, comparing the current
        // version of the folder's rules with expectedVersion. The message text is meant for the
        // user.
        DataVersion.Check(conn, tx, AutoDistribuzioneVersionSql, new { id = idCartella }, expectedVersion,
            "La distribuzione automatica della cartella è stata modificata da un altro utente: ricarica la scheda.");
        var distinctIds = desired.Select(d => d.IdLista).Distinct().ToList();
        // Example: input lists [3,5,3] give distinct ids [3,5], so rows for any other list are
        // deleted. Dapper expands the list into IN (...), and an empty list would produce invalid
        // SQL, so {0} stands in; with only positive ids stored, this deletes every row of the
        // folder.
        conn.Execute("DELETE FROM DOC_AUTO_DISTRIBUTION WHERE ID_CARTELLA = @idCartella AND ID_LISTA_DISTRIB NOT IN @keepListIds", new { idCartella, keepListIds = distinctIds.Count > 0 ? distinctIds : new List<int> { 0 } }, tx);
        // ATTIVA and NOTES are the same for every list; only SEND_MESSAGE differs per list, and
        // PROPAGATE_TO_CHILDREN is always written as 'N'. A list id repeated in the input updates
        // the same row again, so its last InviaMessaggio wins.
        var attiva = YN(input.Attiva);
        var note = input.Note ?? "";
        foreach (var lista in desired)
        {
            var p = new { idCartella, lista.IdLista, attiva, note, sendMsg = YN(lista.InviaMessaggio) };
            conn.Execute(@"
                IF EXISTS (SELECT 1 FROM DOC_AUTO_DISTRIBUTION WHERE ID_CARTELLA=@idCartella AND ID_LISTA_DISTRIB=@IdLista)
                    UPDATE DOC_AUTO_DISTRIBUTION
                       SET ATTIVA=@attiva, PROPAGATE_TO_CHILDREN='N', SEND_MESSAGE=@sendMsg, NOTES=@note
                     WHERE ID_CARTELLA=@idCartella AND ID_LISTA_DISTRIB=@IdLista
                ELSE
                    INSERT INTO DOC_AUTO_DISTRIBUTION
                       (ID_CARTELLA, ID_LISTA_DISTRIB, ATTIVA, PROPAGATE_TO_CHILDREN, NOTES, SEND_MESSAGE)
                    VALUES (@idCartella, @IdLista, @attiva, 'N', @note, @sendMsg)", p, tx);
        }
        // The version is read inside the transaction after the writes, so the returned token
        // matches the committed state.
        string newVersion = DataVersion.Read(conn, tx, AutoDistribuzioneVersionSql, new { id = idCartella });
        tx.Commit(); return new(DocAutoDistribStatus.Success) { Version = newVersion };
    }

    /// <summary>
    /// Reads the current version outside any transaction, through _db.
    /// </summary>
    public string? AutoDistribuzioneVersion(int idCartella)
        => DataVersion.Read(_db, AutoDistribuzioneVersionSql, new { id = idCartella });

    /// <summary>
    /// Only active users linked to an employee record are returned; the INNER JOIN drops users
    /// without PER_ANAGRAFICA, while the department stays optional.
    /// </summary>
    public List<DocDistribRapidaUser> DistribRapidaUtenti()
    {
        using IDbConnection db = _db.Create();
        return db.Query<DocDistribRapidaUser>(@"
            SELECT NU.ID_UTENTE AS IdUtente, NU.DESCR_UTENTE AS DescrUtente, NR.DESCR_REPARTO AS DescrReparto,
                   PA.ID_DIPENDENTE AS IdDipendente
            FROM NGT_UTENTI NU
              LEFT JOIN NGT_REPARTI NR ON NR.ID_REPARTO = NU.ID_REPARTO
              INNER JOIN PER_ANAGRAFICA PA ON PA.ID_UTENTE = NU.ID_UTENTE
            WHERE NU.ATTIVO = 'Y' AND PA.ID_DIPENDENTE IS NOT NULL
            ORDER BY NU.DESCR_UTENTE").ToList();
    }

    /// <summary>
    /// Returns all users, active ones first and then by name.
    /// </summary>
    public List<DocUtenteLookup> Utenti()
    {
        using IDbConnection db = _db.Create();
        return db.Query<DocUtenteLookup>(@"
            SELECT ID_UTENTE AS IdUtente, DESCR_UTENTE AS DescrUtente
            FROM NGT_UTENTI
            ORDER BY CASE WHEN ATTIVO = 'Y' THEN 0 ELSE 1 END, DESCR_UTENTE").ToList();
    }

    /// <summary>
    /// With includeSub, the recursive CTE collects the folder and every descendant through
    /// ID_PADRE; without it, only the folder itself is counted. COUNT(DISTINCT) counts a document
    /// with several approved revisions once.
    /// </summary>
    private static string DistribRapidaDocCountSql(bool includeSub) => includeSub ? @"
        WITH SUB (ID_CARTELLA) AS (
            SELECT ID_CARTELLA FROM DOC_CARTELLE WHERE ID_CARTELLA = @idCartella
            UNION ALL
            SELECT DC.ID_CARTELLA FROM DOC_CARTELLE DC INNER JOIN SUB ON DC.ID_PADRE = SUB.ID_CARTELLA)
        SELECT COUNT(DISTINCT DR.ID_DOCUMENTO)
        FROM DOC_REVISIONI DR
          INNER JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO = DR.ID_DOCUMENTO
          INNER JOIN SUB ON SUB.ID_CARTELLA = DD.ID_CARTELLA
        WHERE DR.DATA_APPROVAZIONE IS NOT NULL" : @"
        SELECT COUNT(DISTINCT DR.ID_DOCUMENTO)
        FROM DOC_REVISIONI DR
          INNER JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO = DR.ID_DOCUMENTO
        WHERE DD.ID_CARTELLA = @idCartella AND DR.DATA_APPROVAZIONE IS NOT NULL";
}
