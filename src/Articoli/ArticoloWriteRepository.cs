/*
 * Writes the article header row in ART_ANAGRAFICA and the rows that hang off it. Creation runs
 * inside a transaction opened on the injected DbContext: it takes a sequence id, inserts an entity
 * through the context, then patches DATA_INS and NOTE_HTML with Dapper on the same connection and
 * transaction. Editing is optimistic. LoadEditable or LoadForMerge supplies a baseline,
 * EditableSnapshotOf turns it into the prior set, and Update writes only if the row still holds
 * those values; a result of 0 means a stale edit. The other methods each open their own connection
 * from the factory, except UpdateCore, which joins the caller's transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Articoli;

/// <summary>Articolo header write model. Dapper inside the EF-owned transaction on create,
/// a narrow per-id UPDATE gated by the prior values, and the delete cascade.</summary>
public sealed class ArticoloWriteRepository : IArticoloWriteRepository
{
    /// <summary>
    /// Sequence name passed to Sequences.NextId when a new article id is allocated in
    /// CreateWithNewId.
    /// </summary>
    public const string SeqArticolo = "ARTN_ID_ARTICOLO";

    /// <summary>
    /// Value bound as IDKORD, ID_ORIGINE or the kord argument in the checklist block check and in
    /// every delete-cascade step keyed by module.
    /// </summary>
    private const int ArticoliKord = 4;

    /// <summary>
    /// Source of a fresh connection for every method except CreateWithNewId and UpdateCore.
    /// </summary>
    private readonly IDbConnectionFactory _db;
    /// <summary>
    /// Only CreateWithNewId uses the context; its connection and transaction also carry the Dapper
    /// statements there.
    /// </summary>
    private readonly SyrilioDbContext _ctx;

    // Delete-block message when the article is used in a material checklist.
    public const string UsedInMaterialChecklist =
        "Non è possibile eliminare questo articolo perché è utilizzato in alcune checklist materiali.";

    public ArticoloWriteRepository(IDbConnectionFactory db, SyrilioDbContext ctx)
    {
        _db = db;
        _ctx = ctx;
    }

    /// <summary>
    /// True when at least one article type row has this id, so a count above one still answers
    /// true.
    /// </summary>
    public bool TipoExists(int idTipoArticolo)
    {
        using var conn = _db.Create();
        return conn.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM ART_TIPI_ARTICOLO WHERE ID_TIPO_ARTICOLO = @id",
            new { id = idTipoArticolo }) > 0;
    }

    /// <summary>
    /// Same count-greater-than-zero test as TipoExists, against the goods categories table.
    /// </summary>
    public bool CategoriaExists(int idCategoriaMerce)
    {
        using var conn = _db.Create();
        return conn.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM ART_CATEGORIE_MERCE WHERE ID_CATEGORIA_MERCE = @id",
            new { id = idCategoriaMerce }) > 0;
    }

    // ── Picture slots (stored on ART_ANAGRAFICA) ──

    public byte[]? LoadFoto(int id)
    {
        // Returns null both when no row has this id and when the FOTO column is NULL, so callers
        // cannot tell the two apart.
        using var conn = _db.Create();
        return conn.QueryFirstOrDefault<byte[]>(
            "SELECT FOTO FROM ART_ANAGRAFICA WHERE ID_ARTICOLO = @id", new { id });
    }

    public byte[]? LoadFotoSecond(int id)
    {
        using var conn = _db.Create();
        return conn.QueryFirstOrDefault<byte[]>(
            "SELECT FOTO_SECOND FROM ART_ANAGRAFICA WHERE ID_ARTICOLO = @id", new { id });
    }

    // ── General tab read (for the optimistic baseline) ──

    /// <summary>The whole row — editable + the merge-extra header columns. The editor only EDITS
    /// the <see cref="Editable"/> set; the rest are carried through.</summary>
    public IDictionary<string, object?>? LoadForMerge(int id)
    {
        // The column list is Editable plus ID_PRODUTTORE and NOTE_HTML, which FormOf needs but the
        // prior-values gate does not compare.
        using var conn = _db.Create();
        return HeaderMergeRow.Read(conn, "ART_ANAGRAFICA", "ID_ARTICOLO", id,
            Editable, ["ID_PRODUTTORE", "NOTE_HTML"]);
    }

    /// <summary>Hydrate the editable fields from a <see cref="LoadForMerge"/> row.</summary>
    public static ArticoloForm FormOf(IDictionary<string, object?> r) => new()
    {
        CodArticolo = Cols.Str(r, "COD_ARTICOLO"),
        Descr = Cols.Str(r, "DESCR_ARTICOLO"),
        Stato = Cols.Str(r, "STATO"),
        ExtCode = Cols.Str(r, "EXT_CODE"),
        InternalExternal = Cols.Integer(r, "INTERNAL_EXTERNAL"),
        IdMarche = Cols.Integer(r, "ID_MARCHE"),
        IdTipoArticolo = Cols.Integer(r, "ID_TIPO_ARTICOLO"),
        IdCategoriaMerce = Cols.Integer(r, "ID_CATEGORIA_MERCE"),
        IdFamiglie = Cols.Integer(r, "ID_FAMIGLIE"),
        IdProduttore = Cols.Integer(r, "ID_PRODUTTORE"),
        ArtAcquisto = Cols.IsY(r, "ART_ACQUISTO"),
        ArtVendita = Cols.IsY(r, "ART_VENDITA"),
        CodUmGestione = Cols.Str(r, "COD_UM_GESTIONE"),
        CodUmAcquisto = Cols.Str(r, "COD_UM_ACQUISTO"),
        CodUmVendita = Cols.Str(r, "COD_UM_VENDITA"),
        PesoGestione = GDec(r, "PESO_GESTIONE"),
        PesoAcquisto = GDec(r, "PESO_ACQUISTO"),
        PesoVendita = GDec(r, "PESO_VENDITA"),
        LunghezzaGest = Cols.Integer(r, "LUNGHEZZA_GEST"),
        AltezzaGest = Cols.Integer(r, "ALTEZZA_GEST"),
        LarghezzaGest = Cols.Integer(r, "LARGHEZZA_GEST"),
        PzzoAcquisto = GDec(r, "PZZO_ACQUISTO"),
        PzzoVendita = GDec(r, "PZZO_VENDITA"),
        NoteBodyHtml = NoteHtml.UnwrapBody(Cols.Str(r, "NOTE_HTML")),
    };

    public IDictionary<string, object?>? LoadEditable(int id)
    {
        using var conn = _db.Create();
        // The select list is built from Editable, so the returned keys match those that
        // EditableSnapshotOf and the Update gate expect.
        var row = conn.Query(
            "SELECT " + string.Join(", ", Editable) + " FROM ART_ANAGRAFICA WHERE ID_ARTICOLO = @id",
            new { id }).ToList();
        // Dapper's untyped rows can be viewed as dictionaries; no row for the id gives null
        // instead of an empty map.
        return row.Count == 0 ? null : ((IDictionary<string, object?>)row[0]!).AsDict();
    }

    // ── Mutations ──

    /// <summary>Create with a new sequence id. <c>PROF_ID = 0</c>, the coefficients <c>1</c>;
    /// <c>DATA_INS = GETDATE()</c> applied after create; NOTE_HTML only when the column exists;
    /// <c>NOTE_TXT</c> from the stripped body.</summary>
    public int CreateWithNewId(ArticoloForm f, string? noteHtml, string? noteTxt)
    {
        // Everything until Commit runs in this transaction. If anything throws first, disposing
        // the uncommitted transaction rolls back the sequence step, the insert and the patches
        // together.
        using var tx = _ctx.Database.BeginTransaction();
        var conn = _ctx.Database.GetDbConnection();
        // The underlying ADO transaction is needed so the Dapper calls below enlist in the same
        // transaction that EF uses.
        var dbTx = tx.GetDbTransaction();
        // The id is taken inside the transaction, before the insert, so the entity can carry it
        // explicitly.
        int newId = Sequences.NextId(conn, dbTx, SeqArticolo);

        // Defaults on create: Stato "A", InternalExternal 1, Descr "" and COD_UM_GESTIONE "" when
        // missing, and 0 for every weight, size and price. IdTipoArticolo and IdCategoriaMerce
        // must be set, because .Value on a null throws before anything is saved.
        var e = new ArticoloEntity
        {
            IdArticolo = newId,
            ProfId = 0,
            CoeffConvAcqGest = 1,
            CoeffConvGestVen = 1,
            CodArticolo = f.CodArticolo?.Trim(),
            Descr = f.Descr?.Trim() ?? "",
            Stato = (f.Stato ?? "A").Trim(),
            ExtCode = f.ExtCode,
            // Default to Internal (1).
            InternalExternal = f.InternalExternal ?? 1,
            // ID_MARCHE is nullable.
            IdMarche = f.IdMarche,
            IdTipoArticolo = f.IdTipoArticolo!.Value,
            // The category is required on create.
            IdCategoriaMerce = f.IdCategoriaMerce!.Value,
            // ID_FAMIGLIE is nullable.
            IdFamiglie = f.IdFamiglie,
            IdProduttore = f.IdProduttore,
            ArtAcquisto = f.ArtAcquisto ? "Y" : "N",
            ArtVendita = f.ArtVendita ? "Y" : "N",
            // `cod_um_gestione` is NOT NULL no-default.
            CodUmGestione = (f.CodUmGestione ?? "").Trim(),
            CodUmAcquisto = f.CodUmAcquisto,
            CodUmVendita = f.CodUmVendita,
            PesoGestione = f.PesoGestione ?? 0,
            PesoAcquisto = f.PesoAcquisto ?? 0,
            PesoVendita = f.PesoVendita ?? 0,
            LunghezzaGest = f.LunghezzaGest ?? 0,
            AltezzaGest = f.AltezzaGest ?? 0,
            LarghezzaGest = f.LarghezzaGest ?? 0,
            PzzoAcquisto = f.PzzoAcquisto ?? 0,
            PzzoVendita = f.PzzoVendita ?? 0,
            NoteTxt = noteTxt,
        };
        _ctx.Articoli.Add(e);
        // The row must exist before the two Dapper UPDATEs below can touch it, so the save comes
        // first.
        _ctx.SaveChanges();

        // Overwrite DATA_INS to server time.
        conn.Execute("UPDATE ART_ANAGRAFICA SET DATA_INS = GETDATE() WHERE ID_ARTICOLO = @id",
            new { id = newId }, dbTx);
        // NOTE_HTML is not on the entity, so it is written by a separate statement and skipped
        // when the schema lacks the column.
        if (SchemaColumns.Has(conn, "ART_ANAGRAFICA", "NOTE_HTML", dbTx))
            conn.Execute("UPDATE ART_ANAGRAFICA SET NOTE_HTML = @noteHtml WHERE ID_ARTICOLO = @id",
                new { noteHtml, id = newId }, dbTx);

        tx.Commit();
        return newId;
    }

    /// <summary>Hand-written narrow per-id UPDATE. The update columns + NOTE_HTML (when present),
    /// gated by the optimistic prior-values <c>WHERE</c>; 0 rows ⇒ stale-edit.</summary>
    public int Update(int id, ArticoloForm f, string? noteHtml, string? noteTxt, IDictionary<string, object?> prior)
    {
        using var conn = _db.Create();
        // A null noteTxt is replaced by what NoteHtml.PlainOnly returns for this row. NOTE_TXT is
        // always in this SET list, and the null would otherwise be written as given.
        noteTxt ??= NoteHtml.PlainOnly(conn, "ART_ANAGRAFICA", "ID_ARTICOLO", id);
        // Each entry becomes "COL = @param", for example "STATO = @stato", and the names match
        // those that FormParameters adds.
        var cols = UpdateCols.Select(c => $"{c.Col} = @{c.Param}").ToList();
        // When the column exists it is set to noteHtml as passed, including null.
        if (SchemaColumns.Has(conn, "ART_ANAGRAFICA", "NOTE_HTML"))
            cols.Add("NOTE_HTML = @noteHtml");

        var sql = new StringBuilder("UPDATE ART_ANAGRAFICA SET ");
        sql.Append(string.Join(", ", cols));
        sql.Append(" WHERE ID_ARTICOLO = @id");
        // The SET parameters come first; the gate below adds p0, p1, … to the same bag.
        var dp = FormParameters(id, f, noteHtml, noteTxt);
        int n = 0;
        // Nullable-aware gate on the prior values — a NULL prior matches with IS NULL.
        foreach (var col in HeaderMergeRow.PriorColumns(Editable, prior, "ID_PRODUTTORE", "NOTE_HTML"))
        {
            // The index advances for every gated column, including IS NULL ones, so names can
            // skip. With priors A=null, B="x", C=5 the gate becomes "AND (A IS NULL) AND (B = @p1
            // …) AND (C = @p2)", and p0 is never bound.
            var p = "p" + n;
            var val = prior.TryGetValue(col, out var v) ? v : null;
            // "col = NULL" is never true in SQL, so a null prior needs IS NULL or the update would
            // always miss.
            if (val is null)
                sql.Append($" AND ({col} IS NULL)");
            else if (val is string)
            {
                // A binary collation makes case, accent or trailing-character differences count as
                // a change rather than compare equal.
                sql.Append($" AND ({col} = @{p} COLLATE Latin1_General_BIN2)"); // byte-exact
                dp.Add(p, val);
            }
            else
            {
                sql.Append($" AND ({col} = @{p})");
                dp.Add(p, val);
            }
            n++;
        }
        // Returns the affected row count. 0 means the id is gone or some gated column no longer
        // holds its prior value.
        return conn.Execute(sql.ToString(), dp);
    }

    /// <summary>
    /// Update used inside the caller's transaction (duplication): writes the form's update columns
    /// on the row, without the prior-values gate. A null note request keeps the stored notes
    /// (NOTE_TXT and NOTE_HTML stay as they are).
    /// </summary>
    public static int UpdateCore(IDbConnection conn, IDbTransaction tx, int id, ArticoloForm f, string? noteHtml, string? noteTxt)
    {
        // A null noteTxt drops NOTE_TXT from the SET list, so the stored text is kept instead of
        // cleared.
        var cols = UpdateCols.Where(c => noteTxt is not null || c.Col != "NOTE_TXT").Select(c => $"{c.Col} = @{c.Param}").ToList();
        // NOTE_HTML is written only when both a value is given and the column exists; the check
        // runs inside the caller's transaction.
        if (noteHtml is not null && SchemaColumns.Has(conn, "ART_ANAGRAFICA", "NOTE_HTML", tx))
            cols.Add("NOTE_HTML = @noteHtml");
        // No WHERE beyond the id, so concurrent changes are overwritten. The caller owns commit
        // and rollback.
        return conn.Execute($"UPDATE ART_ANAGRAFICA SET {string.Join(", ", cols)} WHERE ID_ARTICOLO = @id",
            FormParameters(id, f, noteHtml, noteTxt), tx);
    }

    /// <summary>The SET parameters of the update columns, named as in UpdateCols.</summary>
    private static DynamicParameters FormParameters(int id, ArticoloForm f, string? noteHtml, string? noteTxt)
    {
        // All 26 parameters are added every time, whichever columns the SET and gate end up using.
        var dp = new DynamicParameters();
    dp.Add("id", id);
    dp.Add("codArticolo", f.CodArticolo?.Trim());
    // Unlike create, a null description stays null here instead of becoming "".
    dp.Add("descr", f.Descr?.Trim());
    // Same defaulting as create: a missing state becomes "A" and is trimmed.
    dp.Add("stato", (f.Stato ?? "A").Trim());
    dp.Add("extCode", f.ExtCode);
    // Unlike create, no default of 1 is applied; a null goes out as null.
    dp.Add("internalExternal", f.InternalExternal);
    dp.Add("idMarche", f.IdMarche);
    dp.Add("idTipoArticolo", f.IdTipoArticolo);
    dp.Add("idCategoriaMerce", f.IdCategoriaMerce);
    dp.Add("idFamiglie", f.IdFamiglie);
    dp.Add("idProduttore", f.IdProduttore);
    dp.Add("artAcquisto", f.ArtAcquisto ? "Y" : "N");
    dp.Add("artVendita", f.ArtVendita ? "Y" : "N");
    // Mirrors create: a null unit becomes "" and is trimmed.
    dp.Add("codUmGestione", (f.CodUmGestione ?? "").Trim());
    dp.Add("codUmAcquisto", f.CodUmAcquisto);
    dp.Add("codUmVendita", f.CodUmVendita);
    // Missing weights, dimensions and prices are written as 0, as on create.
    dp.Add("pesoGestione", f.PesoGestione ?? 0);
    dp.Add("pesoAcquisto", f.PesoAcquisto ?? 0);
    dp.Add("pesoVendita", f.PesoVendita ?? 0);
    dp.Add("lunghezzaGest", f.LunghezzaGest ?? 0);
    dp.Add("altezzaGest", f.AltezzaGest ?? 0);
    dp.Add("larghezzaGest", f.LarghezzaGest ?? 0);
    dp.Add("pzzoAcquisto", f.PzzoAcquisto ?? 0);
    dp.Add("pzzoVendita", f.PzzoVendita ?? 0);
    dp.Add("noteHtml", noteHtml);
    dp.Add("noteTxt", noteTxt);
        return dp;
    }

    // ── The two picture slots ──

    public int SaveFoto(int id, byte[] data)
    {
        // Returns 0 when no row has this id; the bytes are stored as given.
        using var conn = _db.Create();
        return conn.Execute("UPDATE ART_ANAGRAFICA SET FOTO = @p WHERE ID_ARTICOLO = @id", new { p = data, id });
    }

    /// <summary>
    /// Sets the slot to NULL, so a later LoadFoto returns null.
    /// </summary>
    public int ClearFoto(int id)
    {
        using var conn = _db.Create();
        return conn.Execute("UPDATE ART_ANAGRAFICA SET FOTO = NULL WHERE ID_ARTICOLO = @id", new { id });
    }

    public int SaveFotoSecond(int id, byte[] data)
    {
        using var conn = _db.Create();
        return conn.Execute("UPDATE ART_ANAGRAFICA SET FOTO_SECOND = @p WHERE ID_ARTICOLO = @id", new { p = data, id });
    }

    public int ClearFotoSecond(int id)
    {
        using var conn = _db.Create();
        return conn.Execute("UPDATE ART_ANAGRAFICA SET FOTO_SECOND = NULL WHERE ID_ARTICOLO = @id", new { id });
    }

    /// <summary>
    /// Runs outside any transaction; DeleteCascade repeats the check under its lock.
    /// </summary>
    public string? DeleteBlockReason(int id)
    {
        using var conn = _db.Create();
        return BlockReason(conn, null, id);
    }

    private static string? BlockReason(IDbConnection conn, IDbTransaction? tx, int id)
    {
        // Link-based reasons win. Only when RecordLinks reports none is the material checklist
        // counted.
        var links = RecordDelete.LinkBlockReason(conn, tx, RecordLinks.Articolo, id);
        // A count above zero gives the fixed checklist message; otherwise null means deletion is
        // allowed.
        return links ?? (conn.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM MAN_PRG_MATERIALI_CHKLIST WHERE IDKORD = @kord AND IDMODULE = @id",
            new { kord = ArticoliKord, id }, tx) > 0 ? UsedInMaterialChecklist : null);
    }

    /// <summary>Delete cascade: lock, re-check the block reasons, delete the linked files and
    /// documents, the per-doc tables, own references and correspondences, then the header.</summary>
    public int DeleteCascade(int id)
    {
        using var conn = _db.Create();
        // The connection is opened explicitly because BeginTransaction needs an open connection.
        conn.Open();
        using var tx = conn.BeginTransaction();
        // Serialize the Delete against a concurrent save of the same row.
        if (!RecordDelete.LockTestata(conn, tx, "ART_ANAGRAFICA", "ID_ARTICOLO", id)) return 0;
        // The check is repeated after the lock, so a link added since a DeleteBlockReason call
        // still blocks the delete.
        var reason = BlockReason(conn, tx, id);
        // Throwing leaves the transaction uncommitted, and its disposal rolls back the lock.
        if (reason != null) throw ApiException.Validation("id", reason);

        // DOC_FILES rows are found through DOC_ALTRI_FILE, so this must run before that table's
        // rows are deleted, or the subquery would match nothing.
        conn.Execute(
            "\r\n            DELETE FROM DOC_FILES WHERE ID_DOC_FILE IN\r\n              (SELECT ID_DOC_FILE FROM DOC_ALTRI_FILE WHERE ID_ORIGINE = @kord AND ID_ARTICOLO = @id)",
            new { kord = ArticoliKord, id }, tx);
        conn.Execute("DELETE FROM DOC_ALTRI_FILE WHERE ID_ORIGINE = @kord AND ID_ARTICOLO = @id",
            new { kord = ArticoliKord, id }, tx);
        conn.Execute("DELETE FROM ART_DOCUMENTI WHERE ID_ARTICOLO = @id", new { id }, tx);
        // The shared per-module cleanups are keyed by ArticoliKord and this id.
        RecordDelete.DeleteExternalDocs(conn, tx, ArticoliKord, id);
        RecordDelete.DeleteSpreadsheets(conn, tx, ArticoliKord, id);
        RecordDelete.DeletePromemoria(conn, tx, ArticoliKord, id);
        RecordDelete.DeleteCdata(conn, tx, ArticoliKord, id);
        RecordDelete.DeleteOwnReferences(conn, tx, ArticoliKord, id);
        conn.Execute("DELETE FROM ART_CORRISPONDENZE WHERE ID_ARTICOLO = @id", new { id }, tx);
        // The header goes last, after every dependent row. Its count is the method's result.
        int rows = conn.Execute("DELETE FROM ART_ANAGRAFICA WHERE ID_ARTICOLO = @id", new { id }, tx);
        tx.Commit();
        return rows;
    }

    /// <summary>The optimistic prior snapshot from a <see cref="LoadEditable"/> dictionary,
    /// normalised to <see cref="Editable"/> set (absent ⇒ <c>null</c>). Lets a caller exercise
    /// <see cref="Update"/> directly.</summary>
    public static System.Collections.Generic.Dictionary<string, object?> EditableSnapshotOf(
        System.Collections.Generic.IDictionary<string, object?> row)
    {
        // Ordinal keys, sized to Editable, hold exactly the 22 editable columns.
        var snap = new System.Collections.Generic.Dictionary<string, object?>(
            Editable.Length, System.StringComparer.Ordinal);
        // Every Editable column gets an entry, null when the row lacks it; columns not in Editable
        // are dropped. This matches the null-as-IS-NULL rule in Update.
        foreach (var col in Editable)
            snap[col] = row.TryGetValue(col, out var v) ? v : null;
        return snap;
    }

    // ── Data ──

    /// <summary>The prior-values gate's comparison set — the 22 editable columns only (the
    /// general tab's).</summary>
    public static readonly string[] Editable =
    [
        "COD_ARTICOLO", "DESCR_ARTICOLO", "STATO", "EXT_CODE", "INTERNAL_EXTERNAL", "ID_MARCHE",
        "ID_TIPO_ARTICOLO", "ID_CATEGORIA_MERCE", "ID_FAMIGLIE", "ART_ACQUISTO", "ART_VENDITA",
        "COD_UM_GESTIONE", "COD_UM_ACQUISTO", "COD_UM_VENDITA",
        "PESO_GESTIONE", "PESO_ACQUISTO", "PESO_VENDITA",
        "LUNGHEZZA_GEST", "ALTEZZA_GEST", "LARGHEZZA_GEST", "PZZO_ACQUISTO", "PZZO_VENDITA",
    ];

    /// <summary>Update columns — the editable columns plus <c>ID_PRODUTTORE</c> and <c>NOTE_TXT</c>;
    /// <c>DATA_INS</c>/<c>DATA_VARIAZIONE</c> stay out and <c>NOTE_HTML</c> is added only when
    /// the column exists.</summary>
    private static readonly (string Col, string Param)[] UpdateCols =
    [
        ("COD_ARTICOLO", "codArticolo"), ("DESCR_ARTICOLO", "descr"), ("STATO", "stato"),
        ("EXT_CODE", "extCode"), ("INTERNAL_EXTERNAL", "internalExternal"), ("ID_MARCHE", "idMarche"),
        ("ID_TIPO_ARTICOLO", "idTipoArticolo"), ("ID_CATEGORIA_MERCE", "idCategoriaMerce"),
        ("ID_FAMIGLIE", "idFamiglie"), ("ID_PRODUTTORE", "idProduttore"), ("ART_ACQUISTO", "artAcquisto"),
        ("ART_VENDITA", "artVendita"), ("COD_UM_GESTIONE", "codUmGestione"), ("COD_UM_ACQUISTO", "codUmAcquisto"), ("COD_UM_VENDITA", "codUmVendita"),
        ("PESO_GESTIONE", "pesoGestione"), ("PESO_ACQUISTO", "pesoAcquisto"), ("PESO_VENDITA", "pesoVendita"),
        ("LUNGHEZZA_GEST", "lunghezzaGest"), ("ALTEZZA_GEST", "altezzaGest"), ("LARGHEZZA_GEST", "larghezzaGest"),
        ("PZZO_ACQUISTO", "pzzoAcquisto"), ("PZZO_VENDITA", "pzzoVendita"), ("NOTE_TXT", "noteTxt"),
    ];

    /// <summary>
    /// A missing key or a null value gives null. Anything else goes through Convert with the
    /// invariant culture, so a string "1.5" reads as 1.5 whatever the server locale.
    /// </summary>
    internal static decimal? GDec(IDictionary<string, object?> r, string col) =>
        r.TryGetValue(col, out var v) && v is not null
            ? Convert.ToDecimal(v, System.Globalization.CultureInfo.InvariantCulture) : null;
}
