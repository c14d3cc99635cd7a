using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Consultazioni;
using Syrilio.Evento.Domain;

namespace Syrilio.Preferiti;

/// <summary>All preferiti SQL. Recents and favourites are stored with the record's current
/// description. A browse with no viewable module yields empty groups — it never compiles a
/// query with an empty <c>IN</c> list.</summary>
public class PreferitiRepository
{
    private readonly IDbConnectionFactory _db;

    private const string ItemCols = """

        X.APPID, X.OBJID, X.DESC1, X.DESC2,
        'Rev. ' + CASE WHEN DR.NRO_REVISIONE < 10 THEN '0' ELSE '' END + CAST(DR.NRO_REVISIONE AS varchar(10)) AS REV,
        DR.ID_DOCUMENTO, DD.ID_CARTELLA, CTS.DESCR_TIPO_CESPITE AS TIPO
        """;

    private const string AziendaliForbidden = "Non hai il permesso di gestire i preferiti aziendali.";

    public PreferitiRepository(IDbConnectionFactory db)
    {
        _db = db;
    }

    /// <summary>The record's current description, read from its source and cut to 250
    /// characters; null when the module has no description or the record is gone.</summary>
    internal static string? Desc1(IDbConnection conn, IDbTransaction? tx, int kordApp, int objId)
    {
        var spec = PreferitiRules.DescFor(kordApp);
        if (spec is null) return null;
        // The row exposes the description parts as columns P0..Pn, which are read back in order of
        // spec.Parts.
        var row = conn.QueryFirstOrDefault(PreferitiRules.DescSql(spec), new { id = objId }, tx);
        if (row is null) return null; // removed record – nothing to keep, refuse
        var dict = DapperExtensions.AsDict((IDictionary<string, object?>)row);
        var raw = Enumerable.Range(0, spec.Parts.Count).Select(i => Cols.Str(dict, $"P{i}")).ToArray();
        // Cut to 250 characters, the same limit applied to favourite names.
        return PreferitiRules.Cut(PreferitiRules.PrepareFavItem(raw), 250);
    }

    // ---------------- RecentActivity log ----------------

    /// <summary>Logs a visit: true unless the source record is gone. Serialized on the
    /// (UTENTE,APPID,OBJID) shape; each group keeps the user's 10 newest entries.</summary>
    public virtual bool LogRecent(int userId, int kordApp, int objId)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        var desc = Desc1(conn, tx, kordApp, objId);
        // Returning before Commit lets disposal roll back the empty transaction, and the visit to
        // a missing record is not logged.
        if (desc is null) return false;

        // UPDLOCK with HOLDLOCK keeps the key range locked until commit, so two concurrent visits
        // to the same record cannot both miss the row and both insert it.
        var existingId = conn.ExecuteScalar<int?>(
            """
            SELECT TOP (1) ID_RECENT_ACTIVITY FROM NGT_RECENT_ACTIVITY WITH (UPDLOCK, HOLDLOCK)
            WHERE UTENTE = @userId AND APPID = @kordApp AND OBJID = @objId
            """, new { userId, kordApp, objId }, tx);

