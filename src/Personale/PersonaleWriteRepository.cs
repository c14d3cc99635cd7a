/*
 * Reads and writes employee records in PER_ANAGRAFICA and their characterization rows. Most calls
 * use Dapper on short-lived connections from the injected factory, while creation goes through the
 * EF context so that the sequence draw, the entity insert and the NOTE_HTML update share one
 * transaction. Editing runs as read, compare, write: LoadForMerge or EditableSnapshotOf capture
 * the editable columns as a baseline, FormOf turns a row into a form, and Update writes the form
 * only while the row still matches that baseline. DeleteCascade and SaveCaratterizzazioni each
 * open their own transaction and commit only after every step has run.
 */
using System.Data;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Syrilio.Common;
using Syrilio.Common.Visibility;
using Syrilio.Config;
using Syrilio.Evento.Domain;

namespace Syrilio.Personale;

/// <summary>Write/exists queries for the Personale write feature.</summary>
public sealed class PersonaleWriteRepository : IPersonaleWriteRepository
{
    /// <summary>Legacy generator sequences.</summary>
    public const string SeqPersonale = "PERN_ID_DIPENDENTE";
    /// <summary>
    /// Drawn once for each row inserted by SaveCaratterizzazioni; SeqPersonale is drawn once for
    /// each CreateWithNewId.
    /// </summary>
    public const string SeqCaratt = "PERN_ID_CARATT";

    /// <summary>The writable <c>PER_ANAGRAFICA</c> columns probed by <see cref="LoadForMerge"/> (client-wins
    /// prior baseline). Excludes <c>ID_DIPENDENTE</c>/<c>PROF_ID</c>.</summary>
    public static readonly string[] Editable =
    {
        "ID_TIPO_ANAGR", "NRO_MATRICOLA", "STATO", "COGNOME", "NOME", "CODICE_FISCALE", "SESSO", "STATO_CIVILE",
        "DATA_NASCITA", "LUOGO_NASCITA", "COD_PROVINCIA_NASCITA", "COD_STATO_NASCITA", "INDIRIZZO", "CAP", "COMUNE",
        "COD_PROVINCIA", "COD_STATO", "TELEFONO", "CELLULARE", "E_MAIL", "EMAIL_SECONDARIA", "TELEFONO_AZ",
        "CELLULARE_AZ", "ID_UTENTE", "ID_TIPO_RAPPORTO", "PART_TIME", "DATA_ASSUNZIONE", "DATA_SCADENZA_PROVA",
        "DATA_CESSAZIONE", "COSTO_ORARIO", "ADDEBITO_ORARIO", "ID_TITOLO_DI_STUDIO", "EXT_CODE",
    };

    /// <summary>
    /// Column and parameter pairs that Update turns into its SET list, so each Param must match a
    /// name added to the DynamicParameters there. It keeps the same email swap as FormOf
    /// (EMAIL_SECONDARIA takes email, E_MAIL takes emailSecondaria) and adds NOTE_TXT, which
    /// Editable does not list.
    /// </summary>
    private static readonly (string Col, string Param)[] UpdateCols =
    {
        ("ID_TIPO_ANAGR", "idTipoAnagr"), ("NRO_MATRICOLA", "nroMatricola"), ("STATO", "stato"),
        ("COGNOME", "cognome"), ("NOME", "nome"), ("CODICE_FISCALE", "codiceFiscale"), ("SESSO", "sesso"),
        ("STATO_CIVILE", "statoCivile"), ("DATA_NASCITA", "dataNascita"), ("LUOGO_NASCITA", "luogoNascita"),
        ("COD_PROVINCIA_NASCITA", "codProvinciaNascita"), ("COD_STATO_NASCITA", "codStatoNascita"),
        ("INDIRIZZO", "indirizzo"), ("CAP", "cap"), ("COMUNE", "comune"), ("COD_PROVINCIA", "codProvincia"),
        ("COD_STATO", "codStato"), ("TELEFONO", "telefono"), ("CELLULARE", "cellulare"),
        ("EMAIL_SECONDARIA", "email"), ("E_MAIL", "emailSecondaria"), ("TELEFONO_AZ", "telefonoAz"),
        ("CELLULARE_AZ", "cellulareAz"), ("ID_UTENTE", "idUtente"), ("ID_TIPO_RAPPORTO", "idTipoRapporto"),
        ("PART_TIME", "partTime"), ("DATA_ASSUNZIONE", "dataAssunzione"), ("DATA_SCADENZA_PROVA", "dataScadenzaProva"),
        ("DATA_CESSAZIONE", "dataCessazione"), ("COSTO_ORARIO", "costoOrario"), ("ADDEBITO_ORARIO", "addebitoOrario"),
        ("ID_TITOLO_DI_STUDIO", "idTitoloDiStudio"), ("EXT_CODE", "extCode"), ("NOTE_TXT", "noteTxt"),
    };

