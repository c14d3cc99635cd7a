using System.Collections.Generic;
using System.Linq;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Evento;

/// <summary>Scrittura dell'evento (modifica EVA_TESTATA_EVENTO).</summary>
public sealed class EventiWriteRepository : IEventiWriteRepository
{
    private readonly IDbConnectionFactory _db;

    public EventiWriteRepository(IDbConnectionFactory db) => _db = db;

    /// <summary>Colonne modificabili di EVA_TESTATA_EVENTO.</summary>
    public static readonly string[] Editable = { "DESCR_TITOLO", "DATA_EVENTO", "ID_AMBITO", "ID_TIPOLOGIA", "ID_UTENTE_RESP", "ID_DIP_AVVIO" };

    // Colonne sempre scritte da Update, con il nome del parametro.
    private static readonly (string Col, string Arg)[] UpdateCols =
    {
        ("DESCR_TITOLO", "titolo"), ("DATA_EVENTO", "dataEvento"), ("ID_DIP_AVVIO", "idDipAvvio")
    };

    private static readonly string[] MergeExtraColumns = { "DESCR_EVENTO_HTML", "NRO_EVENTO", "COSTO_FISSO" };

    public static EventoForm FormOf(IDictionary<string, object?> r) => new(
        Cols.Str(r, "DESCR_TITOLO"),
        Cols.Dt(r, "DATA_EVENTO")?.Date,
        Cols.Str(r, "DESCR_EVENTO_HTML"),
        Cols.Integer(r, "ID_AMBITO"),
        Cols.Integer(r, "ID_TIPOLOGIA"),
        Cols.Integer(r, "ID_UTENTE_RESP"),
        Cols.Integer(r, "ID_DIP_AVVIO"), null,
        Cols.Str(r, "NRO_EVENTO"),
        r.TryGetValue("COSTO_FISSO", out var costo) && costo is not null ? Convert.ToDecimal(costo, System.Globalization.CultureInfo.InvariantCulture) : 0m);

    /// <summary>Legge i campi modificabili con stato e responsabile dell'evento; null se non trovato.</summary>
    public IDictionary<string, object?>? LoadEditable(int id)
    {
        using var conn = _db.Create();
        var rows = conn.Query(
            "SELECT " + string.Join(", ", Editable) + ", ID_STATO_EVENTO, ID_UTENTE_RESP FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO = @id", new { id }).ToList();
        // Only the first row is used; ID_EVENTO is expected to identify one header.
        return rows.Count == 0 ? null : ((IDictionary<string, object?>)rows[0]).AsDict();
    }

    /// <summary>Prior della testata (HeaderMergeRow.Read con MergeExtraColumns).</summary>
    public IDictionary<string, object?> LoadForMerge(int id)
    {
        using var conn = _db.Create();
        return HeaderMergeRow.Read(conn, "EVA_TESTATA_EVENTO", "ID_EVENTO", id, Editable.Append("ID_STATO_EVENTO"), MergeExtraColumns);
    }