        if (existingId is not null)
        {
            conn.Execute("""
                UPDATE NGT_RECENT_ACTIVITY
                SET COUNTER = ISNULL(COUNTER, 0) + 1, DESC1 = @desc, DESC2 = '', UPD_DATETIME = GETDATE()
                WHERE UTENTE = @userId AND APPID = @kordApp AND OBJID = @objId
                """, new { userId, kordApp, objId, desc }, tx);
        }
        else
        {
            var newId = Sequences.NextId(conn, tx, "NGTN_ID_RECENT_ACTIVITY");
            conn.Execute("""
                INSERT INTO NGT_RECENT_ACTIVITY (ID_RECENT_ACTIVITY, UTENTE, APPID, OBJID, COUNTER, DESC1, DESC2, UPD_DATETIME)
                VALUES (@id, @userId, @kordApp, @objId, 1, @desc, '', GETDATE())
                """, new { id = newId, userId, kordApp, objId, desc }, tx);

            // Immediate eviction, scoped to this user: anything beyond the newest 10 within the
            // record's group goes.
            var group = PreferitiRules.GroupWhere(kordApp);
            // Eviction runs only after an insert, because an update never raises the group's
            // count. The TOP (10) subquery keeps the newest ten by UPD_DATETIME within this user's
            // group, so the row just inserted always survives.
            conn.Execute($"""
                DELETE FROM NGT_RECENT_ACTIVITY
                WHERE UTENTE = @userId AND {group}
                  AND ID_RECENT_ACTIVITY NOT IN (
                      SELECT TOP (10) ID_RECENT_ACTIVITY FROM NGT_RECENT_ACTIVITY
                      WHERE UTENTE = @userId AND {group} ORDER BY UPD_DATETIME DESC)
                """, new { userId }, tx);
        }
        tx.Commit();
        return true;
    }

    /// <summary>The document's first valid revision, falling back to its newest revision when
    /// none is valid.</summary>
    public virtual int? DocumentRevision(int idDocumento)
    {
        using var conn = _db.Create();
        // COALESCE picks the first valid revision. When V_DOC_REVISIONI_VALIDE has none, it falls
        // back to the highest ID_REVISIONE, and gives null when the document has no revisions.
        return conn.ExecuteScalar<int?>(
            """
            SELECT COALESCE(
                (SELECT TOP (1) ID_REVISIONE FROM V_DOC_REVISIONI_VALIDE WHERE ID_DOCUMENTO = @idDocumento),
                (SELECT MAX(ID_REVISIONE) FROM DOC_REVISIONI WHERE ID_DOCUMENTO = @idDocumento))
            """, new { idDocumento });
    }

    // ---------------- Menu ----------------

    private static PreferitoItem ToItem(ItemRow r, bool aziendale) => new(
        r.Id, r.APPID, r.OBJID, r.DESC1 ?? "",
        string.IsNullOrEmpty(r.DESC2) ? null : r.DESC2,
        r.APPID == NgtKordApp.COMPARTO && !string.IsNullOrWhiteSpace(r.TIPO)
            ? r.TIPO!.Trim() : PreferitiRules.ModuleCaption(r.APPID),
        aziendale, r.REV, r.ID_DOCUMENTO, r.ID_CARTELLA);

    /// <summary>
    /// Revision items go in the second list and every other module in the first. take is applied to
    /// each list separately, so recents can show up to 10 of each.
    /// </summary>
    private static PreferitiGruppo Split(IEnumerable<PreferitoItem> items, int take = int.MaxValue)
    {
        var all = items.ToList();
        return new PreferitiGruppo(
            all.Where(i => i.KordApp != NgtKordApp.REVISION).Take(take).ToList(),
            all.Where(i => i.KordApp == NgtKordApp.REVISION).Take(take).ToList());
    }

    /// <summary>Three groups split by form: the user's 10 newest recents per group; the user's
    /// favourites; the shared ("Aziendali") ones. Saved filters are the user's own plus the
    /// shared ones, only for modules the user may view.</summary>
    public virtual PreferitiMenu Menu(int userId, bool canManageAziendali, IReadOnlyCollection<int> kords)
    {
        using var conn = _db.Create();
        // Dapper expands IN @kords into a parameter list, and an empty collection cannot make a
        // valid IN. The result is all empty groups with the caller's permission flag.
        if (kords.Count == 0) return new PreferitiMenu( // IN () would not compile, and there is nothing viewable anyway
            new PreferitiGruppo([], []), new PreferitiGruppo([], []), new PreferitiGruppo([], []),
            new PreferitiFiltri([], []), canManageAziendali);

        var recents = conn.Query<ItemRow>(
            $"""
            SELECT X.ID_RECENT_ACTIVITY AS Id, {ItemCols}
            FROM NGT_RECENT_ACTIVITY X {DocJoin}
            WHERE X.UTENTE = @userId AND X.APPID IN @kords AND {PreferitiRules.NotHiddenEvento("X")}
            ORDER BY X.UPD_DATETIME DESC
            """, new { userId, kords }).Select(r => ToItem(r, false));

        // User favourites and shared ones, both ordered by DESC2, DESC1.
        var favs = conn.Query<ItemRow>(
            $"""
            SELECT X.ID_FAVOURITE_ACTIVITY AS Id, X.IS_PERSONALI, {ItemCols}
            FROM NGT_FAVOURITE_ACTIVITY X {DocJoin}
            WHERE ((X.IS_PERSONALI = 'Y' AND X.UTENTE = @userId) OR X.IS_PERSONALI = 'N')
              AND X.APPID IN @kords AND {PreferitiRules.NotHiddenEvento("X")}
            ORDER BY X.DESC2, X.DESC1
            """, new { userId, kords }).ToList();

        // The recents query returns all rows. The per-group cap of 10 is applied here after
        // ordering, even though LogRecent already evicts beyond ten.
        return new PreferitiMenu(
            Split(recents, 10),
            Split(favs.Where(r => r.IS_PERSONALI != "N").Select(r => ToItem(r, false))),
            Split(favs.Where(r => r.IS_PERSONALI == "N").Select(r => ToItem(r, true))),
            Filtri(conn, userId, kords), canManageAziendali);
    }

    /// <summary>The filter listing and its SUBSET caption: event classes are labelled by their
    /// class name, cespiti by the type name of their infrastructure root. Pick filters are
    /// left out.</summary>
    internal static string FiltriSql() => $"""

            SELECT F.ID_CONSULT_FILTER, F.KORD, F.TAB_ID, F.DESCR_FILTER, F.IS_SHARED,
                   CASE WHEN F.KORD = {NgtKordApp.EVENTI} THEN EC.DESCR_CLASSE
                        WHEN F.KORD = {NgtKordApp.COMPARTO} THEN CTS.DESCR_TIPO_CESPITE END AS SUBSET
            FROM QW_CONSULT_FILTERS F
            LEFT JOIN EVA_CLASSI_EVENTO EC ON F.KORD = {NgtKordApp.EVENTI}
                 AND F.TAB_ID = CONCAT('@subset:', EC.ID_CLASSE)
            OUTER APPLY (SELECT TOP (1) T.DESCR_TIPO_CESPITE FROM CES_TIPI_CESPITE T
                         WHERE F.KORD = {NgtKordApp.COMPARTO}
                           AND F.TAB_ID = CONCAT('@subset:', T.ID_TIPO_CESPITE)
                         ORDER BY CASE WHEN T.ID_TIPI_INFRSTR = T.ID_TIPO_CESPITE THEN 0 ELSE 1 END, T.ID_TIPI_INFRSTR) CTS
            WHERE F.TAB_ID NOT LIKE '@pick%'
              AND (F.ID_UTENTE = @userId OR F.IS_SHARED = 'Y') -- ConsultazioneFilterRepository.List's own predicate
              AND (EC.ID_CLASSE IS NULL OR {HiddenClass.Visible("EC")})
              AND F.KORD IN @kords
            ORDER BY F.DESCR_FILTER
            """;

    private static PreferitiFiltri Filtri(IDbConnection conn, int userId, IReadOnlyCollection<int> kords)
    {
        // A blank SUBSET falls back to the module caption. Event classes get the module caption as
        // a prefix, while cespite types use the type name alone.
        PreferitoFiltro To(FilterRow r) => new(
            r.ID_CONSULT_FILTER, r.KORD, ConsultazioneFilterRepository.SubModuleOf(r.TAB_ID!), r.DESCR_FILTER ?? "",
            string.IsNullOrWhiteSpace(r.SUBSET) ? PreferitiRules.ModuleCaption(r.KORD)
                // Consultazioni shows the event class after "Consultazioni"; the cespiti
                // favourites keep the plain label.
                : r.KORD == NgtKordApp.EVENTI ? PreferitiRules.ModuleCaption(NgtKordApp.EVENTI) + " " + r.SUBSET!.Trim()
                : r.SUBSET!.Trim());

        // Both checks are needed even though Menu already returns early on empty kords: an empty
        // kords cannot make a valid IN, and the filter table may be absent.
        if (kords.Count == 0 || !ConsultazioneFilterRepository.TableExists(conn))
            return new PreferitiFiltri([], []);

        var rows = conn.Query<FilterRow>(FiltriSql(), new { userId, kords }).ToList();
        return new PreferitiFiltri(
            [.. rows.Where(r => r.IS_SHARED != "Y").Select(To)],
            [.. rows.Where(r => r.IS_SHARED == "Y").Select(To)]);
    }

    private sealed class ItemRow
    {
        public int Id { get; set; }
        public int APPID { get; set; }
        public int OBJID { get; set; }
        public string? DESC1 { get; set; }
        public string? DESC2 { get; set; }
        public string? IS_PERSONALI { get; set; }
        // set on joined branches only
        public string? REV { get; set; }
        public int? ID_DOCUMENTO { get; set; }
        public int? ID_CARTELLA { get; set; }
        public string? TIPO { get; set; }
    }

    private sealed class FilterRow
    {
        public int ID_CONSULT_FILTER { get; set; }
        public int KORD { get; set; }
        public string? TAB_ID { get; set; }
        public string? DESCR_FILTER { get; set; }
        public string? IS_SHARED { get; set; }
        public string? SUBSET { get; set; }
    }

    // Document revision "Rev. " + zero-padded number with its document and folder, and the
    // comparto's cespite type description. Null off those branches.
    private static readonly string DocJoin = $"""

        LEFT JOIN DOC_REVISIONI DR ON X.APPID = {NgtKordApp.REVISION} AND DR.ID_REVISIONE = X.OBJID
        LEFT JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO = DR.ID_DOCUMENTO
        LEFT JOIN CES_ANAGRAFICA CA ON X.APPID = {NgtKordApp.COMPARTO} AND CA.ID_CESPITE = X.OBJID
        LEFT JOIN CES_TIPI_CESPITE CTS ON CTS.ID_TIPI_INFRSTR = CA.ID_TIPO_CESPITE
        """;

    // ---------------- Record-scoped flag + dialog apply ----------------

    /// <summary>The current record's personal favourite (id and name) with its default name;
    /// null when the record is gone.</summary>
    public virtual PreferitoRecord? ForRecord(int userId, int kordApp, int objId)
    {
        using var conn = _db.Create();
        var desc = Desc1(conn, null, kordApp, objId);
        if (desc is null) return null;
        var personale = conn.QueryFirstOrDefault<(int Id, string Name)>(
            "SELECT TOP (1) ID_FAVOURITE_ACTIVITY, DESC2 FROM NGT_FAVOURITE_ACTIVITY WHERE UTENTE = @userId AND APPID = @kordApp AND " + PreferitiRules.SameRecord(kordApp) + " AND IS_PERSONALI = 'Y' ORDER BY ID_FAVOURITE_ACTIVITY",
            new { userId, kordApp, objId });
        var modulo = PreferitiRules.ModuleCaption(kordApp);
        var fallback = PreferitiRules.DefaultName(modulo, desc);
        // With no personal favourite, QueryFirstOrDefault returns a default tuple whose Id is 0.
        // Sequence ids are taken as positive, so 0 means "none".
        return personale.Id > 0
            ? new PreferitoRecord(personale.Id, personale.Name, fallback)
            : new PreferitoRecord(null, null, fallback);
    }

    /// <summary>Saves the record as a personal favourite: update-or-insert with the given name,
    /// in one transaction.</summary>
    public virtual int? SaveRecord(int userId, int kordApp, int objId, string nome)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        var result = Upsert(conn, tx, userId, kordApp, objId, nome, false);
        tx.Commit();
        return result;
    }

    private static int? Upsert(IDbConnection conn, IDbTransaction tx, int userId, int kordApp, int objId,
        string nome, bool aziendale)
    {
        var desc = Desc1(conn, tx, kordApp, objId);
        if (desc is null) return null;
        var flag = aziendale ? "N" : "Y";
        // A blank name is replaced by the default built from the module caption and description,
        // and the result is trimmed and cut to 250.
        var nome2 = PreferitiRules.Cut(string.IsNullOrWhiteSpace(nome)
            ? PreferitiRules.DefaultName(PreferitiRules.ModuleCaption(kordApp), desc) : nome.Trim(), 250);

        // Shared rows are matched across all users, so only one shared favourite exists per
        // record. Personal rows also match on UTENTE. When duplicates exist, the lowest id is the
        // one that gets updated.
        var existingId = conn.ExecuteScalar<int?>($"""
            SELECT TOP (1) ID_FAVOURITE_ACTIVITY FROM NGT_FAVOURITE_ACTIVITY WITH (UPDLOCK, HOLDLOCK)
            WHERE APPID = @kordApp AND {PreferitiRules.SameRecord(kordApp)} AND IS_PERSONALI = @flag
              {(aziendale ? "" : "AND UTENTE = @userId")}
            ORDER BY ID_FAVOURITE_ACTIVITY
            """, new { userId, kordApp, objId, flag }, tx);

        if (existingId is { } id)
        {
            // OBJID is rewritten because SameRecord may match a row stored under a different OBJID
            // for the same record. The row then points to the object id just saved.
            conn.Execute("""
                UPDATE NGT_FAVOURITE_ACTIVITY
                SET COUNTER = ISNULL(COUNTER, 0) + 1, OBJID = @objId, DESC1 = @desc, DESC2 = @name, UPD_DATETIME = GETDATE()
                WHERE ID_FAVOURITE_ACTIVITY = @id
                """, new { id, objId, desc, name = nome2 }, tx);
            return id;
        }
        var newId = Sequences.NextId(conn, tx, "NGTN_ID_FAVOURITE_ACTIVITY");
        conn.Execute("""
            INSERT INTO NGT_FAVOURITE_ACTIVITY
                (ID_FAVOURITE_ACTIVITY, UTENTE, APPID, OBJID, COUNTER, DESC1, DESC2, UPD_DATETIME, IS_PERSONALI)
            VALUES (@newId, @userId, @kordApp, @objId, 1, @desc, @name, GETDATE(), @flag)
            """, new { newId, userId, kordApp, objId, desc, name = nome2, flag }, tx);
        return newId;
    }

    /// <summary>The id's group as the caller may manage it: true for a shared row when the
    /// caller may manage shared ones, false for the caller's own personal row, null otherwise
    /// (also when the row does not exist). UPDLOCK holds the row until the write.</summary>
    private static bool? Kind(IDbConnection conn, IDbTransaction? tx, int userId, int id, bool canManageAziendali)
    {
        var row = conn.QueryFirstOrDefault<(int UTENTE, string? IS_PERSONALI)>(
            "SELECT UTENTE, IS_PERSONALI FROM NGT_FAVOURITE_ACTIVITY WITH (UPDLOCK) WHERE ID_FAVOURITE_ACTIVITY = @id",
            new { id }, tx);
        // A missing row leaves the tuple at its default, so a null IS_PERSONALI is read as "not
        // found". A stored row with a null flag is treated the same way.
        if (row.IS_PERSONALI is null) return null;
        var aziendale = row.IS_PERSONALI == "N";
        if (aziendale)
            return canManageAziendali ? true : null;
        return row.UTENTE == userId ? false : null;
    }

    /// <summary>Applies the whole dialog in ONE transaction, so a failure changes nothing.
    /// Rename and remove only touch rows the caller may manage; adds keep the record's name on
    /// existing rows like Upsert.</summary>
    public virtual void Apply(int userId, PreferitiGestione changes, bool canManageAziendali)
    {
        // The permission check runs before any connection opens, so a caller without shared rights
        // who sends shared changes gets Forbidden with nothing written. An all-empty shared list
        // still passes.
        RequireAziendali(changes, canManageAziendali);

        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // Personal changes are applied before shared ones, in the same transaction. An exception
        // from either list skips Commit, and disposing the transaction rolls everything back.
        ApplyList(conn, tx, userId, changes.Personali, false, canManageAziendali);
        ApplyList(conn, tx, userId, changes.Aziendali, true, canManageAziendali);
        tx.Commit();
    }

    internal static void RequireAziendali(PreferitiGestione changes, bool canManageAziendali)
    {
        if (!canManageAziendali && changes.Aziendali is { } aziendali && !IsEmpty(aziendali))
            throw ApiException.Forbidden(AziendaliForbidden); // whole save aborts
    }

    private static bool IsEmpty(PreferitiChanges c) =>
        (c.Add?.Count ?? 0) == 0 && (c.Rename?.Count ?? 0) == 0 && (c.Remove?.Count ?? 0) == 0;

    private static void ApplyList(IDbConnection conn, IDbTransaction tx, int userId,
        PreferitiChanges? c, bool aziendale, bool canManageAziendali)
    {
        void Own(int id)
        {
            // Kind returns true for a manageable shared row, false for the caller's own personal
            // row, null otherwise. Comparing with the list's flag rejects a personal id sent in
            // the shared list and the reverse, besides unknown or foreign ids.
            if (Kind(conn, tx, userId, id, canManageAziendali) != aziendale)
                throw ApiException.NotFound("Preferito non trovato.");
        }
        if (c is null) return;
        foreach (var id in c.Remove ?? [])
        {
            Own(id);
            conn.Execute("DELETE FROM NGT_FAVOURITE_ACTIVITY WHERE ID_FAVOURITE_ACTIVITY = @id", new { id }, tx);
        }
        foreach (var r in c.Rename ?? [])
        {
            // A rename whose id is also being removed is skipped, since the row is already gone
            // and Own would otherwise throw NotFound and roll back the whole batch.
            if (c.Remove?.Contains(r.Id) == true) continue; // deleted in the same batch
            Own(r.Id);
            conn.Execute("UPDATE NGT_FAVOURITE_ACTIVITY SET DESC2 = @nome, UPD_DATETIME = GETDATE() WHERE ID_FAVOURITE_ACTIVITY = @id",
                new { id = r.Id, nome = PreferitiRules.Cut(r.Nome.Trim(), 250) }, tx);
        }
        foreach (var a in c.Add ?? [])
        {
            // Upsert returns null only when the source record is gone. Throwing here undoes every
            // earlier remove, rename and add in the batch.
            if (Upsert(conn, tx, userId, a.KordApp, a.ObjId, a.Nome, aziendale) is null)
                throw ApiException.Validation("objId", "Uno dei record da aggiungere non esiste più.");
        }
    }
}
