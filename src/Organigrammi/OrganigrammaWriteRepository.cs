using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Organigrammi;

/// <summary>Write della cascade organigramma SQL-first (Save / Delete / Duplicate).
/// Sequenze: <c>MSQN_ID_ORGANIG</c> (testata) e <c>MSQN_ID_ORG_FUNZ</c> (nodi).</summary>
public class OrganigrammaWriteRepository
{
    /// <summary>KORD_APP della promemoria nell'applicazione: organigramma = 8.</summary>
    public const int Kord = 8;

    private const string SeqOrg = "MSQN_ID_ORGANIG";
    private const string SeqNodo = "MSQN_ID_ORG_FUNZ";

    /// <summary>
    /// {LOCK} is a placeholder that DataVersion fills in. The column list defines what counts as a
    /// change: editing FORMA or COLORE alone does not change the version.
    /// </summary>
    internal const string GraficoVersionSql = @"
        SELECT ID_ORG_FUNZIONE, ID_ORG_FUNZIONE_PADRE, ID_FUNZIONE, SEQUENZA, TEAM
        FROM MSQ_ORG_FUNZIONI{LOCK} WHERE ID_ORGANIGRAMMA = @idOrg";

    private readonly IDbConnectionFactory _db;
    public OrganigrammaWriteRepository(IDbConnectionFactory db) => _db = db;

