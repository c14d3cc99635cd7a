using Dapper;
using Syrilio.Config;
using Syrilio.Common;
using System.Data;

namespace Syrilio.Contatti;

/// <summary>Id, parent and concurrency version token of a contact.</summary>
public sealed record ContattoVersion(int Id, int? IdPadre, string Version);

/// <summary>Concurrency version projection of an account's contacts.</summary>
public static class ContattiVersions
{
    /// <summary>
    /// UPDLOCK keeps the read rows locked until the transaction ends, so no other session can
    /// change them between the token check and the writes.
    /// </summary>
    public static string Sql(bool forUpdate) =>
        $"SELECT ID_CONTATTO, {string.Join(", ", TokenColumns)} FROM GCF_CONTATTI"
        + (forUpdate ? " WITH (UPDLOCK)" : "") + " WHERE ID_CONTO = @idConto";

    public static string Token(IDictionary<string, object?> row) => RowVersionToken.Of(row, TokenColumns);

    public static Dictionary<int, ContattoVersion> ReadForUpdate(
        System.Data.IDbConnection conn, System.Data.IDbTransaction tx, int idConto) =>
        conn.Query(Sql(forUpdate: true), new { idConto }, tx)
            .Select(r => ((IDictionary<string, object?>)r).AsDict())
            .Select(d => new ContattoVersion(
                Cols.IntOr(d, "ID_CONTATTO"), Cols.Integer(d, "ID_PADRE"), Token(d)))
            .ToDictionary(v => v.Id);

    /// <summary>Columns of the contact that form its concurrency version.</summary>
    public static readonly IReadOnlyList<string> TokenColumns = new[]
    {
        "ID_PADRE", "NOME", "COGNOME", "TITOLO", "RUOLO", "TELEFONO", "CELLULARE", "FAX",
        // The free-form note counts as client data too: changing it in another session must
        // make this one stale.
        "E_MAIL", "NOTE", "ATTIVO", "ID_ICO", "SEQ", "ID_INDIRIZZO", "TEL_ABITAZIONE",
    };

    /// <summary>
    /// The first message is used when a row is gone, the second when it changed or a write hit no
    /// row.
    /// </summary>
    public static readonly ReconcileConflictMessages Conflict = new(
        "Un contatto è stato eliminato da un altro utente: ricarica la scheda.",
        "Record modificato da un altro utente: ricarica la scheda.");
}

/// <summary>Persistence for the <c>Contatti</c> domain. Methods are virtual so they can be overridden.</summary>
public class ContattiWriteRepository
{
    private const string SeqName = "GCFN_ID_CONTATTO";
    private readonly IDbConnectionFactory _db;

    public ContattiWriteRepository(IDbConnectionFactory db)
    {
        _db = db;
    }