    /// <summary>
    /// Built once and shared by DataVersion.Check, DataVersion.Read and CaratterizzazioniVersion,
    /// so a version returned by one call is compared against the same query on the next.
    /// </summary>
    private static readonly string CaratterizzazioniVersionSql =
        ChildListVersion.Sql("PER_ANAGRAFICA", "ID_DIPENDENTE", "ID_TIPO_CARATT", "PER_CARATTERIZZAZIONI");

    /// <summary>
    /// Formats with the invariant culture, so a stored 5 March 1980 becomes "1980-03-05" whatever
    /// the server locale; a null date stays null.
    /// </summary>
    internal static string? IsoDate(IDictionary<string, object?> r, string col)
    { var d = Cols.Dt(r, col); return d == null ? null : d.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture); }
    /// <summary>
    /// A missing key and a null value both give null, so FormOf can tell an empty amount apart from
    /// zero.
    /// </summary>
    internal static decimal? NullableDecimal(IDictionary<string, object?> r, string col)
    { if (!r.TryGetValue(col, out var v) || v == null) return null; return Convert.ToDecimal(v, System.Globalization.CultureInfo.InvariantCulture); }

    /// <summary>
    /// Dapper connections serve every method except CreateWithNewId, which is the only user of
    /// _ctx.
    /// </summary>
    private readonly IDbConnectionFactory _db;
    private readonly SyrilioDbContext _ctx;
    public PersonaleWriteRepository(IDbConnectionFactory db, SyrilioDbContext ctx) { _db = db; _ctx = ctx; }

    /// <summary>
    /// Returns null when the type does not exist. VISIBILE comes from the module grant for the
    /// calling user, with @pers1Personale passed as 1 or 2 from the Pers1 flag.
    /// </summary>
    public TipoAnagrFlags? LoadTipoFlags(int idTipoAnagr, PersonaleTipoAccess access)
    {
        // The grant expression from ModuleVisibility is spliced into the SELECT and reads
        // pers1Personale and idUtente from the same parameter object. The id filter yields at most
        // one row, so null means the type id is unknown.
        using var c = _db.Create();
        var row = c.Query(
            "\r\n            SELECT STATO_ATTIVO, MATRICOLA,\r\n                   CASE WHEN " +
            ModuleVisibility.PersonaleTipoGrant("PTA.ID_TIPO_ANAGR") +
            " THEN 'Y' ELSE 'N' END AS VISIBILE\r\n            FROM PER_TIPI_ANAGR PTA WHERE PTA.ID_TIPO_ANAGR = @idTipoAnagr",
            new { idTipoAnagr, pers1Personale = access.Pers1 ? 1 : 2, idUtente = access.IdUtente }).FirstOrDefault();
        if (row == null) return null;
        var r = ((IDictionary<string, object?>)row).AsDict();
        // Each flag is true only when its column reads as Y to Cols.IsY; VISIBILE is N whenever
        // the grant expression is false.
        return new TipoAnagrFlags(Cols.IsY(r, "STATO_ATTIVO"), Cols.IsY(r, "MATRICOLA"), Cols.IsY(r, "VISIBILE"));
    }

    public bool IsUtenteLinkedToOther(int idUtente, int excludeIdDipendente)
    {
        using var c = _db.Create();
        // The employee being edited is excluded, so saving a record that keeps its own user id
        // does not count as a conflict.
        return c.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM PER_ANAGRAFICA\r\n              WHERE ID_UTENTE = @idUtente AND ID_DIPENDENTE <> @excludeIdDipendente",
            new { idUtente, excludeIdDipendente }) > 0;
    }

    public byte[]? LoadFoto(int id)
    {
        using var c = _db.Create();
        // Yields null both when no row matches and when FOTO is NULL.
        return c.QueryFirstOrDefault<byte[]>("SELECT FOTO FROM PER_ANAGRAFICA WHERE ID_DIPENDENTE = @id", new { id });
    }

    public IDictionary<string, object?>? LoadEditable(int id)
    {
        using var conn = _db.Create();
        // Column names come only from the static Editable array. NOTE_HTML is not among them,
        // unlike LoadForMerge.
        var row = conn.Query("SELECT " + string.Join(", ", Editable) +
            " FROM PER_ANAGRAFICA WHERE ID_DIPENDENTE = @id", new { id }).ToList();
        return row.Count == 0 ? null : ((IDictionary<string, object?>)row[0]).AsDict();
    }

    public IDictionary<string, object?>? LoadForMerge(int id)
    {
        using var c = _db.Create();
        // Passes NOTE_HTML as the extra column, the same extra list that Update later hands to
        // HeaderMergeRow.PriorColumns.
        return HeaderMergeRow.Read(c, "PER_ANAGRAFICA", "ID_DIPENDENTE", id, Editable, new[] { "NOTE_HTML" });
    }

    /// <summary>
    /// Dates leave as yyyy-MM-dd strings through IsoDate, and money columns stay null when empty,
    /// while the write paths store 0 for them instead.
    /// </summary>
    public static PersonaleForm FormOf(IDictionary<string, object?> r) => new()
    {
        IdTipoAnagr = Cols.Integer(r, "ID_TIPO_ANAGR"),
        NroMatricola = Cols.Str(r, "NRO_MATRICOLA"),
        Stato = Cols.Str(r, "STATO"),
        Cognome = Cols.Str(r, "COGNOME"),
        Nome = Cols.Str(r, "NOME"),
        CodiceFiscale = Cols.Str(r, "CODICE_FISCALE"),
        Sesso = Cols.Str(r, "SESSO"),
        StatoCivile = Cols.Str(r, "STATO_CIVILE"),
        DataNascita = IsoDate(r, "DATA_NASCITA"),
        LuogoNascita = Cols.Str(r, "LUOGO_NASCITA"),
        CodProvinciaNascita = Cols.Str(r, "COD_PROVINCIA_NASCITA"),
        CodStatoNascita = Cols.Str(r, "COD_STATO_NASCITA"),
        Indirizzo = Cols.Str(r, "INDIRIZZO"),
        Cap = Cols.Str(r, "CAP"),
        Comune = Cols.Str(r, "COMUNE"),
        CodProvincia = Cols.Str(r, "COD_PROVINCIA"),
        CodStato = Cols.Str(r, "COD_STATO"),
        Telefono = Cols.Str(r, "TELEFONO"),
        Cellulare = Cols.Str(r, "CELLULARE"),
        // Legacy swap: 'Email' is secondary (EMAIL_SECONDARIA), 'EmailSecondaria' is main (E_MAIL).
        Email = Cols.Str(r, "EMAIL_SECONDARIA"),
        EmailSecondaria = Cols.Str(r, "E_MAIL"),
        TelefonoAz = Cols.Str(r, "TELEFONO_AZ"),
        CellulareAz = Cols.Str(r, "CELLULARE_AZ"),
        IdUtente = Cols.Integer(r, "ID_UTENTE"),
        IdTipoRapporto = Cols.Integer(r, "ID_TIPO_RAPPORTO"),
        PartTime = Cols.IsY(r, "PART_TIME"),
        DataAssunzione = IsoDate(r, "DATA_ASSUNZIONE"),
        DataScadenzaProva = IsoDate(r, "DATA_SCADENZA_PROVA"),
        DataCessazione = IsoDate(r, "DATA_CESSAZIONE"),
        CostoOrario = NullableDecimal(r, "COSTO_ORARIO"),
        AddebitoOrario = NullableDecimal(r, "ADDEBITO_ORARIO"),
        IdTitoloDiStudio = Cols.Integer(r, "ID_TITOLO_DI_STUDIO"),
        ExtCode = Cols.Str(r, "EXT_CODE"),
        // Stored NOTE_HTML is a full note document; unwrap it to the inner body fragment.
        NoteBodyHtml = NoteHtml.UnwrapBody(Cols.Str(r, "NOTE_HTML")),
    };

    public int CreateWithNewId(PersonaleForm f, string? noteHtml, string? noteTxt)
    {
        // The EF transaction's connection and DbTransaction are taken out so the raw sequence and
        // UPDATE calls join the same unit of work as SaveChanges.
        using var tx = _ctx.Database.BeginTransaction();
        var conn = _ctx.Database.GetDbConnection();
        var tran = tx.GetDbTransaction();

        // The key is drawn before the entity is built because IdDipendente is set explicitly
        // rather than generated on insert.
        var newId = Sequences.NextId(conn, tran, SeqPersonale);

        // f.IdTipoAnagr must be set, or .Value throws before anything is saved. Missing Stato
        // defaults to "1", Sesso to "M" and both hourly amounts to 0.
        var entity = new PersonaleEntity
        {
            IdDipendente = newId,
            ProfId = 0,
            IdTipoAnagr = f.IdTipoAnagr!.Value,
            NroMatricola = f.NroMatricola,
            Stato = f.Stato ?? "1",
            Cognome = f.Cognome,
            Nome = f.Nome,
            CodiceFiscale = f.CodiceFiscale,
            Sesso = f.Sesso ?? "M",
            StatoCivile = f.StatoCivile,
            DataNascita = PersonaleRules.ParseDate(f.DataNascita, "dataNascita"),
            LuogoNascita = f.LuogoNascita,
            CodProvinciaNascita = f.CodProvinciaNascita,
            CodStatoNascita = f.CodStatoNascita,
            Indirizzo = f.Indirizzo,
            Cap = f.Cap,
            Comune = f.Comune,
            CodProvincia = f.CodProvincia,
            CodStato = f.CodStato,
            Telefono = f.Telefono,
            Cellulare = f.Cellulare,
            // Legacy swap: 'Email' is secondary (EMAIL_SECONDARIA), 'EmailSecondaria' is main (E_MAIL).
            EMail = f.EmailSecondaria,
            EmailSecondaria = f.Email,
            TelefonoAz = f.TelefonoAz,
            CellulareAz = f.CellulareAz,
            IdUtente = f.IdUtente,
            IdTipoRapporto = f.IdTipoRapporto,
            PartTime = f.PartTime ? "Y" : "N",
            DataAssunzione = PersonaleRules.ParseDate(f.DataAssunzione, "dataAssunzione"),
            DataScadenzaProva = PersonaleRules.ParseDate(f.DataScadenzaProva, "dataScadenzaProva"),
            DataCessazione = PersonaleRules.ParseDate(f.DataCessazione, "dataCessazione"),
            CostoOrario = f.CostoOrario ?? 0m,
            AddebitoOrario = f.AddebitoOrario ?? 0m,
            IdTitoloDiStudio = f.IdTitoloDiStudio,
            ExtCode = f.ExtCode,
            NoteTxt = noteTxt,
        };
        _ctx.Personale.Add(entity);
        // Runs inside the open transaction, so the insert stays uncommitted until tx.Commit.
        _ctx.SaveChanges();

        // NOTE_HTML is written only when the column exists in this database, and that check runs
        // in the same transaction.
        if (SchemaColumns.Has(conn, "PER_ANAGRAFICA", "NOTE_HTML", tran))
            conn.Execute("UPDATE PER_ANAGRAFICA SET NOTE_HTML = @noteHtml WHERE ID_DIPENDENTE = @id",
                new { noteHtml, id = newId }, transaction: tran);

        // If any earlier step throws, the transaction is disposed without Commit and the insert is
        // rolled back.
        tx.Commit();
        return newId;
    }

    /// <summary>
    /// Returns the affected row count. A result of 0 means the id no longer exists or some baseline
    /// column has changed since prior was read.
    /// </summary>
    public int Update(int id, PersonaleForm f, string? noteHtml, string? noteTxt, IDictionary<string, object?> prior)
    {
        using var c = _db.Create();
        // A null noteTxt is replaced by NoteHtml.PlainOnly for this row, because NOTE_TXT is
        // always in the SET list and would otherwise be overwritten with null.
        noteTxt ??= NoteHtml.PlainOnly(c, "PER_ANAGRAFICA", "ID_DIPENDENTE", id);
        var set = UpdateCols.Select(col => $"{col.Col} = @{col.Param}").ToList();
        // The schema probe runs without a transaction, since this method opens none. When
        // NOTE_HTML is missing, noteHtml is still added below but goes unused.
        if (SchemaColumns.Has(c, "PER_ANAGRAFICA", "NOTE_HTML", null)) set.Add("NOTE_HTML = @noteHtml");

        var updSql = new System.Text.StringBuilder("UPDATE PER_ANAGRAFICA SET ")
            .Append(string.Join(", ", set)).Append(" WHERE ID_DIPENDENTE = @id");
        // Names here must match UpdateCols exactly; the baseline loop adds p0, p1 and so on, which
        // cannot clash with them.
        var prm = new DynamicParameters();
        prm.Add("id", id); prm.Add("idTipoAnagr", f.IdTipoAnagr); prm.Add("nroMatricola", f.NroMatricola);
        prm.Add("stato", f.Stato);
        prm.Add("cognome", f.Cognome); prm.Add("nome", f.Nome);
        prm.Add("codiceFiscale", f.CodiceFiscale);
        prm.Add("sesso", f.Sesso);
        prm.Add("statoCivile", f.StatoCivile);
        prm.Add("dataNascita", PersonaleRules.ParseDate(f.DataNascita, "dataNascita"));
        prm.Add("luogoNascita", f.LuogoNascita);
        prm.Add("codProvinciaNascita", f.CodProvinciaNascita);
        prm.Add("codStatoNascita", f.CodStatoNascita);
        prm.Add("indirizzo", f.Indirizzo); prm.Add("cap", f.Cap); prm.Add("comune", f.Comune);
        prm.Add("codProvincia", f.CodProvincia);
        prm.Add("codStato", f.CodStato);
        prm.Add("telefono", f.Telefono); prm.Add("cellulare", f.Cellulare);
        prm.Add("email", f.Email);
        prm.Add("emailSecondaria", f.EmailSecondaria);
        prm.Add("telefonoAz", f.TelefonoAz); prm.Add("cellulareAz", f.CellulareAz);
        prm.Add("idUtente", f.IdUtente);
        prm.Add("idTipoRapporto", f.IdTipoRapporto);
        prm.Add("partTime", f.PartTime ? "Y" : "N");
        prm.Add("dataAssunzione", PersonaleRules.ParseDate(f.DataAssunzione, "dataAssunzione"));
        prm.Add("dataScadenzaProva", PersonaleRules.ParseDate(f.DataScadenzaProva, "dataScadenzaProva"));
        prm.Add("dataCessazione", PersonaleRules.ParseDate(f.DataCessazione, "dataCessazione"));
        prm.Add("costoOrario", f.CostoOrario ?? 0m);
        prm.Add("addebitoOrario", f.AddebitoOrario ?? 0m);
        prm.Add("idTitoloDiStudio", f.IdTitoloDiStudio); prm.Add("extCode", f.ExtCode);
        prm.Add("noteHtml", noteHtml); prm.Add("noteTxt", noteTxt);

        // Client-wins prior baseline: the row must still hold the values the client started from.
        var i = 0;
        // Each prior column becomes an extra WHERE condition. For example, with prior COGNOME
        // "Rossi", the condition is COGNOME = @p0, and the update matches nothing if another user
        // saved "ROSSI".
        foreach (var col in HeaderMergeRow.PriorColumns(Editable, prior, new[] { "NOTE_HTML" }))
        {
            var name = $"p{i}";
            var value = prior.TryGetValue(col, out var v) ? v : null;
            // SQL equality never matches NULL, so a null baseline needs IS NULL to keep the row
            // matchable.
            if (value == null)
            {
                updSql.Append($" AND ({col} IS NULL)");
            }
            else if (value is string)
            {
                // The binary collation makes case and accent differences count as changes instead
                // of being ignored by the column's default collation.
                updSql.Append($" AND ({col} = @{name} COLLATE Latin1_General_BIN2)");
                prm.Add(name, value);
            }
            else
            {
                updSql.Append($" AND ({col} = @{name})");
                prm.Add(name, value);
            }
            i++;
        }
        // The statement runs without a transaction; the baseline conditions and the write are one
        // atomic UPDATE.
        return c.Execute(updSql.ToString(), prm);
    }

    public bool HasStartedEvento(int id)
    {
        using var c = _db.Create();
        // True when at least one event row names this employee as its starter.
        return c.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM EVA_TESTATA_EVENTO WHERE ID_DIP_AVVIO = @id", new { id }) > 0;
    }

    /// <summary>Existence probe for an <c>EVA_TESTATA_EVENTO</c> row started by the employee that is not
    /// visible according to <see cref="HiddenClass.RowVisible"/>.</summary>
    internal static readonly string StartedHiddenEventoSql =
        "SELECT CASE WHEN EXISTS (SELECT 1 FROM EVA_TESTATA_EVENTO ETE " +
        "WHERE ETE.ID_DIP_AVVIO = @id AND NOT (" + HiddenClass.RowVisible("ETE") + ")) THEN 1 ELSE 0 END";

    /// <summary>
    /// The SQL returns exactly 1 or 0, so the comparison with 1 is the whole test.
    /// </summary>
    public bool HasStartedHiddenEvento(int id)
    {
        using var c = _db.Create();
        return c.ExecuteScalar<int>(StartedHiddenEventoSql, new { id }) == 1;
    }

    public bool IsProjectInterface(int id)
    {
        using var c = _db.Create();
        // Any interface row for the employee counts.
        return c.ExecuteScalar<int>("SELECT COUNT(*) FROM PRG_INTERFACCE WHERE ID_DIPENDENTE = @id",
            new { id }) > 0;
    }

    public bool IsInDocDistribution(int id)
    {
        using var c = _db.Create();
        // Any distribution-list row for the employee counts.
        return c.ExecuteScalar<int>("SELECT COUNT(*) FROM DOC_LISTE_DISTRIBUZIONE WHERE ID_DIPENDENTE = @id",
            new { id }) > 0;
    }

    /// <summary>Read the child-link state of the employee record.</summary>
    public RecordLinkState LinkState(int id)
    {
        using var c = _db.Create();
        // Runs outside a transaction, so the state can change before a later DeleteCascade, which
        // checks again under its lock.
        return RecordDelete.ReadLinks(c, null, RecordLinks.Personale, id);
    }

    /// <summary>
    /// Returns the number of header rows deleted, 1 or 0. Returning early leaves the transaction
    /// uncommitted, so disposing it rolls back.
    /// </summary>
    public int DeleteCascade(int id)
    {
        using var c = _db.Create();
        c.Open();
        using var tx = c.BeginTransaction();
        // Lock the header row first; a missing id locks nothing and deletes nothing.
        if (!RecordDelete.LockTestata(c, tx, "PER_ANAGRAFICA", "ID_DIPENDENTE", id)) return 0;

        // The link check runs after the lock and before any delete, so it sees the same locked
        // header that the deletes act on.
        RecordDelete.ThrowIfLinked(c, tx, RecordLinks.Personale, id);

        // Documents, scoped to the delete transaction so a failure rolls everything back.
        c.Execute("\r\n            DELETE FROM DOC_FILES WHERE ID_DOC_FILE IN\r\n              (SELECT ID_DOC_FILE FROM DOC_ALTRI_FILE WHERE ID_ORIGINE = @kord AND ID_DIPENDENTE = @id)",
            new { id, kord = 7 }, transaction: tx);
        // This must follow the DOC_FILES delete, whose subquery finds its file ids through these
        // rows.
        c.Execute("DELETE FROM DOC_ALTRI_FILE WHERE ID_ORIGINE = @kord AND ID_DIPENDENTE = @id",
            new { id, kord = 7 }, transaction: tx);
        c.Execute("DELETE FROM PER_DOCUMENTI WHERE ID_DIPENDENTE = @id", new { id }, transaction: tx);

        // The helpers receive the same origin code 7 used in the document deletes above, together
        // with the open transaction.
        RecordDelete.DeleteExternalDocs(c, tx, 7, id);
        RecordDelete.DeleteSpreadsheets(c, tx, 7, id);

        // Child tables are cleared before the header row, which is deleted last.
        c.Execute("DELETE FROM PER_CARRIERE WHERE ID_DIPENDENTE = @id", new { id }, transaction: tx);
        c.Execute("DELETE FROM PER_CARATTERIZZAZIONI WHERE ID_DIPENDENTE = @id", new { id }, transaction: tx);

        RecordDelete.DeletePromemoria(c, tx, 7, id);
        RecordDelete.DeleteCdata(c, tx, 7, id);
        c.Execute("DELETE FROM NGT_ISGROUPS_DIP WHERE ID_DIPENDENTE = @id", new { id }, transaction: tx);
        RecordDelete.DeleteOwnReferences(c, tx, 7, id);

        var rows = c.Execute("DELETE FROM PER_ANAGRAFICA WHERE ID_DIPENDENTE = @id", new { id }, transaction: tx);
        // Commit comes only after every delete has run; an exception from any step leaves
        // everything rolled back.
        tx.Commit();
        return rows;
    }

    public int SaveFoto(int id, byte[] data)
    {
        using var c = _db.Create();
        // Returns 0 when the id does not exist; nothing is inserted.
        return c.Execute("UPDATE PER_ANAGRAFICA SET FOTO = @p WHERE ID_DIPENDENTE = @id", new { p = data, id });
    }

    public int ClearFoto(int id)
    {
        using var c = _db.Create();
        // Returns 0 when the id does not exist.
        return c.Execute("UPDATE PER_ANAGRAFICA SET FOTO = NULL WHERE ID_DIPENDENTE = @id", new { id });
    }

    /// <summary>
    /// Replaces the whole set of characterizations and returns the new version, which the caller
    /// can pass back as expectedVersion next time.
    /// </summary>
    public string SaveCaratterizzazioni(int idDip, IReadOnlyList<int> tipoIds, string? expectedVersion = null)
    {
        using var c = _db.Create();
        c.Open();
        using var tx = c.BeginTransaction();
        // Compares the stored version with expectedVersion inside the transaction before anything
        // is deleted.
        DataVersion.Check(c, tx, CaratterizzazioniVersionSql, new { id = idDip }, expectedVersion,
            "Le caratterizzazioni sono state modificate da un altro utente: ricarica la scheda.");
        // Existing rows are removed first, so an empty tipoIds clears every characterization.
        c.Execute("DELETE FROM PER_CARATTERIZZAZIONI WHERE ID_DIPENDENTE = @idDip", new { idDip }, transaction: tx);
        // Non-positive ids and duplicates are dropped, so [3, 0, 3, 5] inserts two rows, for 3 and
        // 5.
        foreach (var tipoId in tipoIds.Where(t => t > 0).Distinct())
        {
            var newId = Sequences.NextId(c, tx, SeqCaratt);
            c.Execute("INSERT INTO PER_CARATTERIZZAZIONI (ID_CARATTERIZZAZIONE, ID_DIPENDENTE, ID_TIPO_CARATT) VALUES (@newId, @idDip, @tipoId)",
                new { newId, idDip, tipoId }, transaction: tx);
        }
        // Read before Commit, inside the same transaction, so the returned version reflects
        // exactly the rows just written.
        var version = DataVersion.Read(c, tx, CaratterizzazioniVersionSql, new { id = idDip });
        tx.Commit();
        return version;
    }

    /// <summary>
    /// Reads through the factory overload, outside any transaction, with the same SQL that
    /// SaveCaratterizzazioni checks.
    /// </summary>
    public string CaratterizzazioniVersion(int idDip) =>
        DataVersion.Read(_db, CaratterizzazioniVersionSql, new { id = idDip });

    /// <summary>
    /// The result has exactly the Editable keys, compared ordinally. Columns missing from the row
    /// become null, which Update later turns into an IS NULL baseline condition.
    /// </summary>
    public static Dictionary<string, object?> EditableSnapshotOf(IDictionary<string, object?> row)
    {
        var snapshot = new Dictionary<string, object?>(Editable.Length, StringComparer.Ordinal);
        foreach (var col in Editable)
            snapshot[col] = row.TryGetValue(col, out var v) ? v : null;
        return snapshot;
    }
}
