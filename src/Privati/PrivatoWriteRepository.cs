/*
 * Reads and writes the private-person registry row in CIT_ANAGRAFICA and its dependent rows with
 * Dapper, and each method opens its own connection from the injected factory. Create and Update
 * bind the same parameter set built by Args. Update adds a concurrency filter built from a prior
 * snapshot, such as the one from LoadForMerge, so a row changed since then is not updated.
 * DeleteCascade clears documents, reminders, characterizations and cdata values in one transaction
 * before it deletes the registry row. Characterizations are replaced as a whole under a version
 * check, and the photo column is read and written on its own.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Evento.Domain;

namespace Syrilio.Privati;

/// <summary>Scritture dell'anagrafica privati (CIT_ANAGRAFICA).</summary>
public sealed class PrivatoWriteRepository : IPrivatoWriteRepository
{
    public const int KordApp = 46;
    /// <summary>
    /// Sequence name passed to Sequences.NextId for new ID_CITTADINI values in Create.
    /// </summary>
    public const string SeqPrivati = "CITT_ID_CITTADINI";
    /// <summary>
    /// Sequence name passed to Sequences.NextId for each new characterization key in
    /// SaveCaratterizzazioni.
    /// </summary>
    public const string SeqCaratt = "CITT_ID_CARATT";

    private readonly IDbConnectionFactory _db;
    public PrivatoWriteRepository(IDbConnectionFactory db) => _db = db;

    public PrivatoTipoFlags LoadTipoFlags(int idTipo)
    {
        using var c = _db.Create();
        var r = c.QueryFirstOrDefault(
            "SELECT STATO_ATTIVO,MATRICOLA FROM CIT_TIPI_ANAGR WHERE ID_TIPO_ANAGR=@idTipo", new { idTipo });
        // Returns null when the type id has no row, so callers must treat null as an unknown type.
        if (r == null) return null;
        var d = ((IDictionary<string, object>)r).AsDict();
        // Both flags come from Cols.IsY on the raw row, read from the dictionary that AsDict
        // builds.
        return new PrivatoTipoFlags(Cols.IsY(d, "STATO_ATTIVO"), Cols.IsY(d, "MATRICOLA"));
    }

    /// <summary>Insert con ID_CITTADINI da sequence e PROF_ID=0; NOTE_HTML solo
    /// se la colonna esiste.</summary>
    public int Create(PrivatoForm f, string noteHtml, string noteTxt)
    {
        using var c = _db.Create();
        c.Open();
        // The sequence draw and the insert share one transaction, so if the insert throws, the
        // transaction is disposed uncommitted and neither is kept.
        using var tx = c.BeginTransaction();
        int id = Sequences.NextId(c, tx, SeqPrivati);
        // NOTE_HTML is added to the column list and to the value list together, which keeps the
        // two lists the same length. When the column is absent, the @noteHtml parameter from Args
        // is still bound but left unused.
        string hasNote = SchemaColumns.Has(c, "CIT_ANAGRAFICA", "NOTE_HTML", tx) ? ",NOTE_HTML" : "";
        string vNote = hasNote.Length > 0 ? ",@noteHtml" : "";
        // PROF_ID is always written as 0, and the new id comes from the sequence, not from the
        // form.
        c.Execute($@"INSERT INTO CIT_ANAGRAFICA
            (ID_CITTADINI,PROF_ID,ID_TIPO_ANAGR,CODICE,COGNOME,NOME,INDIRIZZO,CAP,COMUNE,COD_PROVINCIA,
             TELEFONO,CELLULARE,E_MAIL,DATA_NASCITA,LUOGO_NASCITA,STATO,SESSO,STATO_CIVILE,CODICE_FISCALE,
             COD_STATO,ID_TITOLO_DI_STUDIO,NOTE_TXT{hasNote})
            VALUES (@id,0,@idTipo,@codice,@cognome,@nome,@indirizzo,@cap,@comune,@provincia,@telefono,@cellulare,
             @email,@dataNascita,@luogoNascita,@stato,@sesso,@statoCivile,@codiceFiscale,@codStato,@titolo,@noteTxt{vNote})",
            Args(id, f, noteHtml, noteTxt), tx);
        tx.Commit();
        return id;
    }

    /// <summary>Colonne editabili, usate anche per il concurrency check.</summary>
    public static readonly string[] Editable =
    {
        "ID_TIPO_ANAGR",
        "CODICE","COGNOME","NOME","INDIRIZZO","CAP","COMUNE","COD_PROVINCIA","TELEFONO",
        "CELLULARE","E_MAIL","DATA_NASCITA","LUOGO_NASCITA","STATO","SESSO","STATO_CIVILE",
        "CODICE_FISCALE","COD_STATO","ID_TITOLO_DI_STUDIO"
    };

    public IDictionary<string, object> LoadEditable(int id)
    {
        using var c = _db.Create();
        // The SELECT list is built from the static Editable array, never from input. It returns
        // null when no row has this id.
        var r = c.Query("SELECT " + string.Join(",", Editable) + " FROM CIT_ANAGRAFICA WHERE ID_CITTADINI=@id", new { id })
            .FirstOrDefault();
        return r == null ? null : ((IDictionary<string, object>)r).AsDict();
    }

    /// <summary>Snapshot dell'header, NOTE_HTML compresa, per la merge
    /// dell'aggiornamento.</summary>
    public IDictionary<string, object> LoadForMerge(int id)
    {
        using var c = _db.Create();
        // NOTE_HTML is passed beside Editable, so the snapshot used by Update can also cover the
        // note column.
        return HeaderMergeRow.Read(c, "CIT_ANAGRAFICA", "ID_CITTADINI", id, Editable,
            new[] { "NOTE_HTML" });
    }

    /// <summary>
    /// Maps a row back into a form. A birth date of 5 March 1980 becomes "1980-03-05" in invariant
    /// culture, a null date stays null through ?., and NOTE_HTML is unwrapped to its body.
    /// </summary>
    public static PrivatoForm FormOf(IDictionary<string, object> r) => new PrivatoForm
    {
        IdTipoAnagr = Cols.Integer(r, "ID_TIPO_ANAGR"), Codice = Cols.Str(r, "CODICE"),
        Cognome = Cols.Str(r, "COGNOME"), Nome = Cols.Str(r, "NOME"), Indirizzo = Cols.Str(r, "INDIRIZZO"),
        Cap = Cols.Str(r, "CAP"), Comune = Cols.Str(r, "COMUNE"), CodProvincia = Cols.Str(r, "COD_PROVINCIA"),
        Telefono = Cols.Str(r, "TELEFONO"), Cellulare = Cols.Str(r, "CELLULARE"), Email = Cols.Str(r, "E_MAIL"),
        DataNascita = Cols.Dt(r, "DATA_NASCITA")?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        LuogoNascita = Cols.Str(r, "LUOGO_NASCITA"), Stato = Cols.Str(r, "STATO"), Sesso = Cols.Str(r, "SESSO"),
        StatoCivile = Cols.Str(r, "STATO_CIVILE"), CodiceFiscale = Cols.Str(r, "CODICE_FISCALE"),
        CodStato = Cols.Str(r, "COD_STATO"), IdTitoloDiStudio = Cols.Integer(r, "ID_TITOLO_DI_STUDIO"),
        NoteBodyHtml = NoteHtml.UnwrapBody(Cols.Str(r, "NOTE_HTML"))
    };

    /// <summary>Update delle colonne editabili con concurrency check: il WHERE
    /// confronta lo snapshot del client con la riga corrente.</summary>
    public int Update(int id, PrivatoForm f, string noteHtml, string noteTxt,
        IDictionary<string, object> prior)
    {
        using var c = _db.Create();
        // A null noteTxt is replaced by the plain text that NoteHtml.PlainOnly reads for this row,
        // so calling Update without a text note does not blank NOTE_TXT.
        noteTxt ??= NoteHtml.PlainOnly(c, "CIT_ANAGRAFICA", "ID_CITTADINI", id);

        // NOTE_HTML e NOTE_TXT come nella Create.
        string hasNote = SchemaColumns.Has(c, "CIT_ANAGRAFICA", "NOTE_HTML", null) ? ",NOTE_HTML=@noteHtml" : "";
        var sb = new System.Text.StringBuilder(
            @"UPDATE CIT_ANAGRAFICA SET ID_TIPO_ANAGR=@idTipo,CODICE=@codice,COGNOME=@cognome,NOME=@nome,
            INDIRIZZO=@indirizzo,CAP=@cap,COMUNE=@comune,COD_PROVINCIA=@provincia,TELEFONO=@telefono,CELLULARE=@cellulare,
            E_MAIL=@email,DATA_NASCITA=@dataNascita,LUOGO_NASCITA=@luogoNascita,STATO=@stato,SESSO=@sesso,
            STATO_CIVILE=@statoCivile,CODICE_FISCALE=@codiceFiscale,COD_STATO=@codStato,
            ID_TITOLO_DI_STUDIO=@titolo,NOTE_TXT=@noteTxt" + hasNote + " WHERE ID_CITTADINI=@id");
        // Reusing Args keeps parameter names and the Stato, Sesso and CodStato defaults the same
        // as in Create.
        var a = Args(id, f, noteHtml, noteTxt);
        // colonne dello snapshot da confrontare, NOTE_HTML compresa se presente.
        var cols = HeaderMergeRow.PriorColumns(Editable, prior, new[] { "NOTE_HTML" }).ToList();
        for (int i = 0; i < cols.Count; i++)
        {
            string col = cols[i];
            // A null prior value becomes IS NULL, because an equality test against NULL never
            // matches in SQL.
            object v = prior.TryGetValue(col, out var p) ? p : null;
            if (v == null) sb.Append($" AND {col} IS NULL");
            else { sb.Append(v is string ? $" AND {col}=@p{i} COLLATE Latin1_General_BIN2" : $" AND {col}=@p{i}"); a.Add($"p{i}", v); }
        }
        // Returns the number of rows affected: 0 means the id is missing or some compared column
        // has changed since the snapshot, and the caller must decide what that means.
        return c.Execute(sb.ToString(), a);
    }

    /// <summary>Riferimenti al privato da EVA_REFERENCES e da campi modulo
    /// (CDATA_TYPE=17), esclusi i modelli.</summary>
    public bool HasLinks(int id)
    {
        using var c = _db.Create();
        // Module values are compared as trimmed varchar(30) text against the id as text, so id 123
        // matches a stored VALUE of " 123 ". Rows flagged as models are ignored, and a NULL flag
        // counts as 'N'.
        return c.ExecuteScalar<int>(@"SELECT CASE WHEN EXISTS(
            SELECT 1 FROM EVA_REFERENCES ER JOIN EVA_REFERENCE_TYPES ERT ON ERT.ID_EVA_REFERENCE_TYPES=ER.ID_EVA_REFERENCE_TYPES
            WHERE ER.ID_FOR_ALL=@id AND ERT.KORD_APP=46 AND RTRIM(ISNULL(ER.IS_MODELLO,'N'))='N') OR EXISTS(
            SELECT 1 FROM CDATA_MODULE_VALUES CMV JOIN CDATA_FIELDS CF ON CF.ID_CDATA_FLD=CMV.ID_CDATA_FLD
            WHERE LTRIM(RTRIM(CONVERT(varchar(30),CMV.VALUE)))=CONVERT(varchar(30),@id)
              AND CF.CDATA_TYPE=17 AND RTRIM(ISNULL(CMV.ISMODELLO,'N'))='N')
            THEN 1 ELSE 0 END", new { id }) == 1;
    }

    /// <summary>Riferimenti al privato nascosti al chiamante, in EVA_REFERENCES
    /// e nei moduli liberi.</summary>
    public bool HasHiddenLinks(int id)
    {
        using var c = _db.Create();
        // Runs the same two EXISTS checks as HasLinks, narrowed by the owner predicates from
        // DeleteBlockMessage, and maps a result of 1 to true.
        return c.ExecuteScalar<int>(HiddenLinksSql, new { id }) == 1;
    }

    public int DeleteCascade(int id)
    {
        using var c = _db.Create(); c.Open();
        using var tx = c.BeginTransaction();
        var a = new { id, kord = KordApp };
        // Sheet file ids are collected before their DOC_SPREADSHEETS rows are deleted, because
        // afterwards nothing links them to this person.
        var sheets = c.Query<int>("SELECT ID_DOC_FILE FROM DOC_SPREADSHEETS WHERE KORD_APP=@kord AND ID_ITEM=@id AND ID_DOC_FILE>0", a, tx).ToList();
        c.Execute("DELETE FROM DOC_SPREADSHEETS WHERE KORD_APP=@kord AND ID_ITEM=@id", a, tx);
        // The DOC_FILES delete runs only when sheet ids were found, with Dapper expanding the list
        // into the IN clause.
        if (sheets.Count > 0) c.Execute("DELETE FROM DOC_FILES WHERE ID_DOC_FILE IN @sheets", new { sheets }, tx);
        // documenti allegati e altri file prima dell'anagrafica.
        c.Execute("DELETE FROM CIS_DOCUMENTI WHERE ID_CITTADINI=@id", a, tx);
        c.Execute("DELETE FROM DOC_EXTERNAL WHERE KORD_APP=@kord AND ID_ITEM=@id", a, tx);
        // DOC_FILES rows are deleted before DOC_ALTRI_FILE, because the subquery finds them
        // through those rows.
        c.Execute(@"DELETE FROM DOC_FILES WHERE ID_DOC_FILE IN(SELECT ID_DOC_FILE FROM DOC_ALTRI_FILE
            WHERE ID_ORIGINE=@kord AND ID_CITTADINI=@id AND ID_DOC_FILE>0)", a, tx);
        c.Execute("DELETE FROM DOC_ALTRI_FILE WHERE ID_ORIGINE=@kord AND ID_CITTADINI=@id", a, tx);
        // Promemoria → caratterizzazioni → valori cdata → storico cdata →
        // intestazioni storico → anagrafica.
        c.Execute(@"DELETE FROM MEM_RESOURCES WHERE ID_PROMEMORIA IN(SELECT ID_PROMEMORIA FROM DIS_PROMEMORIA WHERE KORD_APP=@kord AND ID_ITEM=@id)", a, tx);
        // MEM_RESOURCES was emptied just above through the reminder ids, which no longer exist
        // after this delete.
        c.Execute("DELETE FROM DIS_PROMEMORIA WHERE KORD_APP=@kord AND ID_ITEM=@id", a, tx);
        c.Execute("DELETE FROM CIT_CARATTERIZZAZIONI WHERE ID_CITTADINI=@id", a, tx);
        // Deletes only values of fields whose section has this KORD_APP and keeps rows flagged 'Y'
        // as models. Table names come from the static array, never from input.
        foreach (var t in CdataTables)
            c.Execute($@"DELETE FROM {t} WHERE ID_MODULE_REC_ID=@id
            AND RTRIM(ISNULL(ISMODELLO,'N'))<>'Y' AND ID_CDATA_FLD IN(SELECT F.ID_CDATA_FLD FROM CDATA_FIELDS F
            JOIN CDATA_SECTIONS S ON S.ID_CDATA_SEC=F.ID_CDATA_SEC WHERE S.KORD_APP=@kord)", a, tx);
        // History values go before CDATA_HIST_LIST, because their subquery reaches them through
        // its list ids.
        foreach (var t in CdataHistTables)
            c.Execute($@"DELETE FROM {t} WHERE ID_CDATA_HIST_LIST IN(
            SELECT ID_CDATA_HIST_LIST FROM CDATA_HIST_LIST WHERE KORD_APP=@kord AND ID_MODULE_REC_ID=@id)", a, tx);
        c.Execute("DELETE FROM CDATA_HIST_LIST WHERE KORD_APP=@kord AND ID_MODULE_REC_ID=@id", a, tx);
        // Returns the rows deleted from CIT_ANAGRAFICA. It is 0 when the id is missing, yet the
        // dependent deletes above are still committed.
        int n = c.Execute("DELETE FROM CIT_ANAGRAFICA WHERE ID_CITTADINI=@id", a, tx);
        tx.Commit();
        return n;
    }

    /// <summary>Azzera e ricrea le caratterizzazioni del privato, un record per
    /// tipo distinto con ID dalla sequence CITT_ID_CARATT, dopo il controllo
    /// della versione attesa. Restituisce la nuova versione.</summary>
    public string SaveCaratterizzazioni(int id, System.Collections.Generic.IReadOnlyList<int> tipoIds, string expectedVersion = null)
    {
        using var c = _db.Create(); c.Open();
        using var tx = c.BeginTransaction();
        // The existence check runs inside the transaction and throws NotFound before any version
        // check or delete.
        if (c.ExecuteScalar<int>("SELECT COUNT(*) FROM CIT_ANAGRAFICA WHERE ID_CITTADINI=@id", new { id }, tx) == 0)
            throw ApiException.NotFound("Privato " + id + " inesistente");
        // DataVersion.Check compares the current version of the characterization list with
        // expectedVersion and passes the given message for a mismatch.
        DataVersion.Check(c, tx, CaratterizzazioniVersionSql, new { id }, expectedVersion,
            "Le caratterizzazioni sono state modificate da un altro utente: ricarica la scheda.");
        c.Execute("DELETE FROM CIT_CARATTERIZZAZIONI WHERE ID_CITTADINI=@id", new { id }, tx);
        // Distinct drops repeated ids, so [3,3,7] inserts two rows, each with its own sequence
        // key. An empty list leaves the person with no characterizations.
        foreach (int tipo in tipoIds.Distinct())
        {
            int pk = Sequences.NextId(c, tx, SeqCaratt);
            c.Execute("INSERT INTO CIT_CARATTERIZZAZIONI(ID_CARATTERIZZAZIONE,ID_CITTADINI,ID_TIPO_CARATT) VALUES(@pk,@id,@tipoId)",
                new { pk, id, tipoId = tipo }, tx);
        }
        // The new version is read inside the transaction after the inserts, so it matches the
        // committed list.
        string nextVersion = DataVersion.Read(c, tx, CaratterizzazioniVersionSql, new { id });
        tx.Commit();
        return nextVersion;
    }

    /// <summary>
    /// Version SQL built once from the parent and child table and column names and shared by
    /// SaveCaratterizzazioni and CaratterizzazioniVersion.
    /// </summary>
    private static readonly string CaratterizzazioniVersionSql =
        ChildListVersion.Sql("CIT_ANAGRAFICA", "ID_CITTADINI", "ID_TIPO_CARATT", "CIT_CARATTERIZZAZIONI");

    public string CaratterizzazioniVersion(int id)
        => DataVersion.Read(_db, CaratterizzazioniVersionSql, new { id });

    /// <summary>
    /// Returns null both when the id has no row and when FOTO is NULL.
    /// </summary>
    public byte[] LoadFoto(int id)
    {
        using var c = _db.Create();
        return c.QueryFirstOrDefault<byte[]>("SELECT FOTO FROM CIT_ANAGRAFICA WHERE ID_CITTADINI=@id", new { id });
    }

    public int SaveFoto(int id, byte[] data)
    {
        using var c = _db.Create();
        // Returns the rows updated, which is 0 when no row has this id.
        return c.Execute("UPDATE CIT_ANAGRAFICA SET FOTO=@data WHERE ID_CITTADINI=@id", new { id, data });
    }

    public int ClearFoto(int id)
    {
        using var c = _db.Create();
        // Sets FOTO to NULL, so a later LoadFoto returns null just as for a missing row.
        return c.Execute("UPDATE CIT_ANAGRAFICA SET FOTO=NULL WHERE ID_CITTADINI=@id", new { id });
    }

    // Tabelle dei valori cdata e del loro storico, cancellate in cascata.
    static readonly string[] CdataTables =
    {
        "CDATA_INTEGER_VALUES","CDATA_FLOAT_VALUES","CDATA_BOOLEAN_VALUES",
        "CDATA_COMBO_VALUES","CDATA_TEXT_VALUES","CDATA_MEMO_VALUES","CDATA_DATE_VALUES","CDATA_MODULE_VALUES"
    };
    static readonly string[] CdataHistTables =
    {
        "CDATA_HIST_INTEGER_VALUES","CDATA_HIST_FLOAT_VALUES","CDATA_HIST_BOOLEAN_VALUES",
        "CDATA_HIST_COMBO_VALUES","CDATA_HIST_TEXT_VALUES","CDATA_HIST_MEMO_VALUES","CDATA_HIST_DATE_VALUES","CDATA_HIST_MODULE_VALUES"
    };

    // Riferimenti da EVA_REFERENCES e da moduli liberi (CDATA-17) limitati a
    // quelli nascosti al chiamante.
    internal static readonly string HiddenLinksSql = @"SELECT CASE WHEN EXISTS(
            SELECT 1 FROM EVA_REFERENCES ER JOIN EVA_REFERENCE_TYPES ERT ON ERT.ID_EVA_REFERENCE_TYPES=ER.ID_EVA_REFERENCE_TYPES
            WHERE ER.ID_FOR_ALL=@id AND ERT.KORD_APP=46 AND RTRIM(ISNULL(ER.IS_MODELLO,'N'))='N'
              AND " + DeleteBlockMessage.HiddenReferenceOwner("ER", "ERT") + @") OR EXISTS(
            SELECT 1 FROM CDATA_MODULE_VALUES CMV JOIN CDATA_FIELDS CF ON CF.ID_CDATA_FLD=CMV.ID_CDATA_FLD
              JOIN CDATA_SECTIONS CS ON CS.ID_CDATA_SEC=CF.ID_CDATA_SEC
            WHERE LTRIM(RTRIM(CONVERT(varchar(30),CMV.VALUE)))=CONVERT(varchar(30),@id)
              AND CF.CDATA_TYPE=17 AND RTRIM(ISNULL(CMV.ISMODELLO,'N'))='N'
              AND " + DeleteBlockMessage.HiddenCdataOwner("CMV", "CS") + @")
            THEN 1 ELSE 0 END";

    /// <summary>Parametri comuni di Create e Update, con i default di stato,
    /// sesso e nazione.</summary>
    static DynamicParameters Args(int id, PrivatoForm f, string noteHtml, string noteTxt)
    {
        var p = new DynamicParameters();
        p.Add("id", id);
        p.Add("idTipo", f.IdTipoAnagr);
        p.Add("codice", f.Codice);
        p.Add("cognome", f.Cognome);
        p.Add("nome", f.Nome);
        p.Add("indirizzo", f.Indirizzo);
        p.Add("cap", f.Cap);
        p.Add("comune", f.Comune);
        p.Add("provincia", f.CodProvincia);
        p.Add("telefono", f.Telefono);
        p.Add("cellulare", f.Cellulare);
        p.Add("email", f.Email);
        // The birth-date string goes through PrivatoRules.Date, which also receives the field name
        // "dataNascita".
        p.Add("dataNascita", PrivatoRules.Date(f.DataNascita, "dataNascita"));
        p.Add("luogoNascita", f.LuogoNascita);
        // Defaults apply only to null: an empty Stato, Sesso or CodStato string is written as it
        // is, and a null one becomes "1", "M" or "IT".
        p.Add("stato", f.Stato ?? "1");
        p.Add("sesso", f.Sesso ?? "M");
        p.Add("statoCivile", f.StatoCivile);
        p.Add("codiceFiscale", f.CodiceFiscale);
        p.Add("codStato", f.CodStato ?? "IT");
        p.Add("titolo", f.IdTitoloDiStudio);
        p.Add("noteHtml", noteHtml);
        p.Add("noteTxt", noteTxt);
        return p;
    }

    /// <summary>Snapshot delle colonne editabili della riga: chiavi Ordinal,
    /// valori non convertiti, null per le colonne assenti.</summary>
    public static System.Collections.Generic.Dictionary<string, object> EditableSnapshotOf(
        System.Collections.Generic.IDictionary<string, object> row)
        => Editable.ToDictionary(c => c,
            c => row.TryGetValue(c, out var v) ? v : null,
            System.StringComparer.Ordinal);
}