    /// <summary>Crea una testata (padre opzionale, già validato dal chiamante). Dati
    /// principali e note sono company-wide: PROF_ID sempre 0.</summary>
    public virtual int CreateHeader(string descr, int? idPadre)
    {
        using var conn = _db.Create(); conn.Open();
        using var tx = conn.BeginTransaction();
        var id = Sequences.NextId(conn, tx, SeqOrg);
        conn.Execute(@"
            INSERT INTO MSQ_ORGANIGRAMMI (ID_ORGANIGRAMMA, ID_ORGANIG_PADRE, DESCR_ORGANIGRAMMA, DESCR_REVISIONE, ATTIVO, PROF_ID)
            VALUES (@id, @idPadre, @descr, NULL, 'Y', 0)", new { id, idPadre, descr }, tx);
        tx.Commit();
        return id;
    }

    /// <summary>Aggiorna descrizione e stato (le note hanno update dedicato). Dati
    /// company-wide: filtra solo per id.</summary>
    public virtual int UpdateHeader(int id, string descr, bool attivo)
    {
        using var conn = _db.Create();
        return conn.Execute("UPDATE MSQ_ORGANIGRAMMI SET DESCR_ORGANIGRAMMA=@descr, ATTIVO=@attivo WHERE ID_ORGANIGRAMMA=@id",
            new { id, descr, attivo = attivo ? "Y" : "N" });
    }

    /// <summary>Update dedicato delle sole note (DESCR_REVISIONE); company-wide.</summary>
    public virtual int UpdateNote(int id, string note)
    {
        using var conn = _db.Create();
        return conn.Execute("UPDATE MSQ_ORGANIGRAMMI SET DESCR_REVISIONE=@note WHERE ID_ORGANIGRAMMA=@id",
            new { id, note });
    }

    /// <summary>Save generico con MERGE dello stato corrente: legge la riga sotto lock,
    /// applica <paramref name="merge"/> a testata e note correnti e, se il merge
    /// restituisce un valore, riscrive descrizione, stato e note; altrimenti non scrive.
    /// Ritorna false se la testata non esiste. Company-wide (nessun filtro su PROF_ID).</summary>
    public virtual bool UpdateMerged(int id, Func<OrganigrammaHeaderForm, string?, (OrganigrammaHeaderForm Header, string? Note)?> merge)
    {
        using var conn = _db.Create(); conn.Open();
        using var tx = conn.BeginTransaction();
        // UPDLOCK holds the row until commit. A concurrent UpdateMerged on the same id waits
        // instead of merging stale values.
        var rows = conn.Query("SELECT DESCR_ORGANIGRAMMA, ATTIVO, DESCR_REVISIONE FROM MSQ_ORGANIGRAMMI WITH (UPDLOCK, ROWLOCK) WHERE ID_ORGANIGRAMMA=@id", new { id }, tx);
        var cur = rows.FirstOrDefault();
        if (cur is null) return false;
        var rd = DapperExtensions.AsDict((IDictionary<string, object?>)cur);
        var curNote = rd.TryGetValue("DESCR_REVISIONE", out var nv) ? nv as string : null;
        var merged = merge(new OrganigrammaHeaderForm(Cols.Str(rd, "DESCR_ORGANIGRAMMA"), Cols.IsY(rd, "ATTIVO")), curNote);
        // A null merge result means nothing to write. The transaction is still committed to
        // release the lock, and the method reports success.
        if (merged is not { } r)
        {
            tx.Commit();
            return true;
        }

        conn.Execute("UPDATE MSQ_ORGANIGRAMMI SET DESCR_ORGANIGRAMMA=@descr, ATTIVO=@attivo, DESCR_REVISIONE=@note WHERE ID_ORGANIGRAMMA=@id",
            new { id, descr = r.Header.Descr, attivo = r.Header.Attivo ? "Y" : "N", note = r.Note }, tx);
        tx.Commit();
        return true;
    }

    /// <summary>Sposta la testata sotto un nuovo padre (null = radice), già validato dal
    /// chiamante (no auto-padre, no ciclo). Company-wide: non tocca PROF_ID.</summary>
    public virtual int MoveHeaderParent(int id, int? idPadre)
    {
        using var conn = _db.Create();
        return conn.Execute("UPDATE MSQ_ORGANIGRAMMI SET ID_ORGANIG_PADRE=@idPadre WHERE ID_ORGANIGRAMMA=@id", new { id, idPadre });
    }

    /// <summary>Stato testata per padre/discendenza: id del padre e presenza di figli
    /// (scopo-agnostico). Null se la testata non esiste.</summary>
    public virtual OrganigrammaMeta? LoadHeaderMeta(int id)
    {
        using var conn = _db.Create();
        var row = conn.Query(@"
            SELECT o.ID_ORGANIG_PADRE AS IdPadre,
                   CASE WHEN EXISTS (SELECT 1 FROM MSQ_ORGANIGRAMMI c WHERE c.ID_ORGANIG_PADRE=o.ID_ORGANIGRAMMA) THEN 1 ELSE 0 END AS HasChildren
            FROM MSQ_ORGANIGRAMMI o WHERE o.ID_ORGANIGRAMMA=@id", new { id }).FirstOrDefault();
        if (row is null) return null;
        var r = DapperExtensions.AsDict((IDictionary<string, object?>)row);
        // HasChildren comes back as 0 or 1 from the CASE, and a missing value counts as no
        // children.
        return new OrganigrammaMeta(Cols.Integer(r, "IdPadre"), Cols.IntOr(r, "HasChildren", 0) != 0);
    }

    /// <summary>Delete in cascata: nodi, promemoria e testata; rollback se la testata non
    /// esiste, ha figli o appartiene a un profilo. Ritorna le righe di testata cancellate
    /// (0 = non trovata o bloccata), company-wide.</summary>
    public virtual int DeleteCascade(int id)
    {
        using var conn = _db.Create(); conn.Open();
        using var tx = conn.BeginTransaction();
        // 1) nodi del grafico (tutti gli scopi)
        conn.Execute("DELETE FROM MSQ_ORG_FUNZIONI WHERE ID_ORGANIGRAMMA=@id", new { id }, tx);
        // 2) promemoria dell'organigramma
        conn.Execute("DELETE FROM DIS_PROMEMORIA WHERE KORD_APP=@kord AND ID_ITEM=@id",
            new { kord = Kord, id }, tx);
        // 3) testata — bloccata se ha figli o appartiene a un profilo
        var n = conn.Execute(@"
            DELETE FROM MSQ_ORGANIGRAMMI
            WHERE ID_ORGANIGRAMMA=@id AND ISNULL(PROF_ID,0)=0
              AND NOT EXISTS (SELECT 1 FROM MSQ_ORGANIGRAMMI c WHERE c.ID_ORGANIG_PADRE=@id)", new { id }, tx);
        // Zero rows means the header is missing, has child charts or has a PROF_ID other than 0.
        // All three cases undo the earlier deletes.
        if (n == 0)
        {
            tx.Rollback();
            return 0;
        }
        tx.Commit();
        return n;
    }

    /// <summary>Duplicazione: copia la testata (con descrizione, note e stato del form e
    /// lo stesso padre del sorgente) e tutto il grafico del sorgente (qualunque scopo) con
    /// la mappatura dei nuovi id; un padre non mappato diventa null. Ritorna il nuovo id
    /// testata (0 se il sorgente non esiste).</summary>
    public virtual int DuplicateFrom(int sourceId, OrganigrammaDuplicaForm header)
    {
        using var conn = _db.Create(); conn.Open();
        using var tx = conn.BeginTransaction();
        var head = conn.Query("SELECT ID_ORGANIG_PADRE, DESCR_ORGANIGRAMMA, DESCR_REVISIONE, ATTIVO\r\n                                  FROM MSQ_ORGANIGRAMMI WHERE ID_ORGANIGRAMMA=@id", new { id = sourceId }, tx).FirstOrDefault();
        if (head is null) { tx.Rollback(); return 0; }
        var src = DapperExtensions.AsDict((IDictionary<string, object?>)head);
        // The copy keeps the source's parent. Description, notes and state come from the form, not
        // from the source.
        var idPadre = Cols.Integer(src, "ID_ORGANIG_PADRE");

        var id = Sequences.NextId(conn, tx, SeqOrg);
        conn.Execute(@"
            INSERT INTO MSQ_ORGANIGRAMMI (ID_ORGANIGRAMMA, ID_ORGANIG_PADRE, DESCR_ORGANIGRAMMA, DESCR_REVISIONE, ATTIVO, PROF_ID)
            VALUES (@id, @idPadre, @descr, @note, @attivo, 0)",
            new { id, idPadre, descr = header.Descr, note = header.Note, attivo = header.Attivo ? "Y" : "N" }, tx);

        // Tutto il grafico del sorgente.
        var rows = conn.Query(@"SELECT ID_ORG_FUNZIONE, ID_ORG_FUNZIONE_PADRE, ID_FUNZIONE, SEQUENZA, FORMA, COLORE, TEAM
                                 FROM MSQ_ORG_FUNZIONI WHERE ID_ORGANIGRAMMA=@id", new { id = sourceId }, tx)
                         .Select(r => DapperExtensions.AsDict((IDictionary<string, object?>)r))
                         .ToList();

        // 1) pre-allocazione della mappa old → nuovo id
        var oldToNew = new Dictionary<int, int>();
        foreach (var r in rows)
            oldToNew[Cols.IntOr(r, "ID_ORG_FUNZIONE")] = Sequences.NextId(conn, tx, SeqNodo);

        // 2-3) inserimento mappando il padre: padre assente o non mappato → nodo radice null
        foreach (var r in rows)
        {
            var oldId = Cols.IntOr(r, "ID_ORG_FUNZIONE");
            var oldParent = Cols.Integer(r, "ID_ORG_FUNZIONE_PADRE");
            // A parent outside this chart, or a missing parent, becomes null and the node turns
            // into a root instead of pointing at the source chart.
            int? fk = oldParent is { } op && oldToNew.TryGetValue(op, out var mapped)
                ? mapped : null;

            conn.Execute(@"
                INSERT INTO MSQ_ORG_FUNZIONI (ID_ORG_FUNZIONE, ID_ORG_FUNZIONE_PADRE, ID_FUNZIONE, ID_ORGANIGRAMMA, SEQUENZA, FORMA, COLORE, TEAM)
                VALUES (@id, @idPadre, @idFunzione, @idOrg, @seq, @forma, @colore, @team)",
                new
                {
                    id = oldToNew[oldId],
                    idPadre = fk,
                    idFunzione = Cols.IntOr(r, "ID_FUNZIONE"),
                    idOrg = id,
                    seq = Cols.IntOr(r, "SEQUENZA"),
                    forma = Cols.IntOr(r, "FORMA"),
                    colore = Cols.IntOr(r, "COLORE", 16777215),
                    team = Cols.IntOr(r, "TEAM", 1)
                }, tx);
        }

        tx.Commit();
        return id;
    }

    /// <summary>Esistenza della testata company-wide (PROF_ID nullo o 0).</summary>
    public virtual bool OrganigrammaExists(int id)
    {
        using var conn = _db.Create();
        return conn.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM MSQ_ORGANIGRAMMI WHERE ID_ORGANIGRAMMA=@id AND ISNULL(PROF_ID,0)=0", new { id }) > 0;
    }

    /// <summary>Aggiunta di un nodo: sequenza = max(sequenza)+1 tra i fratelli (stesso
    /// organigramma e stesso id_org_funzione_padre, null inclusi) e colore/forma/team
    /// ereditati dalla funzione. Ritorna il nuovo id.</summary>
    public virtual int CreateNodo(int idOrg, int idFunzione, int? idPadre)
    {
        using var conn = _db.Create(); conn.Open();
        using var tx = conn.BeginTransaction();
        var fun = conn.Query("SELECT COLORE, FORMA, TEAM FROM MSQ_FUNZIONI WHERE ID_FUNZIONE=@id", new { id = idFunzione }, tx)
            .Select(r => DapperExtensions.AsDict((IDictionary<string, object?>)r)).FirstOrDefault();
        // A missing function does not stop the insert. Defaults apply: colour 16777215, shape 0,
        // team 1.
        var color = fun is null ? 16777215 : Cols.IntOr(fun, "COLORE", 16777215);
        var forma = fun is null ? 0 : Cols.IntOr(fun, "FORMA", 0);
        var team = fun is null ? 1 : Cols.IntOr(fun, "TEAM", 1);

        // Siblings are nodes with the same parent, and roots (null parent) are matched explicitly
        // because NULL = NULL is false in SQL. With no siblings the result is -1 + 1 = 0. With
        // sequences 0, 1, 4 the result is 5.
        var nextSeq = conn.ExecuteScalar<int>(@"
            SELECT ISNULL(MAX(SEQUENZA), -1) + 1 FROM MSQ_ORG_FUNZIONI
            WHERE ID_ORGANIGRAMMA = @idOrg
              AND ((@idPadre IS NULL AND ID_ORG_FUNZIONE_PADRE IS NULL) OR ID_ORG_FUNZIONE_PADRE = @idPadre)",
            new { idOrg, idPadre }, tx);

        // The id is taken inside the transaction after the sequence query, so both are committed
        // or rolled back with the insert.
        var id = Sequences.NextId(conn, tx, SeqNodo);
        conn.Execute(@"
            INSERT INTO MSQ_ORG_FUNZIONI (ID_ORG_FUNZIONE, ID_ORG_FUNZIONE_PADRE, ID_FUNZIONE, ID_ORGANIGRAMMA, SEQUENZA, FORMA, COLORE, TEAM)
            VALUES (@id, @idPadre, @idFunzione, @idOrg, @seq, @forma, @colore, @team)",
            new { id, idPadre, idFunzione, idOrg, seq = nextSeq, forma, colore = color, team }, tx);
        tx.Commit();
        return id;
    }

    /// <summary>Rimozione di un nodo: cancella solo se il nodo non ha figli (niente
    /// promemoria in cascata qui). Ritorna le righe cancellate (0 = non trovato o ha
    /// figli).</summary>
    public virtual int DeleteNodo(int id)
    {
        using var conn = _db.Create();
        // The NOT EXISTS condition refuses a node that still has children. Children are checked by
        // parent id alone, across every chart.
        return conn.Execute(@"
            DELETE FROM MSQ_ORG_FUNZIONI
            WHERE ID_ORG_FUNZIONE=@id
              AND NOT EXISTS (SELECT 1 FROM MSQ_ORG_FUNZIONI c WHERE c.ID_ORG_FUNZIONE_PADRE=@id)", new { id });
    }

    public virtual int MoveNodoParent(int id, int? idPadre)
    {
        using var conn = _db.Create();
        return conn.Execute("UPDATE MSQ_ORG_FUNZIONI SET ID_ORG_FUNZIONE_PADRE=@idPadre WHERE ID_ORG_FUNZIONE=@id", new { id, idPadre });
    }

    /// <summary>Update parziale di proprietà visive (COLORE, TEAM): aggiorna solo i
    /// campi non null, lasciando invariato il resto.</summary>
    public virtual int UpdateNodoProps(int id, int? colore, int? team)
    {
        using var conn = _db.Create();
        return conn.Execute(@"
            UPDATE MSQ_ORG_FUNZIONI SET
              COLORE = CASE WHEN @hasColor = 1 THEN @colore ELSE COLORE END,
              TEAM   = CASE WHEN @hasTeam  = 1 THEN @team   ELSE TEAM   END
            WHERE ID_ORG_FUNZIONE=@id",
            new { id, hasColor = colore.HasValue, colore = colore ?? 0, hasTeam = team.HasValue, team = team ?? 0 });
    }

    /// <summary>Rivalidazione server-side dell'aggiunta di una funzione al grafico:
    /// la funzione esiste, è attiva, non è di profilo e non è già presente
    /// nell'organigramma.</summary>
    public virtual bool FunzioneAddable(int idOrg, int idFunzione)
    {
        using var conn = _db.Create();
        // COUNT over at most one function row. Any value above 0 means the function exists, is
        // active, is company-wide and is not yet a node of this chart.
        return conn.ExecuteScalar<int>(@"
            SELECT COUNT(*) FROM MSQ_FUNZIONI f
            WHERE f.ID_FUNZIONE=@idFunzione AND f.ATTIVA='Y' AND ISNULL(f.PROF_ID,0)=0
              AND NOT EXISTS (SELECT 1 FROM MSQ_ORG_FUNZIONI n
                              WHERE n.ID_ORGANIGRAMMA=@idOrg AND n.ID_FUNZIONE=@idFunzione)",
            new { idOrg, idFunzione }) > 0;
    }

    /// <summary>Riconciliazione dell'intero grafico di un organigramma in UNA
    /// transazione, previo controllo di versione: i nodi client con chiave negativa sono
    /// nuovi e ricevono id dalla sequenza; gli esistenti aggiornano padre, sequenza e TEAM
    /// (cambiato solo se cambia il flag assistente); gli id esistenti non presenti nella
    /// richiesta vengono cancellati. Ritorna la nuova versione del grafico.</summary>
    public virtual string ReconcileGrafico(int idOrg, IReadOnlyList<GraficoNodeForm> desired, string? expectedVersion = null)
    {
        using var conn = _db.Create(); conn.Open();
        using var tx = conn.BeginTransaction();
        DataVersion.Check(conn, tx, GraficoVersionSql, new { idOrg }, expectedVersion,
            "Il grafico dell'organigramma è stato modificato da un altro utente: ricarica la scheda.");

        // Read after the version check and inside the same transaction, so the set of ids to keep
        // or delete matches the snapshot whose version was just accepted.
        var existing = conn.Query("SELECT ID_ORG_FUNZIONE, TEAM FROM MSQ_ORG_FUNZIONI WHERE ID_ORGANIGRAMMA=@id", new { id = idOrg }, tx)
            .Select(r => DapperExtensions.AsDict((IDictionary<string, object?>)r)).ToList();
        var existingIds = new HashSet<int>(existing.Select(d => Cols.IntOr(d, "ID_ORG_FUNZIONE")));
        var existingTeam = existing.ToDictionary(d => Cols.IntOr(d, "ID_ORG_FUNZIONE"), d => Cols.IntOr(d, "TEAM", 1));

        // 1) pre-allocazione: chiave client (negativa) → id reale
        var keyToId = new Dictionary<int, int>();
        foreach (var n in desired)
            keyToId[n.Key] = n.Key < 0 ? Sequences.NextId(conn, tx, SeqNodo) : n.Key;

        // Parent keys are resolved only through keyToId. A parent must therefore be one of the
        // submitted nodes, either new or existing.
        int? Resolve(int? parentKey) => parentKey is { } pk ? keyToId[pk] : null;

        // 2) inserimento dei nuovi nodi (colore/forma della funzione)
        foreach (var n in desired.Where(x => x.Key < 0))
        {
            var fun = conn.Query("SELECT COLORE, FORMA FROM MSQ_FUNZIONI WHERE ID_FUNZIONE=@id", new { id = n.IdFunzione }, tx)
                .Select(r => DapperExtensions.AsDict((IDictionary<string, object?>)r)).FirstOrDefault();
            var color = fun is null ? 16777215 : Cols.IntOr(fun, "COLORE", 16777215);
            var forma = fun is null ? 0 : Cols.IntOr(fun, "FORMA", 0);
            // New nodes get TEAM 1 or 2 from the assistant flag alone. The function's TEAM is not
            // read here, unlike in CreateNodo.
            var tm = n.IsAssistant ? 2 : 1;   // 2 = Assistente

            conn.Execute(@"
                INSERT INTO MSQ_ORG_FUNZIONI (ID_ORG_FUNZIONE, ID_ORG_FUNZIONE_PADRE, ID_FUNZIONE, ID_ORGANIGRAMMA, SEQUENZA, FORMA, COLORE, TEAM)
                VALUES (@id, @idPadre, @idFunzione, @idOrg, @seq, @forma, @colore, @team)",
                new { id = keyToId[n.Key], idPadre = Resolve(n.ParentKey), idFunzione = n.IdFunzione, idOrg, seq = n.Seq, forma, colore = color, team = tm }, tx);
        }

        // 3) update dei nodi esistenti (padre/sequenza/team; forma/colore non riscritti)
        foreach (var n in desired.Where(x => x.Key >= 0))
        {
            // An id that was not found in the existing nodes is treated as TEAM 1. Its update then
            // matches no row because of the chart filter.
            var prev = existingTeam.TryGetValue(n.Key, out var pt) ? pt : 1;
            var wasAssist = prev == 2;
            // TEAM is rewritten only when the assistant flag flips, so any other stored TEAM value
            // (e.g. 3) survives when IsAssistant stays false. A non-assistant node changed to
            // assistant becomes 2. An assistant node changed back becomes 1.
            var tm = n.IsAssistant == wasAssist ? prev : (n.IsAssistant ? 2 : 1);   // 2 = Assistente
            // The ID_ORGANIGRAMMA filter keeps a positive key that belongs to another chart from
            // moving that chart's node. Such a row simply updates nothing.
            conn.Execute("UPDATE MSQ_ORG_FUNZIONI SET ID_ORG_FUNZIONE_PADRE=@idPadre, SEQUENZA=@seq, TEAM=@team WHERE ID_ORG_FUNZIONE=@id AND ID_ORGANIGRAMMA=@idOrg",
                new { idPadre = Resolve(n.ParentKey), seq = n.Seq, team = tm, id = n.Key, idOrg }, tx);
        }

        var keptIds = new HashSet<int>(desired.Where(x => x.Key >= 0).Select(x => x.Key));
        // The name says kept, but the list holds the existing ids that are absent from the
        // request. These are the ones to delete.
        var keptList = existingIds.Where(id => !keptIds.Contains(id)).ToList();

        // 4) delete dei nodi esistenti non inviati
        if (keptList.Count > 0)
            conn.Execute("DELETE FROM MSQ_ORG_FUNZIONI WHERE ID_ORGANIGRAMMA=@idOrg AND ID_ORG_FUNZIONE IN @ids", new { idOrg, ids = keptList }, tx);
        // The version is re-read inside the transaction after all writes. The client receives the
        // token that matches the committed state and needs it for its next save.
        var version = DataVersion.Read(conn, tx, GraficoVersionSql, new { idOrg });
        tx.Commit();
        return version;
    }

    /// <summary>Stato minimo del nodo (id organigramma + padre + discendenza), null se assente.</summary>
    public virtual NodoMeta? LoadNodoMeta(int id)
    {
        using var conn = _db.Create();
        var row = conn.Query(@"
            SELECT n.ID_ORGANIGRAMMA AS IdOrganigramma, n.ID_ORG_FUNZIONE_PADRE AS IdPadre,
                   CASE WHEN EXISTS (SELECT 1 FROM MSQ_ORG_FUNZIONI c WHERE c.ID_ORG_FUNZIONE_PADRE=n.ID_ORG_FUNZIONE) THEN 1 ELSE 0 END AS HasChildren
            FROM MSQ_ORG_FUNZIONI n WHERE n.ID_ORG_FUNZIONE=@id", new { id }).FirstOrDefault();
        if (row is null) return null;
        var r = DapperExtensions.AsDict((IDictionary<string, object?>)row);
        // IdPadre stays nullable, so a root node keeps a null parent instead of 0.
        return new NodoMeta(Cols.IntOr(r, "IdOrganigramma"), Cols.Integer(r, "IdPadre"), Cols.IntOr(r, "HasChildren", 0) != 0);
    }
}
