using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Clifor;

/// <summary>
/// GCF_ANAGRAFICA writes. New row ids are drawn from the GCFN_ID_CONTO sequence, and updates
/// bind their columns through Dapper DynamicParameters.
/// </summary>
public sealed class CliforWriteRepository(IDbConnectionFactory db, SyrilioDbContext ctx)
    : ICliforWriteRepository
{
    /// <summary>Row-id sequence for GCF_ANAGRAFICA.</summary>
    public const string SeqCliffor = "GCFN_ID_CONTO";

    /// <summary>Row-id sequence for GCF_CARATTERIZZAZIONI.</summary>
    public const string SeqCaratt = "GCFN_ID_CARATT";

    /// <summary>
    /// Columns the edit form loads and the collision check compares.
    /// </summary>
    public static readonly string[] Editable =
    [
        "COD_CONTO", "STATO_CONTO", "RAGIONE_SOCIALE", "ID_TIPO_CONTO", "TIPO_PERSONA",
        "CODICE_FISCALE", "PARTITA_IVA", "CONTATTO_PRINCIPALE", "INDIRIZZO", "CAP", "COMUNE",
        "COD_PROVINCIA", "COD_STATO", "TELEFONO", "CELLULARE", "FAX", "E_MAIL", "INTERNET",
    ];

    /// <summary>
    /// Update column order with the matching parameter names; NOTE_TXT last.
    /// </summary>
    private static readonly (string Col, string Param)[] UpdateCols =
    [
        ("COD_CONTO", "codConto"), ("STATO_CONTO", "stato"), ("ID_TIPO_CONTO", "idTipo"),
        ("RAGIONE_SOCIALE", "ragioneSociale"), ("TIPO_PERSONA", "tipoPersona"),
        ("CODICE_FISCALE", "codiceFiscale"), ("PARTITA_IVA", "partitaIva"),
        ("CONTATTO_PRINCIPALE", "contatto"), ("INDIRIZZO", "indirizzo"), ("CAP", "cap"),
        ("COMUNE", "comune"), ("COD_PROVINCIA", "provincia"), ("COD_STATO", "codStato"),
        ("TELEFONO", "telefono"), ("CELLULARE", "cellulare"), ("FAX", "fax"),
        ("E_MAIL", "email"), ("INTERNET", "internet"), ("NOTE_TXT", "noteTxt"),
    ];

    public List<TipoConto> TipiContoAttivi(int idUtente, bool cliforPers1)
    {
        using var c = db.Create();
        // Restricts to the types the user is entitled to via GCF_TIPI_RUOLI (VISUALIZZA = 'Y'),
        // unless cliforPers1 is set, and orders by description.
        return c.Query("""
            SELECT ID_TIPI_CLIFOR, DESCR_TIPO_CONTO, SHOW_CUSTOMDATA FROM GCF_TIPI_CONTO GTC
            WHERE ((1 = @pers1) OR (EXISTS (SELECT * FROM GCF_TIPI_RUOLI GTR
                    WHERE GTR.ID_TIPI_CLIFOR = GTC.ID_TIPI_CLIFOR AND GTR.ID_UTENTE = @idUtente AND GTR.VISUALIZZA = 'Y')))
            ORDER BY DESCR_TIPO_CONTO
            """, new { pers1 = cliforPers1 ? 1 : 2, idUtente })
            .Select(r => TipoConto.FromRow(((IDictionary<string, object?>)r).AsDict())).ToList();
    }

    /// <summary>TAB_PARAMETRI_1.COD_STATO_DEFAULT validated against TAB_STATI.</summary>
    public CliforNewDefaults NewDefaults()
    {
        using var c = db.Create();
        // The inner join yields null when the default country code is missing from TAB_STATI.
        string? cod = c.QueryFirstOrDefault<string>(
            """
        SELECT TP1.COD_STATO_DEFAULT FROM TAB_PARAMETRI_1 TP1
        INNER JOIN TAB_STATI TS ON TP1.COD_STATO_DEFAULT = TS.COD_STATO
        """);
        return CliforNewDefaults.For(cod);
    }

    /// <summary>fld_FOTO preview.</summary>
    public byte[]? LoadFoto(int id)
    {
        using var c = db.Create();
        return c.QueryFirstOrDefault<byte[]>("SELECT FOTO FROM GCF_ANAGRAFICA WHERE ID_CONTO = @id", new { id });
    }

    public IDictionary<string, object?>? LoadEditable(int id)
    {
        using var c = db.Create();
        var r = c.Query("SELECT " + string.Join(", ", Editable)
                        + " FROM GCF_ANAGRAFICA WHERE ID_CONTO = @id", new { id }).ToList();
        // Only the first row is used; null when the id does not exist.
        return r.Count > 0 ? ((IDictionary<string, object?>)r[0]).AsDict() : null;
    }

    /// <summary>
    /// Main-company flag and profile links of the record being edited, or
    /// <see cref="CliforRenameGuard.None"/> when the row does not exist.
    /// </summary>
    public CliforRenameGuard LoadRenameGuard(int id)
    {
        using var c = db.Create();
        var r = c.Query(
            "SELECT IS_MAIN_COMPANY, PROF_ID, PARENT_PROF_ID FROM GCF_ANAGRAFICA WHERE ID_CONTO = @id",
            new { id }).ToList();
        return r.Count > 0 ? CliforRenameGuard.FromRow(((IDictionary<string, object?>)r[0]).AsDict()) : CliforRenameGuard.None;
    }

    /// <summary>Current state for the interactive merge dialogue.</summary>
    public IDictionary<string, object?>? LoadForMerge(int id)
    {
        using var c = db.Create();
        return HeaderMergeRow.Read(c, "GCF_ANAGRAFICA", "ID_CONTO", id, Editable, ["NOTE_HTML"]);
    }

    /// <summary>
    /// Inserts one row with an id drawn from GCFN_ID_CONTO, all in one transaction.
    /// A STATO_CONTO other than A, C or P is stored as 'A'.
    /// NOTE_HTML is written only when the column exists.
    /// </summary>
    public int CreateWithNewId(CliforForm f, string? noteHtml, string? noteTxt)
    {
        using var tx = ctx.Database.BeginTransaction();
        try
        {
            var conn = ctx.Database.GetDbConnection();
            var dbTx = tx.GetDbTransaction();
            // The id is drawn inside the same transaction as the insert, so a failed save does not
            // leave a row with that id.
            int id = Sequences.NextId(conn, dbTx, SeqCliffor);
            // PROF_ID/PARENT_PROF_ID default to 0.
            ctx.Clifor.Add(new CliforEntity
            {
                IdConto = id, IdTipoConto = f.IdTipo,
                StatoConto = f.Stato is "A" or "C" or "P" ? f.Stato : "A",
                ProfId = 0, ParentProfId = 0,
                CodConto = f.CodConto, RagioneSociale = f.RagioneSociale,
                TipoPersona = f.TipoPersona, CodiceFiscale = f.CodiceFiscale,
                PartitaIva = f.PartitaIva, ContattoPrincipale = f.Contatto,
                Indirizzo = f.Indirizzo, Cap = f.Cap, Comune = f.Comune,
                CodProvincia = f.Provincia, CodStato = f.CodStato,
                Telefono = f.Telefono, Cellulare = f.Cellulare, Fax = f.Fax,
                EMail = f.Email, Internet = f.Internet, NoteTxt = noteTxt,
            });
            ctx.SaveChanges();
            // NOTE_HTML is set after SaveChanges through the same connection and transaction,
            // because the entity does not map that column.
            if (SchemaColumns.Has(conn, "GCF_ANAGRAFICA", "NOTE_HTML", dbTx))
                conn.Execute("UPDATE GCF_ANAGRAFICA SET NOTE_HTML = @noteHtml WHERE ID_CONTO = @id",
                    new { noteHtml, id }, dbTx);
            tx.Commit();
            return id;
        }
        catch { throw; }
    }

    /// <summary>
    /// Updates the editable columns. When <paramref name="prior"/> is supplied, the UPDATE is
    /// keyed on the id plus the row's original values, so a row changed since it was read
    /// matches zero rows. With <paramref name="cascadeProfId"/>, the PRO_CUSTOMERS description
    /// follows in the same transaction. Returns the row count.
    /// </summary>
    public int Update(int id, CliforForm f, string? noteHtml, string? noteTxt,
        IDictionary<string, object?>? prior, int? cascadeProfId)
    {
        using var c = db.Create();
        noteTxt ??= NoteHtml.PlainOnly(c, "GCF_ANAGRAFICA", "ID_CONTO", id);
        // The SET list follows the UpdateCols order. Every @name it uses must have a matching
        // p.Add below.
        var set = UpdateCols.Select(x => $"{x.Col} = @{x.Param}").ToList();
        // NOTE_HTML only when the column exists.
        if (SchemaColumns.Has(c, "GCF_ANAGRAFICA", "NOTE_HTML", null))
            set.Add("NOTE_HTML = @noteHtml");
        var sql = new System.Text.StringBuilder("UPDATE GCF_ANAGRAFICA SET ")
            .Append(string.Join(", ", set)).Append(" WHERE ID_CONTO = @id");
        var p = new DynamicParameters();
        p.Add("id", id);
        // STATO_CONTO is written as given here, without the A/C/P normalisation that
        // CreateWithNewId applies.
        p.Add("codConto", f.CodConto); p.Add("stato", f.Stato); p.Add("idTipo", f.IdTipo);
        p.Add("ragioneSociale", f.RagioneSociale); p.Add("tipoPersona", f.TipoPersona);
        p.Add("codiceFiscale", f.CodiceFiscale); p.Add("partitaIva", f.PartitaIva);
        p.Add("contatto", f.Contatto); p.Add("indirizzo", f.Indirizzo); p.Add("cap", f.Cap);
        p.Add("comune", f.Comune); p.Add("provincia", f.Provincia); p.Add("codStato", f.CodStato);
        p.Add("telefono", f.Telefono); p.Add("cellulare", f.Cellulare); p.Add("fax", f.Fax);
        p.Add("email", f.Email); p.Add("internet", f.Internet);
        p.Add("noteHtml", noteHtml); p.Add("noteTxt", noteTxt);
        int n = 0;
        // Optimistic concurrency: each compared prior column adds an AND condition, so a row
        // edited by someone else since it was read matches nothing and the call returns 0.
        // Parameters are named p0, p1, … in column order and cannot clash with the named form
        // parameters.
        foreach (var col in HeaderMergeRow.PriorColumns(Editable, prior, ["NOTE_HTML"]))
        {
            string pn = $"p{n++}";
            var v = prior!.TryGetValue(col, out var pv) ? pv : null;
            // A null prior value needs IS NULL, because "= NULL" is never true and would make
            // every such update match zero rows.
            if (v is null) sql.Append($" AND ({col} IS NULL)");
            else if (v is string) { sql.Append($" AND ({col} = @{pn} COLLATE Latin1_General_BIN2)"); p.Add(pn, v); }
            else { sql.Append($" AND ({col} = @{pn})"); p.Add(pn, v); }
        }
        // Without a profile cascade, a single statement needs no explicit transaction.
        if (cascadeProfId is null) return c.Execute(sql.ToString(), p);
        c.Open();
        var tx = c.BeginTransaction();
        try
        {
            int rows = c.Execute(sql.ToString(), p, tx);
            // The PRO_CUSTOMERS description follows only when the account row actually changed;
            // after a collision neither table is written.
            if (rows > 0)
                c.Execute("UPDATE PRO_CUSTOMERS SET DESCRIPTION = @descr WHERE PROF_ID = @profId",
                    new { descr = f.RagioneSociale, profId = cascadeProfId.Value }, tx);
            tx.Commit();
            return rows;
        }
        finally { tx.Dispose(); }
    }

    /// <summary>
    /// In-app reason the record cannot be deleted, else null.
    /// </summary>
    public string? DeleteBlockReason(int id)
    {
        using var c = db.Create();
        return RecordDelete.LinkBlockReason(c, null, RecordLinks.Clifor, id);
    }

    /// <summary>
    /// Cascade delete of the account and its own data in one transaction. The row lock is
    /// taken and the links are re-checked inside the transaction before the DML; 0 = no row
    /// to delete, else the rows deleted from GCF_ANAGRAFICA.
    /// </summary>
    public int Delete(int id)
    {
        const int origine = 5;
        using var c = db.Create();
        c.Open();
        using var tx = c.BeginTransaction();
        // Locking the row first means a concurrent delete or edit waits until this transaction
        // ends. Returning before Commit lets the using block dispose of the transaction and roll
        // it back.
        if (!RecordDelete.LockTestata(c, tx, "GCF_ANAGRAFICA", "ID_CONTO", id))
            return 0; // row already gone
        // Links are checked again under the lock, because any result from DeleteBlockReason may be
        // stale by now.
        RecordDelete.ThrowIfLinked(c, tx, RecordLinks.Clifor, id);
        // kord is the origin code 5, which marks rows in the shared file, document and reminder
        // tables that belong to accounts.
        var p = new { id, kord = origine };
        RecordDelete.DeleteSpreadsheets(c, tx, origine, id);
        c.Execute("DELETE FROM VFO_CONTI_CAT_MERCE WHERE ID_CONTO = @id", p, tx);
        // DOC_FILES rows are removed first, while the DOC_ALTRI_FILE rows that point to them can
        // still be read. Ids of 0 or less are skipped because they refer to no stored file.
        c.Execute("""
            DELETE FROM DOC_FILES WHERE ID_DOC_FILE IN
              (SELECT ID_DOC_FILE FROM DOC_ALTRI_FILE WHERE ID_ORIGINE = @kord AND ID_CONTO = @id AND ID_DOC_FILE > 0)
            """, p, tx);
        c.Execute("DELETE FROM DOC_ALTRI_FILE WHERE ID_ORIGINE = @kord AND ID_CONTO = @id", p, tx);
        c.Execute("DELETE FROM GCF_DOCUMENTI WHERE ID_CONTO = @id", p, tx);
        RecordDelete.DeleteExternalDocs(c, tx, origine, id);
        c.Execute("DELETE FROM GCF_CARATTERIZZAZIONI WHERE ID_CONTO = @id", p, tx);
        RecordDelete.DeletePromemoria(c, tx, origine, id);
        c.Execute("DELETE FROM GCF_CONTATTI WHERE ID_CONTO = @id", p, tx);
        c.Execute("DELETE FROM GCF_ANAGRAFICA_INDIRIZZI WHERE ID_CONTO = @id", p, tx);
        RecordDelete.DeleteCdata(c, tx, origine, id);
        c.Execute("DELETE FROM NGT_ISGROUPS_GCF WHERE ID_CONTO = @id", p, tx);
        RecordDelete.DeleteOwnReferences(c, tx, origine, id);
        // The account row is deleted last, after all of its dependent rows are gone. Any exception
        // before Commit rolls back the whole cascade.
        int ana = c.Execute("DELETE FROM GCF_ANAGRAFICA WHERE ID_CONTO = @id", p, tx);
        tx.Commit();
        return ana;
    }

    /// <summary>fld_FOTO Save.</summary>
    public int SaveFoto(int id, byte[] data)
    {
        using var c = db.Create();
        // Returns 0 when no account has this id.
        return c.Execute("UPDATE GCF_ANAGRAFICA SET FOTO = @p WHERE ID_CONTO = @id", new { p = data, id });
    }

    /// <summary>fld_FOTO Clear.</summary>
    public int ClearFoto(int id)
    {
        using var c = db.Create();
        return c.Execute("UPDATE GCF_ANAGRAFICA SET FOTO = NULL WHERE ID_CONTO = @id", new { id });
    }

    /// <summary>
    /// Replaces the account's characterisations in one transaction: checks the list version,
    /// erases the set, inserts one row per distinct type with an id drawn from GCFN_ID_CARATT,
    /// and returns the new version.
    /// </summary>
    public string? SaveCaratterizzazioni(int idConto, IReadOnlyList<int> tipoIds,
        string? expectedVersion = null)
    {
        using var c = db.Create();
        c.Open();
        using var tx = c.BeginTransaction();
        // The version check throws if another user has changed the list, before anything is
        // erased.
        DataVersion.Check(c, tx, CaratterizzazioniVersionSql, new { id = idConto }, expectedVersion,
            "Le caratterizzazioni sono state modificate da un altro utente: ricarica la scheda.");
        c.Execute("DELETE FROM GCF_CARATTERIZZAZIONI WHERE ID_CONTO = @idConto", new { idConto }, tx);
        // Distinct prevents duplicate type rows for the account. An empty list leaves the account
        // with no characterisations.
        foreach (int tipoId in tipoIds.Distinct())
        {
            int newId = Sequences.NextId(c, tx, SeqCaratt);
            c.Execute("INSERT INTO GCF_CARATTERIZZAZIONI (ID_CARATTERIZZAZIONE, ID_CONTO, ID_TIPO_CARATT) VALUES (@newId, @idConto, @tipoId)",
                new { newId, idConto, tipoId }, tx);
        }
        // The version is read before Commit, so it reflects exactly what this transaction wrote.
        string version = DataVersion.Read(c, tx, CaratterizzazioniVersionSql, new { id = idConto });
        tx.Commit();
        return version;
    }

    /// <inheritdoc/>
    public string? CaratterizzazioniVersion(int idConto) =>
        DataVersion.Read(db, CaratterizzazioniVersionSql, new { id = idConto });

    /// <summary>
    /// Builds a snapshot with exactly the Editable keys and ordinal key matching. Missing columns
    /// are stored as null, which the update then compares with IS NULL.
    /// </summary>
    public static Dictionary<string, object?> EditableSnapshotOf(IDictionary<string, object?> row)
    {
        var d = new Dictionary<string, object?>(Editable.Length, StringComparer.Ordinal);
        foreach (string col in Editable) d[col] = row.TryGetValue(col, out var v) ? v : null;
        return d;
    }

    /// <summary>Version query over the account's GCF_CARATTERIZZAZIONI rows.</summary>
    private static readonly string CaratterizzazioniVersionSql =
        ChildListVersion.Sql("GCF_ANAGRAFICA", "ID_CONTO", "ID_TIPO_CARATT", "GCF_CARATTERIZZAZIONI");
}