    /// <summary>UPDATE della testata con controllo di concorrenza sui valori prior; le colonne riservate solo se writeRestricted.
    /// Ritorna le righe aggiornate.</summary>
    public int Update(int id, EventoForm f, string? descrHtml, string? descrTxt, bool writeRestricted, IDictionary<string, object?> prior)
    {
        using var conn = _db.Create();
        var sets = UpdateCols.Select(c => c.Col + " = @" + c.Arg).ToList();
        // An empty or null reference number leaves the stored NRO_EVENTO unchanged, so a form
        // without Rif. never clears it.
        sets.Add("NRO_EVENTO = ISNULL(NULLIF(@nro, ''), NRO_EVENTO)");
        // A null fixed cost keeps the stored value, so COSTO_FISSO is only overwritten when the
        // form supplies one.
        sets.Add("COSTO_FISSO = ISNULL(@costoFisso, COSTO_FISSO)");
        // The total is recomputed on every save as the fixed cost plus the sum of ORE * PREZZO
        // over the event's cost rows. It uses the same ISNULL as the line above, so it takes the
        // new fixed cost or keeps the stored one. Example: fixed cost 100 and rows 2h × 30 and 1h
        // × 50 give 100 + 110 = 210.
        sets.Add("COSTO_TOTALE = ISNULL(@costoFisso, COSTO_FISSO) + ISNULL((SELECT SUM(ORE * PREZZO) FROM EVA_COSTI WHERE ID_EVENTO = @id), 0)");
        // Restricted columns are left out of the SET entirely when not allowed, so their stored
        // values survive untouched.
        if (writeRestricted)
        {
            sets.Add("DESCR_EVENTO_HTML = @descrHtml");
            sets.Add("DESCR_EVENTO_TXT = @descrTxt");
            sets.Add("ID_AMBITO = @idAmbito");
            sets.Add("ID_TIPOLOGIA = @idTipologia");
            sets.Add("ID_UTENTE_RESP = @idUtenteResp");
        }
        var sql = new System.Text.StringBuilder("UPDATE EVA_TESTATA_EVENTO SET ");
        sql.Append(string.Join(", ", sets));
        sql.Append(" WHERE ID_EVENTO = @id");
        var dp = new DynamicParameters();
        dp.Add("id", id);
        dp.Add("titolo", f.Titolo); dp.Add("dataEvento", f.DataEvento);
        dp.Add("idDipAvvio", f.IdDipAvvio);
        dp.Add("nro", f.Nro);
        dp.Add("costoFisso", f.CostoFisso);
        if (writeRestricted)
        {
            dp.Add("descrHtml", descrHtml); dp.Add("descrTxt", descrTxt);
            dp.Add("idAmbito", f.IdAmbito); dp.Add("idTipologia", f.IdTipologia); dp.Add("idUtenteResp", f.IdUtenteResp);
        }
        // Concorrenza ottimistica: ogni colonna prior deve essere rimasta invariata.
        var i = 0;
        // The WHERE clause grows one condition per prior column. If any of them changed since
        // loading, zero rows match and the caller reports a conflict.
        foreach (var c in HeaderMergeRow.PriorColumns(Editable, prior, MergeExtraColumns))
        {
            // Prior parameters are named p0, p1, … so they stay distinct from the named SET
            // parameters.
            var p = "p" + i;
            var v = prior.TryGetValue(c, out var pv) ? pv : null;
            // A null prior must be matched with IS NULL, because "= NULL" is never true and would
            // make every update report a conflict.
            if (v is null) { sql.Append($" AND ({c} IS NULL)"); }
            else if (v is string) { sql.Append($" AND ({c} = @{p} COLLATE Latin1_General_BIN2)"); dp.Add(p, v); }
            else { sql.Append($" AND ({c} = @{p})"); dp.Add(p, v); }
            i++;
        }
        return conn.Execute(sql.ToString(), dp);
    }

