/*
 * Prepares, stores and sends the recipient lists for distributing an approved document revision.
 * Seeding builds a proposed list from nothing, the previous revision's distributions, the document
 * type's default list or an explicit list. It drops internal employees the visibility filter
 * hides, and fixes copies and modes. The insert helpers run on the caller's connection and
 * transaction, so they commit or roll back with the surrounding write. Sending locks the
 * distribution row in a serializable transaction, checks permission and state, writes one message
 * per eligible internal recipient, then marks the distribution as distributed.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Syrilio.Config;
using Syrilio.Common;
using Syrilio.Common.Visibility;

namespace Syrilio.Documenti.Archivio;

public sealed partial class DocArchivioRepository
{
    public string DistribuzioneDraftVersion(int idDistribuzione) => DataVersion.Read(_db, DistribuzioneDraftVersionSql, new { id = idDistribuzione });

    /// <summary>
    /// The id comes from the sequence inside the same transaction, so a rollback discards the row
    /// with the rest of the write. The mode defaults to M when null and is trimmed and upper-cased
    /// but not validated, so " e " is stored as "E". A null note becomes an empty string.
    /// </summary>
    private static void InsertDistributionRecipient(IDbConnection conn, IDbTransaction tx, int idDistribuzione, DocDistribuzioneInternoInput r)
    {
        var id = Sequences.NextId(conn, tx, "DOCN_ID_LISTA_DISTRIBUZIONE");
        conn.Execute("""
            INSERT INTO DOC_LISTE_DISTRIBUZIONE
            (ID_LISTA,ID_DISTRIBUZIONE,ID_DIPENDENTE,TIPO_DISTRIBUZIONE,NRO_COPIE,NOTE)
            VALUES(@idLista,@idDistribuzione,@IdDipendente,@tipo,@NroCopie,@Note)
            """, new { idLista = id, idDistribuzione, r.IdDipendente, tipo = (r.TipoDistribuzione ?? "M").Trim().ToUpperInvariant(), r.NroCopie, Note = (r.Note ?? "").Trim() }, tx);
    }

    /// <summary>
    /// Mirrors the internal insert but fills account and optional contact instead of employee, with
    /// E as the default mode.
    /// </summary>
    private static void InsertDistributionRecipient(IDbConnection conn, IDbTransaction tx, int idDistribuzione, DocDistribuzioneEsternoInput r)
    {
        var id = Sequences.NextId(conn, tx, "DOCN_ID_LISTA_DISTRIBUZIONE");
        conn.Execute("""
            INSERT INTO DOC_LISTE_DISTRIBUZIONE
            (ID_LISTA,ID_DISTRIBUZIONE,ID_CONTO,ID_CONTATTO,TIPO_DISTRIBUZIONE,NRO_COPIE,NOTE)
            VALUES(@idLista,@idDistribuzione,@IdConto,@IdContatto,@tipo,@NroCopie,@Note)
            """, new { idLista = id, idDistribuzione, r.IdConto, r.IdContatto, tipo = (r.TipoDistribuzione ?? "E").Trim().ToUpperInvariant(), r.NroCopie, Note = (r.Note ?? "").Trim() }, tx);
    }

    /// <summary>
    /// Concatenates the picker scope and module visibility fragments for alias PA; the result is
    /// appended after an AND, so both fragments must read correctly in that position.
    /// </summary>
    private static string InternalRecipientWhere(VisibilityContext visibility)
        => PickerScope.Where(7, "PA") + ModuleVisibility.AndWhere(7, "PA", visibility);

    /// <summary>
    /// True only when the single id survives the visibility query; an unknown or hidden employee
    /// gives false.
    /// </summary>
    private static bool CanSelectInternalRecipient(IDbConnection conn, IDbTransaction? tx, int idDipendente,
                                                   VisibilityContext visibility)
        => SelectableInternalRecipients(conn, tx, new[] { idDipendente }, visibility).Count == 1;

    private static HashSet<int> SelectableInternalRecipients(IDbConnection conn, IDbTransaction? tx,
                                                             IReadOnlyCollection<int> idDipendenti,
                                                             VisibilityContext visibility)
    {
        // An empty input returns an empty set without a database round trip.
        if (idDipendenti.Count == 0) return [];
        // Dapper expands IN @idDipendenti to one parameter per id, and ParametersWith merges that
        // list with the parameters the visibility fragments need. ToHashSet removes duplicates.
        return conn.Query<int>(
                "SELECT PA.ID_DIPENDENTE FROM PER_ANAGRAFICA PA WHERE PA.ID_DIPENDENTE IN @idDipendenti AND "
                + InternalRecipientWhere(visibility), visibility.ParametersWith(new { idDipendenti }), tx).ToHashSet();
    }

    /// <summary>
    /// Returns NotFound, Forbidden or WrongState before any list is read, and Success with the seed
    /// otherwise. Nothing is written.
    /// </summary>
    public DocDistribuzioneSeedResult DistribuzioneSeed(int idRevisione, string origine, int? idLista, int userId, bool isAdmin, VisibilityContext visibility)
    {
        using var conn = _db.Create();
        // CanSend is true for admins or when the user has a DOC_PERMESSI row on the document's
        // folder with D='Y'.
        var rev = conn.QuerySingleOrDefault<(int IdDocumento, int NroRevisione, int? IdLista, DateTime? Approvata, DateTime? Conservata, bool CanSend)>("""
            SELECT DR.ID_DOCUMENTO AS IdDocumento, DR.NRO_REVISIONE AS NroRevisione,
                   DTD.ID_LISTA_DISTRIB AS IdLista, DR.DATA_APPROVAZIONE AS Approvata,
                   DR.DATA_CONSERVAZIONE AS Conservata,
                   CAST(CASE WHEN @isAdmin=1 OR EXISTS (SELECT 1 FROM DOC_PERMESSI P
                     WHERE P.ID_CARTELLA=DD.ID_CARTELLA AND P.ID_UTENTE=@userId AND P.D='Y')
                     THEN 1 ELSE 0 END AS bit) AS CanSend
            FROM DOC_REVISIONI DR INNER JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO=DR.ID_DOCUMENTO
              INNER JOIN DOC_TIPI_DOCUMENTO DTD ON DTD.ID_TIPO_DOCUMENTO=DD.ID_TIPO_DOCUMENTO
            WHERE DR.ID_REVISIONE=@idRevisione
            """, new { idRevisione, userId, isAdmin = isAdmin ? 1 : 0 });
        // QuerySingleOrDefault of a value tuple yields the all-default tuple when no row matches,
        // so every field at its default is read as a missing revision.
        if (rev.IdDocumento == 0 && rev.NroRevisione == 0 && rev.IdLista is null && rev.Approvata is null
            && rev.Conservata is null && !rev.CanSend)
            return new DocDistribuzioneSeedResult(DocDistribuzioneWriteStatus.NotFound, null);
        if (!rev.CanSend)
            return new DocDistribuzioneSeedResult(DocDistribuzioneWriteStatus.Forbidden, null);
        // Seeding requires an approved revision that has not been conserved.
        if (rev.Approvata is null || rev.Conservata is not null)
            return new DocDistribuzioneSeedResult(DocDistribuzioneWriteStatus.WrongState, null);

        // The origin is compared case-insensitively. Any value other than libera, precedente or
        // predefinita falls to the explicit idLista branch.
        var normalized = (origine ?? "").Trim().ToLowerInvariant();
        IEnumerable<DistribuzioneSeedRow> rows;
        if (normalized == "libera")
        {
            rows = [];
        }
        else if (normalized == "precedente")
        {
            // Reads every distribution of revision N-1 of the same document, so a recipient sent
            // to twice appears twice. For revision 1 this looks for revision 0. Employees with
            // STATO '2' and accounts with STATO_CONTO 'C' are excluded; a null STATO or
            // STATO_CONTO counts as kept.
            rows = conn.Query<DistribuzioneSeedRow>("""
                SELECT L.ID_DIPENDENTE AS IdDipendente, L.ID_CONTO AS IdConto, L.ID_CONTATTO AS IdContatto,
                       L.TIPO_DISTRIBUZIONE AS TipoDistribuzione, ISNULL(L.NRO_COPIE,1) AS NroCopie, L.NOTE AS Note
                FROM DOC_LISTE_DISTRIBUZIONE L
                INNER JOIN DOC_DISTRIBUZIONE Z ON Z.ID_DISTRIBUZIONE=L.ID_DISTRIBUZIONE
                INNER JOIN DOC_REVISIONI R ON R.ID_REVISIONE=Z.ID_REVISIONE
                WHERE R.ID_DOCUMENTO=@IdDocumento AND R.NRO_REVISIONE=@NroRevisione-1
                  AND (L.ID_DIPENDENTE IS NULL OR EXISTS (SELECT 1 FROM PER_ANAGRAFICA P WHERE P.ID_DIPENDENTE=L.ID_DIPENDENTE AND ISNULL(P.STATO,'1')<>'2'))
                  AND (L.ID_CONTO IS NULL OR EXISTS (SELECT 1 FROM GCF_ANAGRAFICA G WHERE G.ID_CONTO=L.ID_CONTO AND ISNULL(G.STATO_CONTO,'A')<>'C'))
                """, new { rev.IdDocumento, rev.NroRevisione });
        }
        else
        {
            // Example: predefinita on a document type with no default list gives a null listId and
            // returns NotFound, as does a list id with no header row.
            var listId = normalized == "predefinita" ? rev.IdLista : idLista;
            if (listId is null or <= 0 || conn.ExecuteScalar<int>(
                    "SELECT COUNT(*) FROM DOC_LISTE_DISTRIB_TESTATA WHERE ID_LISTA_DISTRIB=@listId",
                    new { listId }) == 0)
                return new DocDistribuzioneSeedResult(DocDistribuzioneWriteStatus.NotFound, null);
            rows = conn.Query<DistribuzioneSeedRow>("""
                SELECT ID_DIPENDENTE AS IdDipendente, ID_CONTO AS IdConto, ID_CONTATTO AS IdContatto,
                       TIPO_DISTRIBUZIONE AS TipoDistribuzione, ISNULL(NRO_COPIE,1) AS NroCopie, NOTE AS Note
                FROM DOC_LISTE_DISTRIB_RIGHE WHERE ID_LISTA_DISTRIB=@listId
                """, new { listId });
        }

        var sourceRows = rows.ToList();
        // Only positive, distinct employee ids are checked, in one query. Rows whose employee is
        // hidden are dropped silently rather than reported.
        var selectable = SelectableInternalRecipients(conn, null, sourceRows.Where(r => r.IdDipendente is > 0).Select(r => r.IdDipendente!.Value).Distinct().ToList(), visibility);
        // Copies are clamped, so 0 becomes 1 and 1500 becomes 999, and the mode is forced into the
        // internal set.
        var internalRows = sourceRows.Where(r => r.IdDipendente is > 0 && selectable.Contains(r.IdDipendente.Value))
            .Select(r => new DocDistribuzioneInternoInput(
                r.IdDipendente!.Value,
                NormalizeDistributionMode(r.TipoDistribuzione, true),
                Math.Clamp(r.NroCopie, 1, 999), r.Note))
            .ToList();
        // External rows are not visibility-filtered. A source row carrying both an employee and an
        // account yields one entry in each list.
        var externalRows = sourceRows.Where(r => r.IdConto is > 0)
            .Select(r => new DocDistribuzioneEsternoInput(
                r.IdConto!.Value, r.IdContatto, NormalizeDistributionMode(r.TipoDistribuzione, false),
                Math.Clamp(r.NroCopie, 1, 999), r.Note))
            .ToList();
        // The message text is built on the same connection with no transaction.
        return new DocDistribuzioneSeedResult(DocDistribuzioneWriteStatus.Success,
            new DocDistribuzioneSeed(CreateDistributionText(conn, null, idRevisione), internalRows, externalRows));
    }

    /// <summary>
    /// Substitutes each placeholder in the DEFAULT_DISTRIBUTION_MESSAGE template. QuerySingle
    /// throws if the revision does not exist. A missing template gives an empty text.
    /// </summary>
    private static string CreateDistributionText(IDbConnection conn, IDbTransaction? tx, int idRevisione)
    {
        var row = conn.QuerySingle<(int IdCartella, int NroRevisione, string Codice, string Descrizione, DateTime? DataApprovazione, string Note)>("""
            SELECT DD.ID_CARTELLA AS IdCartella, DR.NRO_REVISIONE AS NroRevisione,
                   DD.COD_DOCUMENTO AS Codice, DD.DESCR_DOCUMENTO AS Descrizione,
                   DR.DATA_APPROVAZIONE AS DataApprovazione, DR.NOTE AS Note
            FROM DOC_REVISIONI DR INNER JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO=DR.ID_DOCUMENTO
            WHERE DR.ID_REVISIONE=@idRevisione
            """, new { idRevisione }, tx);
        var template = conn.ExecuteScalar<string?>("SELECT TOP 1 DEFAULT_DISTRIBUTION_MESSAGE FROM DOC_PARAMETRI", null, tx) ?? "";
        var path = conn.ExecuteScalar<string>("SELECT dbo.sf_CreaPathCartella(@idCartella)", new { row.IdCartella }, tx) ?? "";
        // The revision number is padded to two digits, so 3 becomes "03". A null approval date or
        // note replaces its placeholder with nothing.
        return template.Replace("<CARTELLA>", path).Replace("<COD>", row.Codice ?? "")
            .Replace("<DOCUMENTO>", row.Descrizione ?? "").Replace("<REV>", row.NroRevisione.ToString("00"))
            .Replace("<DATA_APPROVAZIONE>", row.DataApprovazione?.ToItalianDate() ?? "")
            .Replace("<NOTE>", row.Note ?? "");
    }

    /// <summary>
    /// Internal recipients accept M, E or C, and external ones E or C. Anything else falls back to
    /// M or E. Example: an external "m" becomes "E", and an internal "x" becomes "M".
    /// </summary>
    private static string NormalizeDistributionMode(string? mode, bool internalRecipient)
    {
        var value = (mode ?? "").Trim().ToUpperInvariant();
        return internalRecipient && value is "M" or "E" or "C" ? value
            : !internalRecipient && value is "E" or "C" ? value
            : internalRecipient ? "M" : "E";
    }

    /// <summary>
    /// Lists each account the user may view, or every account for a clifor admin, once with null
    /// contact columns and then once per active contact. SQL Server sorts nulls first, so each
    /// account's own row precedes its contacts.
    /// </summary>
    public List<DocDistribuzioneEsternoLookup> DistribuzioneDestinatariEsterni(int userId, bool isCliforAdmin)
    {
        using var conn = _db.Create();
        return conn.Query<DocDistribuzioneEsternoLookup>("""
            ;WITH Accounts AS (
              SELECT GA.ID_CONTO, GA.COD_CONTO, GA.RAGIONE_SOCIALE, GA.E_MAIL
              FROM GCF_ANAGRAFICA GA
              WHERE (@admin=1 OR EXISTS (SELECT 1 FROM GCF_TIPI_RUOLI R
                     WHERE R.ID_TIPI_CLIFOR=GA.ID_TIPO_CONTO AND R.ID_UTENTE=@userId AND R.VISUALIZZA='Y'))
            )
            SELECT A.ID_CONTO AS IdConto, A.COD_CONTO AS Codice, A.RAGIONE_SOCIALE AS RagioneSociale,
                   A.E_MAIL AS EmailConto, CAST(NULL AS int) AS IdContatto,
                   CAST(NULL AS nvarchar(201)) AS Contatto, CAST(NULL AS nvarchar(120)) AS EmailContatto
            FROM Accounts A
            UNION ALL
            SELECT A.ID_CONTO, A.COD_CONTO, A.RAGIONE_SOCIALE, A.E_MAIL, GC.ID_CONTATTO,
                   LTRIM(RTRIM(ISNULL(GC.COGNOME,'')+' '+ISNULL(GC.NOME,''))), GC.E_MAIL
            FROM Accounts A INNER JOIN GCF_CONTATTI GC ON GC.ID_CONTO=A.ID_CONTO
            WHERE ISNULL(GC.ATTIVO,'Y')='Y'
            ORDER BY RagioneSociale, IdConto, Contatto
            """, new { userId, admin = isCliforAdmin ? 1 : 0 }).ToList();
    }

    /// <summary>
    /// Returns NotFound, Forbidden or WrongState with the transaction rolled back, or Success after
    /// commit.
    /// </summary>
    public DocDistribuzioneWriteStatus SendDistribuzione(int idDistribuzione, DateTime dataDistribuzione, int userId, bool isAdmin)
    {
        using var conn = _db.Create();
        conn.Open();
        // Serializable isolation plus UPDLOCK,HOLDLOCK on the distribution row serialize
        // concurrent sends. The second caller waits, then sees DISTRIBUITA = 'Y' and gets
        // WrongState.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        var target = conn.QuerySingleOrDefault<DistribuzioneSendTarget>("""
            SELECT DZ.DISTRIBUITA AS Distribuita, DR.DATA_CONSERVAZIONE AS Conservata,
                   DR.ID_REVISIONE AS IdRevisione, DR.NRO_REVISIONE AS NroRevisione,
                   DD.COD_DOCUMENTO AS Codice, DD.DESCR_DOCUMENTO AS Descrizione,
                   DZ.NOTE AS NoteDistribuzione,
                   CAST(CASE WHEN DTD.CONFERMA_NOTIFICA='Y' THEN 1 ELSE 0 END AS bit) AS ConfermaNotifica,
                   COALESCE(DR.ID_FILE_ALT, DR.ID_DOC_TAGS, DR.ID_DOC_FILE) AS IdFile,
                   CAST(CASE WHEN @isAdmin=1 OR EXISTS (SELECT 1 FROM DOC_PERMESSI P
                     WHERE P.ID_CARTELLA=DD.ID_CARTELLA AND P.ID_UTENTE=@userId AND P.D='Y')
                     THEN 1 ELSE 0 END AS bit) AS CanSend
            FROM DOC_DISTRIBUZIONE DZ WITH (UPDLOCK,HOLDLOCK)
            JOIN DOC_REVISIONI DR ON DR.ID_REVISIONE=DZ.ID_REVISIONE
            JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO=DR.ID_DOCUMENTO
            JOIN DOC_TIPI_DOCUMENTO DTD ON DTD.ID_TIPO_DOCUMENTO=DD.ID_TIPO_DOCUMENTO
            WHERE DZ.ID_DISTRIBUZIONE=@idDistribuzione
            """, new { idDistribuzione, userId, isAdmin = isAdmin ? 1 : 0 }, tx);
        if (target is null)
        {
            tx.Rollback();
            return DocDistribuzioneWriteStatus.NotFound;
        }
        if (!target.CanSend)
        {
            tx.Rollback();
            return DocDistribuzioneWriteStatus.Forbidden;
        }
        // Trim lets a space-padded flag still match "Y". A distribution already sent, or whose
        // revision is conserved, cannot be resent.
        if (target.Distribuita.Trim() == "Y" || target.Conservata is not null)
        {
            tx.Rollback();
            return DocDistribuzioneWriteStatus.WrongState;
        }
        // The count includes external rows, so a list with only external recipients passes this
        // check but produces no messages below.
        var recipientCount = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM DOC_LISTE_DISTRIBUZIONE WHERE ID_DISTRIBUZIONE=@idDistribuzione", new { idDistribuzione }, tx);
        if (recipientCount == 0)
        {
            tx.Rollback();
            return DocDistribuzioneWriteStatus.WrongState;
        }
        // Only mail-mode (M) internal recipients whose employee record links to a user account
        // receive a message.
        var recipients = conn.Query<(int IdUtente, string? Note)>("""
            SELECT PA.ID_UTENTE AS IdUtente, DLD.NOTE AS Note
            FROM DOC_LISTE_DISTRIBUZIONE DLD
            JOIN PER_ANAGRAFICA PA ON PA.ID_DIPENDENTE=DLD.ID_DIPENDENTE
            WHERE DLD.ID_DISTRIBUZIONE=@idDistribuzione AND DLD.TIPO_DISTRIBUZIONE='M'
              AND PA.ID_UTENTE IS NOT NULL
            """, new { idDistribuzione }, tx).ToList();
        // Example: code "ABC", description "Manual", revision 3 gives "ABC Manual (Distribuzione
        // Rev. 03)". The subject is cut to 200 characters.
        var subject = $"{(target.Codice ?? "").Trim()} {(target.Descrizione ?? "").Trim()} (Distribuzione Rev. {target.NroRevisione:00})".Trim();
        if (subject.Length > 200) subject = subject[..200];
        foreach (var recipient in recipients)
        {
            // Each recipient gets a separate message, so the per-recipient note can differ.
            var messageId = Sequences.NextId(conn, tx, "MSGN_ID_MESSAGGIO");
            // C# concatenation treats a null note as empty, leaving the body as the distribution
            // note plus a line break.
            var body = target.NoteDistribuzione + "\r\n" + recipient.Note;
            conn.Execute("""
                INSERT INTO MSG_MESSAGGI (ID_MESSAGGIO, OGGETTO, TESTO, ID_UTENTE, DATA_MESSAGGIO, ELIMINATO,
                                          RICHIEDI_CONFERMA, ID_FILE_DOC, ID_ORIGINE_DOC)
                VALUES (@idMsg,@subject,@body,@userId,GETDATE(),'N',@confirm,@idFile,0)
                """, new { idMsg = messageId, subject, body, userId,
                    confirm = target.ConfermaNotifica ? "Y" : "N", idFile = target.IdFile ?? 0 }, tx);
            conn.Execute("""
                INSERT INTO MSG_DESTINATARI (ID_MESSAGGIO,ID_UTENTE,ELIMINATO,NOTIFICATO,LETTO,APERTO)
                VALUES (@idMsg,@recipientId,'N','N','N','N')
                """, new { idMsg = messageId, recipientId = recipient.IdUtente }, tx);
            // Links the message to the revision id so the recipient can reach the document.
            var linkId = Sequences.NextId(conn, tx, "MSGN_ID_MSG_LINK");
            conn.Execute("""
                INSERT INTO MSG_LINK (ID_LINK,ID_MESSAGIO,KORD_APP,ID_ITEM)
                           VALUES (@idLink,@idMsg,12,@idRevisione)
                """, new { idLink = linkId, idMsg = messageId, target.IdRevisione }, tx);
        }
        // Only the date part is stored, and the sending user is recorded as distributor.
        conn.Execute("""
            UPDATE DOC_DISTRIBUZIONE SET DISTRIBUITA='Y', DATA_DISTRIBUZIONE=@dataDistribuzione,
                       ID_DISTRIBUTORE=@userId WHERE ID_DISTRIBUZIONE=@idDistribuzione
            """, new { idDistribuzione, dataDistribuzione = dataDistribuzione.Date, userId }, tx);
        // Commit releases the row locks taken on the distribution.
        tx.Commit();
        return DocDistribuzioneWriteStatus.Success;
    }
}
