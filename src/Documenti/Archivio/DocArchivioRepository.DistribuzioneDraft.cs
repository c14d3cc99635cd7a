/*
 * Creates and edits draft distributions of a document revision, meaning a header row in
 * DOC_DISTRIBUZIONE plus recipient rows in DOC_LISTE_DISTRIBUZIONE, and loads a draft back as
 * editable input. Both writers run in one serializable transaction that locks the target row, then
 * check in this order: existence, folder 'D' permission (or admin), state, and each recipient.
 * They write only once every check has passed. DistribuzioneDraft returns rows in the same input
 * types that UpdateDistribuzioneDraft accepts, so a loaded draft can be edited and sent back. The
 * update path also checks a data version, so a stale edit cannot overwrite newer recipients.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;

namespace Syrilio.Documenti.Archivio {
  public sealed partial class DocArchivioRepository {
    /// <summary>
    /// Creates a new, not yet sent distribution for a revision. On success it returns the new id;
    /// on any failed check it returns a status with id 0 and writes nothing.
    /// </summary>
    public DocDistribuzioneWriteResult CreateDistribuzioneLibera(int idRevisione, DocDistribuzioneCreateInput input, int userId, bool isAdmin, Syrilio.Common.Visibility.VisibilityContext visibility) {
      using (var conn = _db.Create()) {
        conn.Open();
        // Serializable isolation, together with UPDLOCK/HOLDLOCK on the revision, keeps the
        // revision's approval and conservation state from changing between the checks and the
        // inserts.
        using (var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable)) {
          // CanSend is computed in SQL: admins always pass; other users need a DOC_PERMESSI row
          // with D='Y' on the document's folder.
          var target = conn.QuerySingleOrDefault<DistribuzioneWriteTarget>(@"
            SELECT DR.ID_REVISIONE AS IdRevisione, DR.DATA_APPROVAZIONE AS DataApprovazione,
                   DR.DATA_CONSERVAZIONE AS DataConservazione,
                   CAST(CASE WHEN @isAdmin=1 OR EXISTS (
                     SELECT 1 FROM DOC_PERMESSI DP
                     WHERE DP.ID_CARTELLA=DD.ID_CARTELLA AND DP.ID_UTENTE=@userId
                       AND DP.D='Y') THEN 1 ELSE 0 END AS bit) AS CanSend
            FROM DOC_REVISIONI DR WITH (UPDLOCK, HOLDLOCK)
              INNER JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO=DR.ID_DOCUMENTO
            WHERE DR.ID_REVISIONE=@idRevisione",
            new { idRevisione, userId, isAdmin = isAdmin ? 1 : 0 }, transaction: tx);
          // No row means the revision id does not exist, so the result is reported before any
          // permission check.
          if (target == null) { tx.Rollback(); return new DocDistribuzioneWriteResult(DocDistribuzioneWriteStatus.NotFound, 0); }
          if (!target.CanSend) { tx.Rollback(); return new DocDistribuzioneWriteResult(DocDistribuzioneWriteStatus.Forbidden, 0); }
          // Only an approved revision (DATA_APPROVAZIONE set) that is not yet conserved
          // (DATA_CONSERVAZIONE null) can get a new distribution.
          if (target.DataApprovazione == null || target.DataConservazione != null) { tx.Rollback(); return new DocDistribuzioneWriteResult(DocDistribuzioneWriteStatus.WrongState, 0); }
          // Ids of 0 or less are dropped, and duplicates keep the first entry. For example,
          // [{5,M},{5,E},{0,C}] becomes [{5,M}].
          var interni = (input.Interni ?? new List<DocDistribuzioneInternoInput>()).Where(r => r.IdDipendente > 0).GroupBy(r => r.IdDipendente).Select(g => g.First()).ToList();
          // External recipients are unique per account and contact pair, so one account can appear
          // once with no contact and once per distinct contact.
          var esterni = (input.Esterni ?? new List<DocDistribuzioneEsternoInput>()).Where(r => r.IdConto > 0).GroupBy(r => new { r.IdConto, r.IdContatto }).Select(g => g.First()).ToList();
          if (interni.Count == 0 && esterni.Count == 0) { tx.Rollback(); return new DocDistribuzioneWriteResult(DocDistribuzioneWriteStatus.NoRecipients, 0); }
          foreach (var r in interni) {
            // The type defaults to "M" and is compared trimmed and upper-cased, so " e " is
            // treated as "E".
            var tipo = (r.TipoDistribuzione ?? "M").Trim().ToUpperInvariant();
                // An email address is required only for type "E". The employee must have exactly
                // one row with a non-blank E_MAIL.
                var hasMail = tipo != "E" || conn.ExecuteScalar<int>(@"
                SELECT COUNT(*) FROM PER_ANAGRAFICA
                WHERE ID_DIPENDENTE=@id AND ISNULL(LTRIM(RTRIM(E_MAIL)),'')<>''", new { id = r.IdDipendente }, tx) == 1;
            // A single bad recipient rolls back the whole request. Internal recipients must also
            // pass the visibility rule for the caller.
            if (!(tipo == "M" || tipo == "E" || tipo == "C") || r.NroCopie < 1 || r.NroCopie > 999 || !hasMail || !CanSelectInternalRecipient(conn, tx, r.IdDipendente, visibility)) { tx.Rollback(); return new DocDistribuzioneWriteResult(DocDistribuzioneWriteStatus.InvalidRecipient, 0); }
          }
          foreach (var r in esterni) {
            // For external recipients the type defaults to "E", and "M" is not accepted.
            var tipo = (r.TipoDistribuzione ?? "E").Trim().ToUpperInvariant();
            var account = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM GCF_ANAGRAFICA WHERE ID_CONTO=@id", new { id = r.IdConto }, tx) == 1;
            // A contact, when given, must belong to the same account. A null contact skips this
            // check.
            var contact = r.IdContatto == null || conn.ExecuteScalar<int>("SELECT COUNT(*) FROM GCF_CONTATTI WHERE ID_CONTATTO=@contact AND ID_CONTO=@account", new { contact = r.IdContatto, account = r.IdConto }, tx) == 1;
            // The address used is the contact's trimmed E_MAIL, or the account's E_MAIL when that
            // is blank. With a null contact the LEFT JOIN matches nothing, so the account address
            // alone decides.
            var hasMail = tipo != "E" || conn.ExecuteScalar<int>(@"
                SELECT COUNT(*) FROM GCF_ANAGRAFICA GA LEFT JOIN GCF_CONTATTI GC ON GC.ID_CONTATTO=@contact
                WHERE GA.ID_CONTO=@account
                  AND ISNULL(LTRIM(RTRIM(COALESCE(NULLIF(LTRIM(RTRIM(GC.E_MAIL)),''),GA.E_MAIL))),'')<>''", new { contact = r.IdContatto, account = r.IdConto }, tx) == 1;
              if (!(tipo == "E" || tipo == "C") || r.NroCopie < 1 || r.NroCopie > 999 || !account || !contact || !hasMail) { tx.Rollback(); return new DocDistribuzioneWriteResult(DocDistribuzioneWriteStatus.InvalidRecipient, 0); }
          }
          // Ids come from named sequences inside the transaction, so a rollback after this point
          // leaves no header row behind.
          var idDistribuzione = Syrilio.Common.Sequences.NextId(conn, tx, "DOCN_ID_DISTRIBUZIONE");
          // A null note is replaced by generated text for the revision. A non-null note is only
          // trimmed, so a blank one is stored empty.
          var note = input.Note == null ? CreateDistributionText(conn, tx, idRevisione) : input.Note.Trim();
          // The draft is stored with DISTRIBUITA 'N' and no distribution date or distributor.
          // Those fields are left empty here.
          conn.Execute(@"
            INSERT INTO DOC_DISTRIBUZIONE
              (ID_DISTRIBUZIONE, ID_REVISIONE, DATA_DISTRIBUZIONE, ID_DISTRIBUTORE, NOTE, DISTRIBUITA)
            VALUES (@idDistribuzione, @idRevisione, NULL, NULL, @note, 'N')",
            new { idDistribuzione, idRevisione, note }, tx);
          // The type is normalized again the same way as during validation, so the stored value
          // matches the one that was checked.
          foreach (var r in interni) {
            var idLista = Syrilio.Common.Sequences.NextId(conn, tx, "DOCN_ID_LISTA_DISTRIBUZIONE");
            conn.Execute(@"
                INSERT INTO DOC_LISTE_DISTRIBUZIONE
                  (ID_LISTA, ID_DISTRIBUZIONE, ID_DIPENDENTE, TIPO_DISTRIBUZIONE, NRO_COPIE, NOTE)
                VALUES (@idLista, @idDistribuzione, @IdDipendente, @tipo, @copie, @note)",
              new { idLista, idDistribuzione, r.IdDipendente, tipo = (r.TipoDistribuzione ?? "M").Trim().ToUpperInvariant(), copie = r.NroCopie, note = (r.Note ?? "").Trim() }, tx);
          }
          foreach (var r in esterni) {
            var idLista = Syrilio.Common.Sequences.NextId(conn, tx, "DOCN_ID_LISTA_DISTRIBUZIONE");
            conn.Execute(@"
                INSERT INTO DOC_LISTE_DISTRIBUZIONE
                  (ID_LISTA, ID_DISTRIBUZIONE, ID_CONTO, ID_CONTATTO, TIPO_DISTRIBUZIONE, NRO_COPIE, NOTE)
                VALUES (@idLista, @idDistribuzione, @IdConto, @IdContatto, @tipo, @copie, @note)",
              new { idLista, idDistribuzione, r.IdConto, r.IdContatto, tipo = (r.TipoDistribuzione ?? "E").Trim().ToUpperInvariant(), copie = r.NroCopie, note = (r.Note ?? "").Trim() }, tx);
          }
          // Commit happens only after all inserts succeed. An exception before this point leaves
          // the transaction uncommitted when it is disposed.
          tx.Commit();
          return new DocDistribuzioneWriteResult(DocDistribuzioneWriteStatus.Success, idDistribuzione);
        }
      }
    }
    /// <summary>
    /// Loads a draft without a transaction. Dapper opens the closed connection itself. The
    /// recipients come back as input objects, with NRO_COPIE defaulted to 1 and clamped to the
    /// range 1–999.
    /// </summary>
    public DocDistribuzioneSeedResult DistribuzioneDraft(int idDistribuzione, int userId, bool isAdmin) {
      using (var conn = _db.Create()) {
        var header = conn.QuerySingleOrDefault<(string Note, string Distribuita, bool CanSend)>(@"
            SELECT DZ.NOTE AS Note, DZ.DISTRIBUITA AS Distribuita,
                   CAST(CASE WHEN @isAdmin=1 OR EXISTS (SELECT 1 FROM DOC_PERMESSI P
                     WHERE P.ID_CARTELLA=DD.ID_CARTELLA AND P.ID_UTENTE=@userId AND P.D='Y')
                     THEN 1 ELSE 0 END AS bit) AS CanSend
            FROM DOC_DISTRIBUZIONE DZ
            JOIN DOC_REVISIONI DR ON DR.ID_REVISIONE=DZ.ID_REVISIONE
            JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO=DR.ID_DOCUMENTO
            WHERE DZ.ID_DISTRIBUZIONE=@idDistribuzione", new { idDistribuzione, userId, isAdmin = isAdmin ? 1 : 0 });
        // When no row exists, QuerySingleOrDefault yields the default tuple (null, null, false),
        // which this test detects.
        if (header.Note == null && header.Distribuita == null && !header.CanSend) return new DocDistribuzioneSeedResult(DocDistribuzioneWriteStatus.NotFound, null);
        if (!header.CanSend) return new DocDistribuzioneSeedResult(DocDistribuzioneWriteStatus.Forbidden, null);
        // A distribution already marked 'Y' is sent and can no longer be loaded as a draft.
        if (header.Distribuita.Trim() == "Y") return new DocDistribuzioneSeedResult(DocDistribuzioneWriteStatus.WrongState, null);
        var rows = conn.Query<DistribuzioneSeedRow>(@"
            SELECT ID_DIPENDENTE AS IdDipendente, ID_CONTO AS IdConto, ID_CONTATTO AS IdContatto,
                   TIPO_DISTRIBUZIONE AS TipoDistribuzione, ISNULL(NRO_COPIE,1) AS NroCopie, NOTE AS Note
            FROM DOC_LISTE_DISTRIBUZIONE WHERE ID_DISTRIBUZIONE=@idDistribuzione", new { idDistribuzione }).ToList();
        // A row is routed to the internal list when ID_DIPENDENTE is positive and to the external
        // list when ID_CONTO is positive. The stored type passes through
        // NormalizeDistributionMode.
        return new DocDistribuzioneSeedResult(DocDistribuzioneWriteStatus.Success, new DocDistribuzioneSeed(header.Note,
          rows.Where(r => r.IdDipendente.HasValue && r.IdDipendente.Value > 0)
            .Select(r => new DocDistribuzioneInternoInput(r.IdDipendente!.Value, NormalizeDistributionMode(r.TipoDistribuzione, true), Math.Clamp(r.NroCopie, 1, 999), r.Note))
            .ToList(),
          rows.Where(r => r.IdConto.HasValue && r.IdConto.Value > 0)
            .Select(r => new DocDistribuzioneEsternoInput(r.IdConto!.Value, r.IdContatto, NormalizeDistributionMode(r.TipoDistribuzione, false), Math.Clamp(r.NroCopie, 1, 999), r.Note))
            .ToList()));
      }
    }
    /// <summary>
    /// Replaces the note and the full recipient list of an unsent draft. When the write succeeds it
    /// returns the new data version.
    /// </summary>
    public DocDistribuzioneWriteResult UpdateDistribuzioneDraft(
        int idDistribuzione,
        DocDistribuzioneCreateInput input,
        int userId,
        bool isAdmin,
        Syrilio.Common.Visibility.VisibilityContext visibility,
        string? expectedVersion = null) {
      using (var conn = _db.Create()) {
        conn.Open();
        // The distribution row is locked until commit, so concurrent updates of the same draft run
        // one after the other.
        using (var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable)) {
          var header = conn.QuerySingleOrDefault<(string Distribuita, DateTime? Conservata, bool CanSend)>(@"
            SELECT DZ.DISTRIBUITA AS Distribuita, DR.DATA_CONSERVAZIONE AS Conservata,
                   CAST(CASE WHEN @isAdmin=1 OR EXISTS (SELECT 1 FROM DOC_PERMESSI P
                     WHERE P.ID_CARTELLA=DD.ID_CARTELLA AND P.ID_UTENTE=@userId AND P.D='Y')
                     THEN 1 ELSE 0 END AS bit) AS CanSend
            FROM DOC_DISTRIBUZIONE DZ WITH (UPDLOCK,HOLDLOCK)
            JOIN DOC_REVISIONI DR ON DR.ID_REVISIONE=DZ.ID_REVISIONE
            JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO=DR.ID_DOCUMENTO
            WHERE DZ.ID_DISTRIBUZIONE=@idDistribuzione", new { idDistribuzione, userId, isAdmin = isAdmin ? 1 : 0 }, tx);
          // The default tuple from a missing row is detected here, the same way as in
          // DistribuzioneDraft.
          if (header.Distribuita == null && header.Conservata == null && !header.CanSend) { tx.Rollback(); return new DocDistribuzioneWriteResult(DocDistribuzioneWriteStatus.NotFound, 0); }
          if (!header.CanSend) { tx.Rollback(); return new DocDistribuzioneWriteResult(DocDistribuzioneWriteStatus.Forbidden, 0); }
          // Unlike creation, approval is not re-checked here. Only the sent flag and the
          // revision's conservation block an edit.
          if (header.Distribuita.Trim() == "Y" || header.Conservata != null) { tx.Rollback(); return new DocDistribuzioneWriteResult(DocDistribuzioneWriteStatus.WrongState, 0); }
          var interni = (input.Interni ?? new List<DocDistribuzioneInternoInput>()).Where(r => r.IdDipendente > 0).GroupBy(r => r.IdDipendente).Select(g => g.First()).ToList();
          var esterni = (input.Esterni ?? new List<DocDistribuzioneEsternoInput>()).Where(r => r.IdConto > 0).GroupBy(r => new { r.IdConto, r.IdContatto }).Select(g => g.First()).ToList();
          if (interni.Count == 0 && esterni.Count == 0) { tx.Rollback(); return new DocDistribuzioneWriteResult(DocDistribuzioneWriteStatus.NoRecipients, 0); }
          foreach (var r in interni) {
            // A type is accepted only if NormalizeDistributionMode returns it unchanged from the
            // trimmed, upper-cased input.
            var source = NormalizeDistributionMode(r.TipoDistribuzione, true);
            // Employees already on this draft skip the visibility check below, so they can be kept
            // even when the caller could not select them now.
            var existing = conn.ExecuteScalar<int>(@"SELECT COUNT(*) FROM DOC_LISTE_DISTRIBUZIONE
                WHERE ID_DISTRIBUZIONE=@idDistribuzione AND ID_DIPENDENTE=@id", new { idDistribuzione, id = r.IdDipendente }, tx) > 0;
            var hasMail = source != "E" || conn.ExecuteScalar<int>(@"
                SELECT COUNT(*) FROM PER_ANAGRAFICA
                WHERE ID_DIPENDENTE=@id AND ISNULL(LTRIM(RTRIM(E_MAIL)),'')<>''", new { id = r.IdDipendente }, tx) == 1;
            if (source != (r.TipoDistribuzione ?? "M").Trim().ToUpperInvariant() || r.NroCopie < 1 || r.NroCopie > 999 || !hasMail || (!existing && !CanSelectInternalRecipient(conn, tx, r.IdDipendente, visibility))) { tx.Rollback(); return new DocDistribuzioneWriteResult(DocDistribuzioneWriteStatus.InvalidRecipient, 0); }
          }
          foreach (var r in esterni) {
            // External types follow the same rule: the normalized value must equal the raw input.
            var tipo = NormalizeDistributionMode(r.TipoDistribuzione, false);
            var account = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM GCF_ANAGRAFICA WHERE ID_CONTO=@id", new { id = r.IdConto }, tx) == 1;
            var contact = r.IdContatto == null || conn.ExecuteScalar<int>("SELECT COUNT(*) FROM GCF_CONTATTI WHERE ID_CONTATTO=@contact AND ID_CONTO=@account", new { contact = r.IdContatto, account = r.IdConto }, tx) == 1;
            var hasMail = tipo != "E" || conn.ExecuteScalar<int>(@"
                SELECT COUNT(*) FROM GCF_ANAGRAFICA GA LEFT JOIN GCF_CONTATTI GC ON GC.ID_CONTATTO=@contact
                WHERE GA.ID_CONTO=@account
                  AND ISNULL(LTRIM(RTRIM(COALESCE(NULLIF(LTRIM(RTRIM(GC.E_MAIL)),''),GA.E_MAIL))),'')<>''", new { contact = r.IdContatto, account = r.IdConto }, tx) == 1;
            if (tipo != (r.TipoDistribuzione ?? "E").Trim().ToUpperInvariant() || r.NroCopie < 1 || r.NroCopie > 999 || !account || !contact || !hasMail) { tx.Rollback(); return new DocDistribuzioneWriteResult(DocDistribuzioneWriteStatus.InvalidRecipient, 0); }
          }
          // The version check runs after all recipient checks and before any write. It receives
          // the caller's expectedVersion and the conflict message to use.
          Syrilio.Common.DataVersion.Check(conn, tx, DistribuzioneDraftVersionSql, new { id = idDistribuzione }, expectedVersion, "I destinatari della distribuzione sono stati modificati da un altro utente: ricarica la scheda.");
          // Unlike creation, a null note is stored empty here and is not regenerated.
          conn.Execute(@"UPDATE DOC_DISTRIBUZIONE SET NOTE=@note WHERE ID_DISTRIBUZIONE=@idDistribuzione", new { idDistribuzione, note = (input.Note ?? "").Trim() }, tx);
          // The list is rebuilt from scratch: every old row is deleted and the validated
          // recipients are inserted again.
          conn.Execute("DELETE FROM DOC_LISTE_DISTRIBUZIONE WHERE ID_DISTRIBUZIONE=@idDistribuzione", new { idDistribuzione }, tx);
          foreach (var r in interni) InsertDistributionRecipient(conn, tx, idDistribuzione, r);
          foreach (var r in esterni) InsertDistributionRecipient(conn, tx, idDistribuzione, r);
          // The version is read inside the transaction after the writes, so the caller gets the
          // value matching its own changes.
          var newVersion = Syrilio.Common.DataVersion.Read(conn, tx, DistribuzioneDraftVersionSql, new { id = idDistribuzione });
          tx.Commit();
          return new DocDistribuzioneWriteResult(DocDistribuzioneWriteStatus.Success, idDistribuzione) { Version = newVersion };
        }
      }
    }
}
}