    /// <summary>Creates a contact on the account.</summary>
    public virtual int Create(int idConto, ContattoForm f)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // The id is drawn inside the transaction, but whether a rollback returns it depends on the
        // sequence helper.
        var id = Sequences.NextId(conn, tx, SeqName);
        conn.Execute(@"
            INSERT INTO GCF_CONTATTI
              (ID_CONTATTO, ID_CONTO, ID_PADRE, NOME, COGNOME, TITOLO, RUOLO, TELEFONO, TEL_ABITAZIONE, CELLULARE, FAX,
               E_MAIL, NOTE, ATTIVO, ID_INDIRIZZO, ID_ICO)
            VALUES
              (@id, @idConto, @idPadre, @nome, @cognome, @titolo, @ruolo, @telefono, @telAbitazione, @cellulare, @fax,
               @email, @note, @attivo, @idIndirizzo, @idIco)",
            new
            {
                id,
                idConto,
                f.IdPadre,
                f.Nome,
                f.Cognome,
                f.Titolo,
                f.Ruolo,
                f.Telefono,
                f.TelAbitazione,
                f.Cellulare,
                f.Fax,
                f.Email,
                f.Note,
                attivo = f.Attivo ? "Y" : "N",
                f.IdIndirizzo,
                idIco = f.Assistente ? ContattiRules.AssistantIco : (int?)null,
            }, transaction: tx);
        tx.Commit();
        return id;
    }

    /// <summary>Updates a contact. The ICO becomes <see cref="ContattiRules.AssistantIco"/> for an
    /// assistant, is cleared when it was <see cref="ContattiRules.AssistantIco"/>, and is kept otherwise.</summary>
    public virtual int Update(int id, ContattoForm f)
    {
        using var c = _db.Create();
        // Returns the rows affected: 0 when the id does not exist. ID_PADRE and SEQ are never
        // touched here.
        return c.Execute(@"
            UPDATE GCF_CONTATTI SET
              NOME = @nome, COGNOME = @cognome, TITOLO = @titolo, RUOLO = @ruolo,
              TELEFONO = @telefono, TEL_ABITAZIONE = @telAbitazione, CELLULARE = @cellulare, FAX = @fax,
              E_MAIL = @email, NOTE = @note,
              ATTIVO = @attivo, ID_INDIRIZZO = @idIndirizzo,
              ID_ICO = CASE WHEN @assistant = 1 THEN @assistantIco
                            WHEN ID_ICO = @assistantIco THEN NULL
                            ELSE ID_ICO END
            WHERE ID_CONTATTO = @id",
            new { id, f.Nome, f.Cognome, f.Titolo, f.Ruolo, f.Telefono, f.TelAbitazione, f.Cellulare, f.Fax,
                  f.Email, f.Note, attivo = f.Attivo ? "Y" : "N", f.IdIndirizzo,
                  assistant = f.Assistente, assistantIco = ContattiRules.AssistantIco });
    }

    /// <summary>Moves a contact in the org chart (changes its <c>ID_PADRE</c>).
    /// NULL parent = top level (root).</summary>
    public virtual int MoveParent(int id, int? idPadre)
    {
        using var c = _db.Create();
        // No cycle or account check happens here; callers must run RequireNoCycle before.
        return c.Execute(
            "UPDATE GCF_CONTATTI SET ID_PADRE = @idPadre WHERE ID_CONTATTO = @id",
            new { id, idPadre });
    }

    /// <summary>Deletes a contact, but only when it is a leaf: if it still has subordinates in the
    /// org chart the DELETE affects 0 rows. Returns the rows affected.</summary>
    public virtual int Delete(int id)
    {
        using var c = _db.Create();
        // The subordinate check and the delete are one statement, so no separate read can go stale
        // in between.
        return c.Execute(
            @"
            DELETE FROM GCF_CONTATTI
            WHERE ID_CONTATTO = @id
              AND NOT EXISTS (SELECT 1 FROM GCF_CONTATTI c2 WHERE c2.ID_PADRE = @id)",
            new { id });
    }

    /// <summary>
    /// Reconciles the org chart against the client's version, atomically:
    /// <paramref name="desired"/> is the **complete** tree the user edited and <paramref name="known"/>
    /// the tokens of the rows that existed when the chart was opened. Nodes with a negative key are
    /// new; deletions go leaf-up, since <c>ID_PADRE</c> has no delete cascade.
    /// </summary>
    public virtual void ReconcileContatti(
        int idConto, IReadOnlyList<ContattoNodeForm> desired, IReadOnlyList<KnownRow> known)
    {
        using var c = _db.Create();
        c.Open();
        using var tx = c.BeginTransaction();
        // Must come first: the locked read is the snapshot every later check and write relies on.
        var current = ContattiVersions.ReadForUpdate(c, tx, idConto);

        var plan = KnownRowsReconcile.Plan(
            desired.Select(n => n.Key),
            known, current.ToDictionary(
                kv => kv.Key, kv => new VersionedRow(kv.Key, kv.Value.Version, true, 0)),
            ContattiVersions.Conflict);

        // Only positive keys name existing rows; negative keys are new nodes and never match a
        // database id.
        var inPayload = desired.Where(n => n.Key > 0).Select(n => n.Key).ToHashSet();
        var deletes = plan.Deletes.ToHashSet();

        // A new or fully updated node cannot point to an existing parent that is gone: the chart
        // was edited elsewhere.
        foreach (var n in desired.Where(n => n.Key < 0 || plan.FullUpdates.Contains(n.Key)))
        {
            // Parent ids above zero must be in the locked snapshot; a negative parent is new and
            // gets its id below.
            if (n.ParentKey is int p && p > 0 && !current.ContainsKey(p))
                throw ApiException.Conflict(ContattiVersions.Conflict.Gone);
        }

        // A row that is neither in the payload nor deleted, but whose parent is deleted, would be
        // left dangling.
        if (current.Values.Any(r => !inPayload.Contains(r.Id) && !deletes.Contains(r.Id)
            && r.IdPadre is int p && deletes.Contains(p)))
            throw ApiException.Conflict(ContattiVersions.Conflict.Modified);

        // All ids are assigned before any insert, so a child can reference a new parent in any
        // payload order.
        var keyToId = new Dictionary<int, int>();
        foreach (var n in desired)
            keyToId[n.Key] = n.Key < 0 ? Sequences.NextId(c, tx, SeqName) : n.Key;

        // Depth among the desired nodes: parents are inserted before their children.
        var byKey = desired.ToDictionary(n => n.Key);
        int Depth(ContattoNodeForm n)
        {
            var d = 0;
            var seen = new HashSet<int>();
            // seen stops the walk on a cyclic payload; a parent key outside the payload ends the
            // depth count there.
            while (n.ParentKey is int p && seen.Add(n.Key) && byKey.TryGetValue(p, out var par))
            { d++; n = par; }
            return d;
        }
        // Parents go in before children: a new parent at depth 1 is inserted before its new child
        // at depth 2.
        foreach (var n in desired.Where(x => x.Key < 0).OrderBy(Depth))
            c.Execute(@"
                INSERT INTO GCF_CONTATTI
                  (ID_CONTATTO, ID_CONTO, ID_PADRE, NOME, COGNOME, TITOLO, RUOLO, TELEFONO, TEL_ABITAZIONE, CELLULARE, FAX,
                   E_MAIL, NOTE, ATTIVO, ID_INDIRIZZO, ID_ICO, SEQ)
                VALUES
                  (@id, @idConto, @idPadre, @nome, @cognome, @titolo, @ruolo, @telefono, @telAbitazione, @cellulare, @fax,
                   @email, @note, @attivo, @idIndirizzo, @idIco, @seq)",
            new
            {
                id = keyToId[n.Key],
                idConto,
                idPadre = n.ParentKey is int p ? keyToId[p] : (int?)null,
                n.Nome,
                n.Cognome,
                n.Titolo,
                n.Ruolo,
                n.Telefono,
                n.TelAbitazione,
                n.Cellulare,
                n.Fax,
                n.Email,
                n.Note,
                attivo = n.Attivo ? "Y" : "N",
                n.IdIndirizzo,
                idIco = n.Assistente ? ContattiRules.AssistantIco : (int?)null,
                // Horizontal order (GCF_CONTATTI.SEQ) of the new node.
                n.Seq,
            }, transaction: tx);

        // Only nodes the plan marks for full update are written; other existing nodes keep their
        // database values.
        foreach (var n in desired.Where(n => plan.FullUpdates.Contains(n.Key)))
        {
            // Horizontal order: NULL means the payload carries no order → keep what the database has.
            var rows = c.Execute(@"
                UPDATE GCF_CONTATTI SET
                  ID_PADRE = @idPadre, NOME = @nome, COGNOME = @cognome, TITOLO = @titolo, RUOLO = @ruolo,
                  TELEFONO = @telefono, TEL_ABITAZIONE = @telAbitazione, CELLULARE = @cellulare, FAX = @fax,
                  E_MAIL = @email, NOTE = @note,
                  ATTIVO = @attivo, ID_INDIRIZZO = @idIndirizzo,
                  -- Horizontal order. NULL means the payload carries no order: keep what the C/S stored.
                  SEQ = CASE WHEN @seq IS NULL THEN SEQ ELSE @seq END,
                  ID_ICO = CASE WHEN @assistant = 1 THEN @assistantIco
                                WHEN ID_ICO = @assistantIco THEN NULL
                                ELSE ID_ICO END
                WHERE ID_CONTATTO = @id AND ID_CONTO = @idConto",
            new
            {
                id = n.Key,
                idConto,
                idPadre = n.ParentKey is int p ? keyToId[p] : (int?)null,
                n.Nome,
                n.Cognome,
                n.Titolo,
                n.Ruolo,
                n.Telefono,
                n.TelAbitazione,
                n.Cellulare,
                n.Fax,
                n.Email,
                n.Note,
                attivo = n.Attivo ? "Y" : "N",
                n.IdIndirizzo,
                assistant = n.Assistente,
                assistantIco = ContattiRules.AssistantIco,
                n.Seq,
            }, transaction: tx);
            // No row updated: the row is no longer there.
            if (rows == 0)
                throw ApiException.Conflict(ContattiVersions.Conflict.Modified);
        }

        // Depth from the root: the deepest rows are deleted first, so a child goes before its parent.
        int Depth_(int id)
        {
            // Depth uses the snapshot parents, not the desired ones, since deleted rows are absent
            // from the payload.
            var d = 0;
            var seen = new HashSet<int>();
            int? cur = id;
            while (cur is int k && seen.Add(k) && current.TryGetValue(k, out var r) && r.IdPadre is not null)
            { d++; cur = r.IdPadre; }
            return d;
        }
        // Deepest first: with 1←2←3 all deleted, 3 goes before 2 and 2 before 1.
        foreach (var id in plan.Deletes.OrderByDescending(Depth_))
        {
            // Zero rows means the row vanished after the locked read, which the lock should
            // prevent.
            if (c.Execute(
                    "DELETE FROM GCF_CONTATTI WHERE ID_CONTATTO=@id AND ID_CONTO=@idConto",
                    new { id, idConto }, tx) == 0)
                throw ApiException.Conflict(ContattiVersions.Conflict.Modified);
        }

        // Any throw above leaves the transaction uncommitted, so disposal rolls back every insert,
        // update and delete.
        tx.Commit();
    }

    /// <summary>Loads the data of a contact for validating <c>MoveParent</c>: its account, its parent
    /// and whether it has subordinates.</summary>
    public virtual ContattoMeta? LoadMeta(int id)
    {
        using var c = _db.Create();
        // Null when the id does not exist; HasChildren checks direct subordinates only.
        return c.QueryFirstOrDefault<ContattoMeta>(@"
            SELECT c.ID_CONTO AS IdConto, c.ID_PADRE AS IdPadre,
                   CAST(CASE WHEN EXISTS (SELECT 1 FROM GCF_CONTATTI c2 WHERE c2.ID_PADRE = c.ID_CONTATTO)
                             THEN 1 ELSE 0 END AS bit) AS HasChildren
            FROM GCF_CONTATTI c WHERE c.ID_CONTATTO = @id", new { id });
    }
}