    /// <summary>Responsabile dell'evento (-1 se assente); null se l'evento non ha informazioni pubbliche.</summary>
    public int? PublicStatusRespGate(int idEvento)
    {
        using var conn = _db.Create();
        return conn.QueryFirstOrDefault<int?>(@"
            SELECT ISNULL(E.ID_UTENTE_RESP, -1)
            FROM EVA_TESTATA_EVENTO E
            WHERE E.ID_EVENTO = @idEvento
              AND EXISTS (SELECT 1 FROM EVA_PUBLIC_INFO PI WHERE PI.ID_EVENTO = E.ID_EVENTO)", new { idEvento });
    }

    /// <summary>Aggiorna stato e note pubbliche solo se lo stato è assegnato alla classe dell'evento; ritorna le righe aggiornate.</summary>
    public int UpdatePublicInfo(int idEvento, int idStatus, string? notes)
    {
        using var conn = _db.Create();
        return conn.Execute(@"
            UPDATE PI SET PI.ID_EVA_PUBLIC_STATUS = @idStatus, PI.NOTES = @notes
            FROM EVA_PUBLIC_INFO PI
              JOIN EVA_TESTATA_EVENTO E ON E.ID_EVENTO = PI.ID_EVENTO
            WHERE PI.ID_EVENTO = @idEvento
              AND EXISTS (SELECT 1 FROM EVA_PUBLIC_STATUS_CLASSES EPSC
                          WHERE EPSC.ID_EVA_PUBLIC_STATUS = @idStatus
                            AND EPSC.ID_CLASSE = E.ID_CLASSE AND EPSC.ASSIGNED = 'Y')", new { idEvento, idStatus, notes });
    }

    /// <summary>Valori delle colonne modificabili della riga, per l'hash dello snapshot.</summary>
    public static Dictionary<string, object?> EditableSnapshotOf(IDictionary<string, object?> row)
    {
        // The ordinal comparer fixes column-name matching to exact case, keeping the snapshot hash
        // input stable.
        var snapshot = new Dictionary<string, object?>(Editable.Length, StringComparer.Ordinal);
        foreach (var col in Editable)
        {
            // Absent columns are recorded as null so every editable column is always present in
            // the snapshot.
            snapshot[col] = row.TryGetValue(col, out var v) ? v : null;
        }

        return snapshot;
    }
}

/// <summary>Modifica dell'evento e delle sue informazioni pubbliche.</summary>
public sealed class EventiWriteService
{
    private readonly IEventiWriteRepository _repo;

    public EventiWriteService(IEventiWriteRepository repo) => _repo = repo;

    public static readonly IReadOnlyDictionary<string, string> MergedFields = new Dictionary<string, string>
    {
        ["Titolo"] = "Titolo", ["DataEvento"] = "Data evento",
        ["DescrizioneHtml"] = "Descrizione", ["IdAmbito"] = "Ambito",
        ["IdTipologia"] = "Tipologia", ["IdUtenteResp"] = "Responsabile",
        ["IdDipAvvio"] = "Proposto da", ["Nro"] = "Rif.", ["CostoFisso"] = "Costo fisso",
    };

    /// <summary>Campi modificabili solo dall'amministratore eventi o dal responsabile dell'evento.</summary>
    private static readonly string[] RestrictedFields = { "DescrizioneHtml", "IdAmbito", "IdTipologia", "IdUtenteResp" };

    /// <summary>Modifica la testata: evento chiuso non modificabile, campi riservati solo ad amministratore o responsabile,
    /// merge per campo se il form porta i valori caricati, altrimenti controllo dello snapshot.</summary>
    public void Update(int id, EventoForm f, int userId, bool isEventiAdmin)
    {
        Validate(f);
        // The merge path needs the extra columns as prior values; the snapshot path only needs the
        // editable ones plus state and owner.
        var row = f.Loaded is null ? _repo.LoadEditable(id) : _repo.LoadForMerge(id);
        if (row is null)
        {
            throw ApiException.NotFound($"Evento {id} inesistente");
        }

        // State 9 is the closed state; closed events reject every header edit.
        if (Cols.IntOr(row, "ID_STATO_EVENTO", 0) == 9)
        {
            throw ApiException.Conflict("Evento chiuso: non modificabile");
        }

        // Amministratore eventi o responsabile dell'evento possono scrivere i campi riservati.
        var restrictedOk = isEventiAdmin || userId == Cols.IntOr(row, "ID_UTENTE_RESP", 0);

        if (f.Loaded is not null)
        {
            // Both sides are normalized against the loaded form, so a missing Nro or fixed cost,
            // or a time part on the date, does not count as a change.
            var mine = Comparable(f, f.Loaded);
            var loaded = Comparable(f.Loaded, f.Loaded);
            if (FieldMerge.Untouched(mine, loaded, MergedFields))
            {
                // Nothing the user can edit differs from what was loaded, so no write is
                // attempted.
                return;
            }
            // The check runs only on fields the user actually changed, so a non-owner can still
            // save other fields while restricted ones are shown.
            if (!restrictedOk && RestrictedFields.Any(p => FieldMerge.Changed(mine, loaded, p)))
            {
                throw ApiException.Forbidden("Solo il responsabile dell'evento o un amministratore può modificare " +
                    "descrizione, ambito, tipologia e responsabile: ricarica la scheda.");
            }
            // The user's changes are applied over the current database values, so fields changed
            // concurrently by others are kept.
            f = FieldMerge.Merge(mine, loaded, EventiWriteRepository.FormOf(row), MergedFields);
            // This validates again because the merged form may take its date from the current row
            // rather than from the user.
            Validate(f);
        }
        else if (f.SnapshotHash is null || !f.SnapshotHash.Equals(EventoSnapshot.Hash(EventiWriteRepository.EditableSnapshotOf(row))))
        {
            throw ApiException.Conflict("Record modificato da un altro utente");
        }

        // When restricted writing is not allowed, the description values are null and are not
        // used, because the repository omits those columns.
        var descrHtml = restrictedOk ? f.DescrizioneHtml ?? "" : null;
        var descrTxt = restrictedOk ? NoteHtml.ToPlainText(f.DescrizioneHtml) : null;
        // Zero affected rows means a prior value no longer matches, or the row is gone. Either way
        // this is treated as a concurrent change.
        if (_repo.Update(id, f, descrHtml, descrTxt, restrictedOk, row) == 0)
        {
            throw ApiException.Conflict("Record modificato da un altro utente");
        }
    }

    /// <summary>Normalizza il form per il confronto: data senza ora, Nro e costo fisso dal caricato se assenti.</summary>
    private static EventoForm Comparable(EventoForm f, EventoForm loaded) => f with
    {
        DataEvento = f.DataEvento?.Date,
        Nro = string.IsNullOrWhiteSpace(f.Nro) ? loaded.Nro : f.Nro,
        CostoFisso = f.CostoFisso ?? loaded.CostoFisso,
    };

    /// <summary>Salva le informazioni pubbliche: consentito all'amministratore eventi o al responsabile dell'evento.</summary>
    public void SavePublicInfo(int id, int idStatus, string? notes, int userId, bool isEventiAdmin)
    {
        // Null means the event has no public info row and gives NotFound. An event without an
        // owner yields -1, so only admins pass the check below unless userId is -1.
        var resp = _repo.PublicStatusRespGate(id)
            ?? throw ApiException.NotFound($"Evento {id} senza informazioni pubbliche");
        if (!isEventiAdmin && userId != resp)
        {
            throw new ApiException(System.Net.HttpStatusCode.Forbidden, "FORBIDDEN",
                "Solo il responsabile dell'evento o un amministratore può modificare le informazioni pubbliche.");
        }

        // Zero rows means the status is not assigned to the event's class, since the existence of
        // the row was checked just above.
        if (_repo.UpdatePublicInfo(id, idStatus, notes) == 0)
        {
            throw ApiException.Validation("idEvaPublicStatus", "Stato pubblico non valido per la classe dell'evento.");
        }
    }

    /// <summary>La data evento è obbligatoria.</summary>
    private static void Validate(EventoForm f)
    {
        if (f.DataEvento is null)
        {
            throw ApiException.Validation("dataEvento", "La data evento è obbligatoria");
        }
    }
}

/// <summary>Regole pure del pulsante "Chiudi evento": visibilità, permessi chiusura e riapertura.</summary>
public static class EventoCloseOffer
{
    /// <summary>Messaggio di rifiuto per chiusura e riapertura.</summary>
    public const string NotAllowedMessage = "Chiudere o riaprire l'evento è consentito solo all'amministratore eventi, al responsabile dell'evento o a chi ha il ruolo Chiusura sulla classe.";

    /// <summary>Pulsante offerto se ci sono disposizioni, sono tutte chiuse, l'evento non è chiuso (stato 9) e l'utente può chiudere.</summary>
    public static bool ShouldOffer(int dispositions, int closed, int statoEvento, bool canClose)
        => dispositions > 0 && closed == dispositions && statoEvento != 9 && canClose;

    /// <summary>Amministratore, responsabile dell'evento o ruolo Chiusura sulla classe.</summary>
    public static bool CanClose(bool pers1, bool isResponsabile, bool ruoloChiusura) => pers1 || isResponsabile || ruoloChiusura;

    /// <summary>Forbidden se l'utente non può chiudere o riaprire l'evento.</summary>
    public static void EnsureCanClose(bool pers1, bool isResponsabile, bool ruoloChiusura)
    {
        // Any one of the three grants suffices; closing and reopening share this same rule and
        // message.
        if (!CanClose(pers1, isResponsabile, ruoloChiusura))
        {
            throw ApiException.Forbidden(NotAllowedMessage);
        }
    }
}
