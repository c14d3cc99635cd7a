/*
 * Implements the folder, role, document and revision-data operations of the document archive
 * repository, each through Dapper queries on a connection taken from _db. Operations that change
 * data open a transaction and run their checks in a fixed order: existence within the profile,
 * then permission (admins skip it), then state or version. A failed check rolls back, or leaves
 * the transaction uncommitted, and returns a status or null. Read operations pass the caller's id
 * and an isAdmin flag of 1 or 0 into SQL permission predicates. Updates to revision data match on
 * the value the client last read, so a concurrent edit gives a conflict instead of being
 * overwritten.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Dapper;
using Syrilio.Common;

namespace Syrilio.Documenti.Archivio;

/// <summary>Parte di <see cref="DocArchivioRepository"/>: cartelle, ruoli, documenti,
/// revisioni, verifiche.</summary>
public sealed partial class DocArchivioRepository
{
    // === Sposta sottoalbero cartella ===

    /// <summary>Sposta la cartella sorgente (e tutto il sottoalbero) sotto la destinazione; la
    /// destinazione &lt;= 0 significa radice. La sorgente deve esistere nel profilo e non essere un
    /// template; se la destinazione e' reale vale lo stesso; la destinazione non puo' essere nel
    /// sottoalbero da spostare; ai non-admin serve M=Y sulla sorgente e (fuori radice) sulla
    /// destinazione; aggiorna ID_PADRE.</summary>
    public DocFolderMutationResult MoveFolderTree(int sourceFolderId, int destinationFolderId,
        int userId, bool isAdmin, int profId)
    {
        using IDbConnection conn = _db.Create();
        // The connection is opened explicitly because a transaction can only begin on an open
        // connection.
        conn.Open();
        using IDbTransaction tx = conn.BeginTransaction(IsolationLevel.Serializable);
        // A destination of 0 or less is mapped to -1, meaning root. Later steps check
        // destinazioneRoot > 0 to skip the destination lookup and the destination permission check
        // for a move to root.
        int destinazioneRoot = destinationFolderId <= 0 ? -1 : destinationFolderId;
        // The recursive CTE collects the source id and every descendant in the same profile that
        // is not a template. UPDLOCK and HOLDLOCK keep these rows locked until commit, so the tree
        // cannot change between this check and the update. MAXRECURSION 32767 raises SQL Server's
        // default limit of 100 levels.
        List<int> subtree = conn.Query<int>(
            @"
            ;WITH Tree AS (
                SELECT ID_CARTELLA
                FROM DOC_CARTELLE WITH (UPDLOCK, HOLDLOCK)
                WHERE ID_CARTELLA = @sourceFolderId AND PROF_ID = @profId AND ID_TEMPLATE IS NULL
                UNION ALL
                SELECT C.ID_CARTELLA
                FROM DOC_CARTELLE C WITH (UPDLOCK, HOLDLOCK)
                INNER JOIN Tree T ON C.ID_PADRE = T.ID_CARTELLA
                WHERE C.PROF_ID = @profId AND C.ID_TEMPLATE IS NULL
            )
            SELECT ID_CARTELLA FROM Tree OPTION (MAXRECURSION 32767)",
            new { sourceFolderId, profId }, tx).ToList();
        // An empty result means the anchor row failed: the source is missing, belongs to another
        // profile, or is a template.
        if (subtree.Count == 0)
        {
            // Fail-closed: l'albero sorgente deve essere del profilo e non un template.
            tx.Rollback(); return new DocFolderMutationResult(DocFolderMutationStatus.NotFound, null);
        }
        // Only a real destination is looked up. It must exist in the same profile and not be a
        // template, otherwise the result is NotFound rather than InvalidDestination.
        if (destinazioneRoot > 0 && conn.ExecuteScalar<int>(@"
                SELECT CASE WHEN EXISTS (
                    SELECT 1 FROM DOC_CARTELLE WITH (UPDLOCK, HOLDLOCK)
                    WHERE ID_CARTELLA = @destinationId AND PROF_ID = @profId AND ID_TEMPLATE IS NULL)
                  THEN 1 ELSE 0 END",
                new { destinationId = destinazioneRoot, profId }, tx) == 0)
        {
            // Rollback releases the locks taken by the subtree query.
            tx.Rollback(); return new DocFolderMutationResult(DocFolderMutationStatus.NotFound, null);
        }
        // Example: moving folder 10 under its own grandchild 42 finds 42 in the collected subtree,
        // which prevents a cycle in ID_PADRE. For a move to root the value is -1 and is compared
        // against the subtree ids like any other.
        if (subtree.Contains(destinazioneRoot))
        {
            tx.Rollback(); return new DocFolderMutationResult(DocFolderMutationStatus.InvalidDestination, null);
        }

        // L'admin salta i controlli; gli altri devono avere M=Y sulla sorgente e, fuori radice,
        // sulla destinazione.
        bool ioSorgente = isAdmin || conn.ExecuteScalar<int>(@"
            SELECT CASE WHEN EXISTS (
                SELECT 1 FROM DOC_PERMESSI WITH (UPDLOCK, HOLDLOCK)
                WHERE ID_CARTELLA = @sourceFolderId AND ID_UTENTE = @userId AND M = 'Y')
              THEN 1 ELSE 0 END",
            new { sourceFolderId, userId }, tx) == 1;
        // No destination permission is needed for a move to root, because destinazioneRoot is -1
        // there.
        bool ioDestinazione = isAdmin || destinazioneRoot <= 0 || conn.ExecuteScalar<int>(@"
            SELECT CASE WHEN EXISTS (
                SELECT 1 FROM DOC_PERMESSI WITH (UPDLOCK, HOLDLOCK)
                WHERE ID_CARTELLA = @destinationId AND ID_UTENTE = @userId AND M = 'Y')
              THEN 1 ELSE 0 END",
            new { destinationId = destinazioneRoot, userId }, tx) == 1;
        // Both checks run before any write, so a Forbidden result never leaves a partial change.
        if (!ioSorgente || !ioDestinazione)
        {
            tx.Rollback(); return new DocFolderMutationResult(DocFolderMutationStatus.Forbidden, null);
        }

        // Only the source row's parent changes. Descendants keep their ID_PADRE and move with it.
        // Example: destinationFolderId 0 writes NULL here.
        int updated = conn.Execute(@"
            UPDATE DOC_CARTELLE
            SET ID_PADRE = @parentId
            WHERE ID_CARTELLA = @sourceFolderId AND PROF_ID = @profId AND ID_TEMPLATE IS NULL",
            new { sourceFolderId, parentId = destinationFolderId > 0 ? destinationFolderId : (int?)null, profId }, tx);
        // GrantReadOnAncestors runs in the same transaction, so the parent change and the read
        // grants on the new ancestors are committed together.
        if (updated == 1)
        {
            // Dopo lo spostamento garantisce la lettura sugli antenati.
            GrantReadOnAncestors(conn, tx, sourceFolderId);
        }
        // The transaction is committed even when no row was updated; in that case the result is
        // NotFound.
        tx.Commit();
        return new DocFolderMutationResult(updated == 1 ? DocFolderMutationStatus.Success : DocFolderMutationStatus.NotFound, sourceFolderId);
    }

    // === Visibilità dello storico e della distribuzione ===

    public bool CanViewRevisioni(int idDocumento, int userId, bool isAdmin)
    {
        using IDbConnection conn = _db.Create();
        // The SQL receives isAdmin as 1 or 0 and decides the visibility itself. Only a scalar
        // result of exactly 1 counts as visible.
        return conn.ExecuteScalar<int>(CanViewRevisioniSql,
            new { idDocumento, userId, isAdmin = isAdmin ? 1 : 0 }) == 1;
    }

    /// <summary>Visibilità della distribuzione di un documento.</summary>
    public bool CanViewDistribuzione(int idDocumento, int userId, bool isAdmin)
    {
        using IDbConnection conn = _db.Create();
        // Checks visibility by document id. CanViewDistribuzioneEvent uses a separate query that
        // starts from the distribution id.
        return conn.ExecuteScalar<int>(CanDistribuzioneDocSql,
            new { idDocumento, userId, isAdmin = isAdmin ? 1 : 0 }) == 1;
    }

    /// <summary>Visibilità di un evento di distribuzione, risolta a partire dalla
    /// distribuzione.</summary>
    public bool CanViewDistribuzioneEvent(int idDistribuzione, int userId, bool isAdmin)
    {
        using IDbConnection conn = _db.Create();
        // Only the id of the distribution is known here, so the query has to resolve the document
        // from it.
        return conn.ExecuteScalar<int>(CanDistribuzioneDistribSql,
            new { idDistribuzione, userId, isAdmin = isAdmin ? 1 : 0 }) == 1;
    }

    /// <summary>Visibilità dello storico per id di revisione.</summary>
    public bool CanViewRevisioniByRevision(int idRevisione, int userId, bool isAdmin)
    {
        using IDbConnection conn = _db.Create();
        // Same check as CanViewRevisioni, but started from a revision id.
        return conn.ExecuteScalar<int>(CanViewRevisioniByRevisionSql,
            new { idRevisione, userId, isAdmin = isAdmin ? 1 : 0 }) == 1;
    }

    // === Ruoli per cartella ===

    public DocCartellaRuoliProprieta? RuoliProprieta(int idCartella, int userId, bool isAdmin)
    {
        using IDbConnection conn = _db.Create();
        // The caller must be able to read the folder. Otherwise null is returned, and the caller
        // cannot tell an unreadable folder from a missing one.
        if (conn.ExecuteScalar<int>(CartellaFolderReadableSql, new { idCartella, userId, isAdmin = isAdmin ? 1 : 0 }) != 1)
        {
            return null;
        }
        // Folder properties and role rows come from two queries without a transaction; folder may
        // be null if no row matches.
        var folder = conn.QueryFirstOrDefault<DocCartellaProprieta>(CartellaProprietaSql, new { idCartella });
        var roles = conn.Query<DocCartellaRuolo>(CartellaRuoliSql, new { idCartella }).ToList();
        // The role list may be empty while folder is not null.
        return new DocCartellaRuoliProprieta(folder, roles);
    }

    /// <summary>Candidati ai ruoli della cartella, letti insieme alla cartella padre. Solo chi
    /// amministra la cartella (admin o M=Y); altrimenti null.</summary>
    public List<DocCartellaRuoloCandidato>? RuoliCandidati(int idCartella, int userId, bool isAdmin)
    {
        using IDbConnection conn = _db.Create();
        // Candidates are visible only to someone who can administer the folder. CanAdminFolder is
        // called with no transaction here.
        if (!CanAdminFolder(conn, null, idCartella, userId, isAdmin))
        {
            return null;
        }
        // For a root folder or a missing id, idPadre is null and is passed to the candidates query
        // as null.
        int? idPadre = conn.QueryFirstOrDefault<int?>(
            "SELECT ID_PADRE FROM DOC_CARTELLE WHERE ID_CARTELLA = @idCartella",
            new { idCartella });
        // The query receives both the folder and its parent, so candidates can be taken from
        // either.
        return conn.Query<DocCartellaRuoloCandidato>(CartellaRuoliCandidatiSql, new { idCartella, idPadre }).ToList();
    }

    /// <summary>Ruoli della cartella padre della cartella corrente. Solo admin (o M=Y locale).
    /// Cartella root (nessun padre) -> lista vuota. Restituisce null se non autorizzati.</summary>
    public List<DocCartellaRuolo>? RuoliDaPadre(int idCartella, int userId, bool isAdmin)
    {
        using IDbConnection conn = _db.Create();
        // The permission check matches RuoliCandidati: admin, or M=Y on this folder, not on its
        // parent.
        if (!CanAdminFolder(conn, null, idCartella, userId, isAdmin))
        {
            return null;
        }
        int? idPadre = conn.QueryFirstOrDefault<int?>(
            "SELECT ID_PADRE FROM DOC_CARTELLE WHERE ID_CARTELLA = @idCartella",
            new { idCartella });
        // Example: ID_PADRE NULL or 0 gives an empty list rather than null, so null still means
        // only "not authorised".
        if (!idPadre.HasValue || idPadre.Value <= 0)
        {
            return new List<DocCartellaRuolo>();
        }
        // The same role query as RuoliProprieta, but aimed at the parent folder id.
        return conn.Query<DocCartellaRuolo>(CartellaRuoliSql, new { idCartella = idPadre.Value }).ToList();
    }

    /// <summary>
    /// The optional tx lets the check join the serializable transaction of UpdateRuoli. Only this
    /// folder's own DOC_PERMESSI row counts; there is no inheritance from ancestors.
    /// </summary>
    static bool CanAdminFolder(IDbConnection conn, IDbTransaction? tx, int idCartella, int userId, bool isAdmin)
    {
        /* Admin passa sempre, altrimenti serve una riga DOC_PERMESSI con M='Y' sulla cartella. */
        return isAdmin || conn.ExecuteScalar<int>(@"
            SELECT CASE WHEN EXISTS (
                SELECT 1 FROM DOC_PERMESSI WITH (UPDLOCK, HOLDLOCK)
                WHERE ID_CARTELLA = @idCartella AND ID_UTENTE = @userId AND M = 'Y')
              THEN 1 ELSE 0 END",
            new { idCartella, userId }, tx) == 1;
    }

    /// <summary>
    /// expectedVersion is the value a previous RuoliVersion or UpdateRuoli returned. It is passed
    /// on to DataVersion.Check before any row is written.
    /// </summary>
    public DocRuoliUpdateResult UpdateRuoli(int idCartella, DocRuoliUpdateInput input, int userId, bool isAdmin, string? expectedVersion = null)
    {
        using IDbConnection conn = _db.Create();
        // The checks run in a fixed order: the folder must exist, then the caller must be allowed
        // to administer it, then the version is checked. A missing folder therefore gives NotFound
        // even for a non-admin.
        conn.Open();
        using IDbTransaction tx = conn.BeginTransaction(IsolationLevel.Serializable);
        // The count takes an update lock on the folder row for the whole transaction.
        if (conn.ExecuteScalar<int>(@"SELECT COUNT(*) FROM DOC_CARTELLE WITH (UPDLOCK, HOLDLOCK) WHERE ID_CARTELLA = @idCartella", new { idCartella }, tx) == 0)
        {
            // An explicit rollback before the early return ends the transaction at once.
            tx.Rollback();
            return new DocRuoliUpdateResult(DocRuoliUpdateStatus.NotFound, false);
        }
        if (!CanAdminFolder(conn, tx, idCartella, userId, isAdmin))
        {
            tx.Rollback();
            return new DocRuoliUpdateResult(DocRuoliUpdateStatus.Forbidden, false);
        }
        // Controllo di concorrenza ottimistica sulla versione dei ruoli.
        DataVersion.Check(conn, tx, RuoliVersionSql, new { id = idCartella },
            expectedVersion, "I ruoli della cartella sono stati modificati da un altro utente: ricarica la scheda.");

        // This becomes true if at least one row reports no change. It stays false only when no
        // row reported no change.
        bool nochange = false;
        // One stored-procedure call per row, all in the same transaction. If the input has no
        // rows, no call is made, nochange stays false and the version is still read and returned.
        foreach (var r in input.Righe)
        {
            // New parameters for each row, so the output value of one call cannot leak into the
            // next.
            var p = new DynamicParameters();
            // Every flag becomes the string "Y" or "N" through YN. Propaga is sent as @RECUR.
            p.Add("@ID_MODIFICATORE", userId); p.Add("@RECUR", YN(r.Propaga));
            p.Add("@ID_CARTELLA", idCartella); p.Add("@ID_UTENTE", r.IdUtente);
            p.Add("@L", YN(r.L)); p.Add("@R", YN(r.R)); p.Add("@A", YN(r.A));
            p.Add("@V", YN(r.V)); p.Add("@D", YN(r.D)); p.Add("@M", YN(r.M));
            p.Add("@REV", YN(r.Rev)); p.Add("@INS", YN(r.Ins));
            // The procedure sets @NOCHANGE as an output parameter, and it is read right after each
            // call.
            p.Add("@NOCHANGE", dbType: DbType.Int32, direction: ParameterDirection.Output);
            // Runs inside the same transaction, so an exception in any row leaves the transaction
            // uncommitted and nothing is committed.
            conn.Execute("sp_UpdatePermessiCartelleDoc", p, tx, commandType: CommandType.StoredProcedure);
            if (p.Get<int>("@NOCHANGE") == 1)
            {
                nochange = true;
            }
        }
        // The version is read after the writes and before the commit, so the value returned
        // matches the committed roles.
        var version = DataVersion.Read(conn, tx, RuoliVersionSql, new { id = idCartella });
        tx.Commit();
        // Version lets the client send its next update without reloading.
        return new DocRuoliUpdateResult(DocRuoliUpdateStatus.Success, nochange) { Version = version };
    }

    public string? RuoliVersion(int idCartella)
    {
        // Uses the overload that takes _db rather than an open connection; no transaction is
        // involved.
        return DataVersion.Read(_db, RuoliVersionSql, new { id = idCartella });
    }

    /// <summary>
    /// Example: YN(true) is "Y" and YN(false) is "N", the values the permission columns use.
    /// </summary>
    static string YN(bool b) => b ? "Y" : "N";

    // === Documenti e ricerca ===

    public List<DocListItem> DocumentsInFolder(
        int userId, bool isAdmin, int idCartella, string? q, bool soloAttivi, bool canSeeObsolete,
        int? idDipendente = null)
    {
        using IDbConnection conn = _db.Create();
        // Example: q = "  budget " becomes "%budget%". Null, empty or blank q becomes null and is
        // passed to the SQL as such.
        string? like = string.IsNullOrWhiteSpace(q) ? null : "%" + q.Trim() + "%";
        // The boolean flags are sent as 1 or 0. idDipendente is passed through even when null.
        return conn.Query<DocListItem>(DocsInFolderSql,
            new
            {
                userId, isAdmin = isAdmin ? 1 : 0, idCartella, like,
                soloAttivi = soloAttivi ? 1 : 0, canSeeObsolete = canSeeObsolete ? 1 : 0,
                idDipendente,
            }).ToList();
    }

    /// <summary>
    /// source is sent as its integer value, and template is passed through unchanged, null
    /// included.
    /// </summary>
    public List<DocSearchItem> Search(
        int userId, bool isAdmin, int profId, string? q, bool soloAttivi,
        int? idDipendente = null, DocArchiveSource source = DocArchiveSource.Company, string? template = null,
        bool soloModelli = false, bool soloElettronici = false)
    {
        // A null q becomes "", so term.Length == 0 covers null, empty and blank input and sends
        // like as null.
        string term = q?.Trim() ?? "";
        using var conn = _db.Create();
        return conn.Query<DocSearchItem>(SearchSql,
            new
            {
                userId, isAdmin = isAdmin ? 1 : 0, profId, source = (int)source, template,
                like = term.Length == 0 ? null : "%" + term + "%",
                soloAttivi = soloAttivi ? 1 : 0,
                idDipendente,
                soloModelli = soloModelli ? 1 : 0,
                soloElettronici = soloElettronici ? 1 : 0
            }).ToList();
    }

    // === Dati della revisione e verifiche ===

    /// <summary>Imposta/annulla la data di validita' della revisione in lavorazione, solo se il
    /// valore sul DB e' ancora quello originale; la data deve essere dal 01/01/1753 in poi.</summary>
    public DocWorkflowStatus SaveRevisionValidity(int idRevisione, DateTime? dataValidita, DateTime? originalDataValidita, int userId, bool isAdmin)
    {
        // Early returns leave the transaction uncommitted; disposing it through using discards it.
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // ReadWorkflowTarget gets the caller's id and flag as well, and null is reported as
        // NotFound.
        var target = ReadWorkflowTarget(conn, tx, idRevisione, userId, isAdmin);
        if (target == null) return DocWorkflowStatus.NotFound;
        // The permission is checked on the document that owns the revision, not on the revision
        // itself.
        if (!CanEditDocument(conn, tx, target.IdDocumento, userId, isAdmin)) return DocWorkflowStatus.Forbidden;
        // canEdit is passed as true because CanEditDocument has already passed.
        if (!RevisioneStato.CanEditValidity(DeriveWorkflowState(target), canEdit: true)) return DocWorkflowStatus.WrongState;
        // The date check comes after the permission and state checks, so a caller without rights
        // gets Forbidden, not a validation error.
        if (dataValidita.HasValue && dataValidita.Value < new DateTime(1753, 1, 1))
        {
            throw ApiException.Validation("dataValidita", "La data deve essere dal 01/01/1753 in poi");
        }
        // Only the date part is stored. The WHERE clause works as optimistic concurrency: it
        // matches the value the client last saw, NULL included, and only on a revision that is not
        // yet approved.
        int rows = conn.Execute(@"
            UPDATE DOC_REVISIONI SET DATA_VALIDITA=@value
            WHERE ID_REVISIONE=@idRevisione AND DATA_APPROVAZIONE IS NULL
              AND (DATA_VALIDITA=@originalDataValidita OR (DATA_VALIDITA IS NULL AND @originalDataValidita IS NULL))",
            new { idRevisione, value = dataValidita?.Date, originalDataValidita }, tx);
        // Zero rows means the value changed, the revision was approved, or it no longer exists.
        // All three are reported as a conflict.
        if (rows != 1) throw ApiException.Conflict("La revisione è stata modificata da un altro utente. Ricaricare i dati prima di riprovare.");
        tx.Commit();
        return DocWorkflowStatus.Success;
    }

    /// <summary>
    /// Returns all locations ordered by description.
    /// </summary>
    public List<DocUbicazione> Ubicazioni()
    {
        using IDbConnection conn = _db.Create();
        return conn.Query<DocUbicazione>(
            "SELECT ID_UBICAZIONE AS Id, DESCR_UBICAZIONE AS Descrizione FROM DOC_UBICAZIONI ORDER BY DESCR_UBICAZIONE")
            .ToList();
    }

    public DocWorkflowStatus SaveRevisionUbicazione(int idRevisione, int idUbicazione, int originalIdUbicazione, int userId, bool isAdmin)
    {
        using IDbConnection conn = _db.Create();
        conn.Open();
        using IDbTransaction tx = conn.BeginTransaction();
        // The checks follow the same order as in SaveRevisionValidity.
        var target = ReadWorkflowTarget(conn, tx, idRevisione, userId, isAdmin);
        if (target == null) return DocWorkflowStatus.NotFound;
        if (!CanEditDocument(conn, tx, target.IdDocumento, userId, isAdmin)) return DocWorkflowStatus.Forbidden;
        // Unlike the validity check, this state check also depends on the target's file management
        // flag (GestioneFile).
        if (!RevisioneStato.CanEditUbicazione(DeriveWorkflowState(target), canEdit: true, target.GestioneFile))
            return DocWorkflowStatus.WrongState;
        // The location must exist, and the check is part of the same transaction.
        if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM DOC_UBICAZIONI WHERE ID_UBICAZIONE=@idUbicazione", new { idUbicazione }, tx) == 0)
        {
            throw ApiException.Validation("idUbicazione", "Ubicazione non valida");
        }
        // The stored location must still equal originalIdUbicazione, and the revision must not be
        // approved yet.
        int rows = conn.Execute(@"
            UPDATE DOC_REVISIONI SET ID_UBICAZIONE=@idUbicazione
            WHERE ID_REVISIONE=@idRevisione AND DATA_APPROVAZIONE IS NULL AND ID_UBICAZIONE=@originalIdUbicazione",
            new { idRevisione, idUbicazione, originalIdUbicazione }, tx);
        // The conflict exception leaves the transaction uncommitted.
        if (rows != 1) throw ApiException.Conflict("La revisione è stata modificata da un altro utente. Ricaricare i dati prima di riprovare.");
        // Committed only after exactly one row was updated.
        tx.Commit();
        return DocWorkflowStatus.Success;
    }

    /// <summary>Verifiche della revisione: query multi-verificatore se la revisione usa i ruoli,
    /// altrimenti quella standard.</summary>
    public List<DocVerifica> Verifiche(int idRevisione, int userId, bool isAdmin)
    {
        using IDbConnection conn = _db.Create();
        // A missing revision or a NULL flag gives null, which GetValueOrDefault turns into false
        // and so into the standard query.
        bool multiVer = conn.QueryFirstOrDefault<bool?>(RevisioneUseRolesForMultiVerSql, new { idRevisione }).GetValueOrDefault();
        // Both queries take the same parameters, so only the SQL text differs.
        string sql = multiVer ? MultiVerificheSql : VerificheSql;
        return conn.Query<DocVerifica>(sql,
            new { idRevisione, userId, isAdmin = isAdmin ? 1 : 0 }).ToList();
    }

    /// <summary>Verificatori attesi nominativi ancora assenti per una revisione multi-verificatore
    /// con flusso Ruoli. Non modifica dati.</summary>
    public List<DocVerificatoreAtteso> VerificatoriAttesiRimanenti(
        int idRevisione, int userId, bool isAdmin)
    {
        using IDbConnection conn = _db.Create();
        // Lists active users with V=Y on the document's folder who have no row in DOC_VERIFICHE
        // yet, matched on the expected verifier or, if that is null, on the actual verifier. Rows
        // appear only when the document type uses roles and the revision has MULT_VER=Y. A
        // non-admin needs V or M on the folder, otherwise the list is empty. Corrente marks the
        // caller's own row.
        return conn.Query<DocVerificatoreAtteso>(@"
            SELECT DP.ID_UTENTE AS IdUtente, U.DESCR_UTENTE AS Verificatore,
                   CAST(CASE WHEN DP.ID_UTENTE=@userId THEN 1 ELSE 0 END AS bit) AS Corrente
            FROM DOC_REVISIONI DR
              INNER JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO=DR.ID_DOCUMENTO
              INNER JOIN DOC_TIPI_DOCUMENTO DT ON DT.ID_TIPO_DOCUMENTO=DD.ID_TIPO_DOCUMENTO
              INNER JOIN DOC_PERMESSI DP ON DP.ID_CARTELLA=DD.ID_CARTELLA AND DP.V='Y'
              INNER JOIN NGT_UTENTI U ON U.ID_UTENTE=DP.ID_UTENTE AND U.ATTIVO='Y'
            WHERE DR.ID_REVISIONE=@idRevisione AND DT.USE_ROLES_FOR_MULTI_VER='Y' AND DR.MULT_VER='Y'
              AND (@isAdmin=1 OR EXISTS (SELECT 1 FROM DOC_PERMESSI PX WHERE PX.ID_CARTELLA=DD.ID_CARTELLA
                    AND PX.ID_UTENTE=@userId AND (PX.V='Y' OR PX.M='Y')))
              AND NOT EXISTS (SELECT 1 FROM DOC_VERIFICHE DV WHERE DV.ID_REVISIONE=DR.ID_REVISIONE
                    AND COALESCE(DV.ID_EXPECTED_VERIFIER,DV.ID_VERIFICATORE)=DP.ID_UTENTE)
            ORDER BY U.DESCR_UTENTE",
            new { idRevisione, userId, isAdmin = isAdmin ? 1 : 0 }).ToList();
    }

    /// <summary>Proprietà generiche del documento.</summary>
    public DocProprieta? Proprieta(int idDocumento, int userId, bool isAdmin)
    {
        // Permission filtering is done inside ProprietaSql. Null covers both a missing document
        // and one the caller cannot see.
        using var conn = _db.Create();
        return conn.QueryFirstOrDefault<DocProprieta>(ProprietaSql,
            new { idDocumento, userId, isAdmin = isAdmin ? 1 : 0 });
    }

    /// <summary>Il documento e' leggibile dall'admin, da chi vede i template (cartella template),
    /// dall'amministratore di profilo (cartella senza profilo) o con L o M sulla cartella.</summary>
    public bool IsDocumentReadable(int idDocumento, int userId, bool isAdmin)
    {
        // A non-positive id returns false without opening a connection.
        if (idDocumento <= 0) return false;
        using var conn = _db.Create();
        // Even for an admin the outer EXISTS requires the document row, so a missing id always
        // returns false.
        return conn.ExecuteScalar<int>(@"
            SELECT CASE WHEN EXISTS (
                SELECT 1 FROM DOC_DOCUMENTI DD WHERE DD.ID_DOCUMENTO = @idDocumento AND (@isAdmin = 1 OR EXISTS (
                SELECT 1 FROM DOC_DOCUMENTI DDX
                  INNER JOIN DOC_CARTELLE DCX ON DCX.ID_CARTELLA = DDX.ID_CARTELLA
                  INNER JOIN NGT_UTENTI U ON U.ID_UTENTE = @userId
                WHERE DDX.ID_DOCUMENTO = @idDocumento
                  AND ((DCX.ID_TEMPLATE IS NOT NULL AND U.TEMPLATES = 'Y')
                    OR (DCX.PROF_ID IS NULL AND DCX.ID_TEMPLATE IS NULL AND U.IS_PROF_ADMIN = 'Y')))
              OR EXISTS (
                SELECT 1 FROM DOC_DOCUMENTI DDX INNER JOIN DOC_PERMESSI DP ON DP.ID_CARTELLA = DDX.ID_CARTELLA
                WHERE DDX.ID_DOCUMENTO = @idDocumento AND DP.ID_UTENTE = @userId AND (DP.L = 'Y' OR DP.M = 'Y'))))
            THEN 1 ELSE 0 END",
            new { idDocumento, userId, isAdmin = isAdmin ? 1 : 0 }) == 1;
    }
}
