using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Evento.Workflow;

namespace Syrilio.Evento;

/// <summary>
/// Members the events controller calls: closing-date correction, duplicate/insert of a plain
/// disposition, the replacing save of the dispositions grid and the checklist writes.
/// </summary>
public sealed partial class DisposizioniWriteRepository
{
    public const string ChildEsitoChangedMessage = "L'esito della domanda è stato modificato da un altro utente: ricarica la pagina.";

    /// <summary>
    /// Moves the closing date of a closed disposition. Only an events administrator or the event's
    /// responsible may do it, never before the event's date; the row must still hold the date the
    /// client saw (<paramref name="precedente"/>). Returns the rows changed (0: not found or moved meanwhile).
    /// </summary>
    public int ChangeClosureDate(int idEvento, int idAttivita, DateTime data, DateTime precedente, int userId, bool isEventiAdmin)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        var raw = conn.QueryFirstOrDefault(
            "SELECT DATA_EVENTO, ID_UTENTE_RESP FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO = @idEvento",
            new { idEvento }, tx);
        if (raw is null) { tx.Rollback(); return 0; }
        var head = ((IDictionary<string, object?>)raw).AsDict();
        DisposizioneClosureDateRule.Ensure(isEventiAdmin, Cols.Integer(head, "ID_UTENTE_RESP") == userId, data,
            head.GetValueOrDefault("DATA_EVENTO") as DateTime?);
        int n = conn.Execute("""
            UPDATE EVA_ATTIVITA SET DATA_EFFETTIVA = @data, ID_UTENTE_ULT_MOD = @userId, DATA_ULTIMA_MOD = GETDATE()
             WHERE ID_ATTIVITA = @idAttivita AND ID_EVENTO = @idEvento AND DATA_EFFETTIVA = @precedente
            """, new { data, userId, idAttivita, idEvento, precedente }, tx);
        tx.Commit();
        return n;
    }

    /// <summary>
    /// Copies a plain (non-workflow) disposition right after itself: definition, notification
    /// settings and recipients, and its checklist questions without answers. Returns the new id, 0
    /// when the source is not a plain disposition of the event.
    /// </summary>
    public int Duplicate(int idEvento, int idAttivita, int userId)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        var curNro = conn.QueryFirstOrDefault<int?>(
            "SELECT NRO_RIGA FROM EVA_ATTIVITA WHERE ID_ATTIVITA = @idAttivita AND ID_EVENTO = @idEvento AND ID_STEP IS NULL",
            new { idAttivita, idEvento }, tx);
        if (curNro is null) { tx.Rollback(); return 0; }

        conn.Execute("UPDATE EVA_ATTIVITA SET NRO_RIGA = NRO_RIGA + 1 WHERE ID_EVENTO = @idEvento AND NRO_RIGA > @curNro",
            new { idEvento, curNro }, tx);
        int newId = Sequences.NextId(conn, tx, SeqAttivita);
        conn.Execute("""
            INSERT INTO EVA_ATTIVITA
                  (ID_ATTIVITA, ID_EVENTO, ID_TIPO_ATTIVITA, NRO_RIGA, DESCR_ATTIVITA, DATA_PREVISTA, ORE,
                   STATO_CKL, ID_RESP_ATTIVITA, IS_FUNCTION, ORA_PREVISTA, ORARIO_FINE, NOTIFICA,
                   ID_UTENTE_INS, DATA_INS, ID_UTENTE_ULT_MOD, DATA_ULTIMA_MOD,
                   NOTIFY_RESPONSIBLE, NOTIFY_EXECUTOR, NOTIFY_INS_USER, NOTIFY_PER_REFERENCE, NOTIFY_CLIFOR_REFERENCE,
                   NOTIFY_OTHERS, NOTIFY_INADVANCE, NOTIFY_ADVANCE_DAYS, NOTIFY_DELAYS, NOTIFY_DELAYS_DAYS,
                   NOTIFY_DELAYS_CONTINUE, NOTIFY_DELAYS_CONTINUE_DAYS, NOTIFY_ONCLOSE, NOTIFY_ONEXECUTION)
            SELECT @newId, ID_EVENTO, ID_TIPO_ATTIVITA, @newNro, DESCR_ATTIVITA, DATA_PREVISTA, ORE,
                   CASE WHEN EXISTS (SELECT 1 FROM EVA_DOMANDE_EVENTO WHERE ID_ATTIVITA = @idAttivita) THEN 'A' ELSE 'N' END,
                   ID_RESP_ATTIVITA, IS_FUNCTION, ORA_PREVISTA, ORARIO_FINE, NOTIFICA,
                   @userId, GETDATE(), @userId, GETDATE(),
                   NOTIFY_RESPONSIBLE, NOTIFY_EXECUTOR, NOTIFY_INS_USER, NOTIFY_PER_REFERENCE, NOTIFY_CLIFOR_REFERENCE,
                   NOTIFY_OTHERS, NOTIFY_INADVANCE, NOTIFY_ADVANCE_DAYS, NOTIFY_DELAYS, NOTIFY_DELAYS_DAYS,
                   NOTIFY_DELAYS_CONTINUE, NOTIFY_DELAYS_CONTINUE_DAYS, NOTIFY_ONCLOSE, NOTIFY_ONEXECUTION
              FROM EVA_ATTIVITA WHERE ID_ATTIVITA = @idAttivita AND ID_EVENTO = @idEvento
            """, new { newId, newNro = curNro + 1, userId, idAttivita, idEvento }, tx);

        foreach (var raw in conn.Query(
            "SELECT RECIPIENT_TYPE, RECPIENT_VALUE, IS_FUNCTION, EMAIL, NOTES FROM NTF_RECIPIENTS WHERE KORD_APP = 14 AND DETAIL_ID = @d",
            new { d = idAttivita }, tx).AsList())
        {
            var r = ((IDictionary<string, object?>)raw).AsDict();
            InsertRecipient(conn, tx, idEvento, newId, Cols.Str(r, "RECIPIENT_TYPE") ?? "O", Cols.Str(r, "RECPIENT_VALUE") ?? "",
                Cols.IsY(r, "IS_FUNCTION"), Cols.Str(r, "EMAIL"), Cols.Str(r, "NOTES"));
        }
        InsertStatuses(conn, tx, newId, EnabledTypesFromDb(conn, tx, newId));
        CopyDomande(conn, tx, idEvento, idAttivita, newId);
        RecomputeStatus(conn, tx, idEvento);
        tx.Commit();
        return newId;
    }

    /// <summary>
    /// Inserts a blank plain disposition right after the given one, of the same activity type.
    /// Returns the new id, 0 when the sibling is not a plain disposition of the event.
    /// </summary>
    public int InsertAt(int idEvento, int idAttivita, int userId)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        var raw = conn.QueryFirstOrDefault(
            "SELECT NRO_RIGA, ID_TIPO_ATTIVITA FROM EVA_ATTIVITA WHERE ID_ATTIVITA = @idAttivita AND ID_EVENTO = @idEvento AND ID_STEP IS NULL",
            new { idAttivita, idEvento }, tx);
        if (raw is null) { tx.Rollback(); return 0; }
        var d = ((IDictionary<string, object?>)raw).AsDict();
        int nro = Cols.IntOr(d, "NRO_RIGA", 0);

        conn.Execute("UPDATE EVA_ATTIVITA SET NRO_RIGA = NRO_RIGA + 1 WHERE ID_EVENTO = @idEvento AND NRO_RIGA > @curNro",
            new { idEvento, curNro = nro }, tx);
        int newId = Sequences.NextId(conn, tx, SeqAttivita);
        var p = new DynamicParameters(Args(new EventoDisposizioneForm(Cols.Integer(d, "ID_TIPO_ATTIVITA"), "", null, 0, null), newId, idEvento, userId));
        p.Add("nro", nro + 1);
        p.Add("statoCkl", "N");
        conn.Execute(SaveInsertSql, p, tx);
        RecomputeStatus(conn, tx, idEvento);
        tx.Commit();
        return newId;
    }

    /// <summary>
    /// Replacing save of the dispositions grid. Rows the client removed are deleted and rows it
    /// changed are rewritten, both only where the server still holds the version the client saw
    /// (<see cref="KnownRowsReconcile"/>); rows with no id are inserted (a copy of
    /// <see cref="DisposizioneDesired.DuplicatedFrom"/> also takes its questions); every row takes
    /// the NRO_RIGA sent.
    /// </summary>
    public void SaveAll(int idEvento, IReadOnlyList<DisposizioneDesired> rows, IReadOnlyList<KnownRow> known, int userId)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        var current = DisposizioniVersions.ReadAttivita(conn, tx, idEvento, forUpdate: true);
        var plan = KnownRowsReconcile.Plan(rows.Select(r => r.Id), known, current, DisposizioniConflict);

        foreach (var id in plan.Deletes)
            DeleteOpenAttivita(conn, tx, idEvento, id);

        foreach (var r in rows)
        {
            if (r.Id <= 0)
            {
                int newId = Sequences.NextId(conn, tx, SeqAttivita);
                bool copy = r.DuplicatedFrom > 0 && conn.ExecuteScalar<int>(
                    "SELECT COUNT(*) FROM EVA_DOMANDE_EVENTO WHERE ID_ATTIVITA = @src AND ID_EVENTO = @idEvento",
                    new { src = r.DuplicatedFrom, idEvento }, tx) > 0;
                var p = new DynamicParameters(Args(r.Form, newId, idEvento, userId));
                p.Add("nro", r.NroRiga);
                p.Add("statoCkl", copy ? "A" : "N");
                conn.Execute(SaveInsertSql, p, tx);
                if (copy) CopyDomande(conn, tx, idEvento, r.DuplicatedFrom, newId);
                SyncDispositionNotifications(conn, tx, idEvento, newId, r.Form);
            }
            else if (plan.FullUpdates.Contains(r.Id))
            {
                var p = new DynamicParameters(Args(r.Form, r.Id, idEvento, userId));
                p.Add("nro", r.NroRiga);
                if (conn.Execute(SaveUpdateSql, p, tx) == 0)
                    throw ApiException.Conflict(DisposizioniConflict.Modified);
                SyncDispositionNotifications(conn, tx, idEvento, r.Id, r.Form);
            }
            else if (current.TryGetValue(r.Id, out var now) && now.NroRiga != r.NroRiga)
            {
                conn.Execute("UPDATE EVA_ATTIVITA SET NRO_RIGA = @nro WHERE ID_ATTIVITA = @id AND ID_EVENTO = @idEvento",
                    new { nro = r.NroRiga, id = r.Id, idEvento }, tx);
            }
        }
        RecomputeStatus(conn, tx, idEvento);
        tx.Commit();
    }

    /// <summary>Version of a disposition's checklist (the disposition's presence and its questions).</summary>
    public string DomandeVersion(int idAttivita) => DataVersion.Read(_db, DomandeVersionSql, new { idAttivita });

    /// <summary>
    /// Saves the answers (result type and note) of an open disposition's checklist when it still
    /// holds the version the client saw, recomputes STATO_CKL and returns the new version.
    /// </summary>
    public string SaveDomande(int idAttivita, IReadOnlyList<ChecklistAnswer> answers, string? expectedVersion)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        RequireOpenForChecklist(conn, tx, idAttivita);
        DataVersion.Check(conn, tx, DomandeVersionSql, new { idAttivita }, expectedVersion, ChecklistConflict.Modified);
        foreach (var a in answers)
            conn.Execute("UPDATE EVA_DOMANDE_EVENTO SET ID_EVA_RESULTS_TYPE = @IdResultType, NOTE = @Note WHERE ID_DOMANDA = @Id AND ID_ATTIVITA = @idAttivita",
                new { a.IdResultType, a.Note, a.Id, idAttivita }, tx);
        UpdateChecklistStatus(conn, tx, idAttivita);
        var version = DataVersion.Read(conn, tx, DomandeVersionSql, new { idAttivita });
        tx.Commit();
        return version;
    }

    /// <summary>
    /// Checklist editor: rewrites the questions of an open disposition against the rows the client
    /// saw (<see cref="KnownRowsReconcile"/>): removed ones are deleted, changed ones rewritten, new
    /// ones inserted, all renumbered in the order sent. From the calendar the structure may not
    /// change (<see cref="DisposizioneChecklistPolicy"/>).
    /// </summary>
    public void SaveChecklist(int idEvento, int idAttivita, IReadOnlyList<ChecklistQuestion> questions,
        IReadOnlyList<KnownRow> known, bool calendar)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        RequireOpenForChecklist(conn, tx, idAttivita);
        var current = DisposizioniVersions.ReadDomande(conn, tx, idAttivita, forUpdate: true);
        var plan = KnownRowsReconcile.Plan(questions.Select(q => q.Id), known, current, ChecklistConflict);
        if (calendar && DisposizioneChecklistPolicy.ChangesStructure(questions, plan.Deletes))
            throw ApiException.Forbidden(DisposizioneChecklistPolicy.FillOnlyMessage);

        foreach (var id in plan.Deletes)
            conn.Execute("DELETE FROM EVA_DOMANDE_EVENTO WHERE ID_DOMANDA = @id AND ID_ATTIVITA = @idAttivita",
                new { id, idAttivita }, tx);
        for (int i = 0; i < questions.Count; i++)
        {
            var q = questions[i];
            var args = new { q.Id, idEvento, idAttivita, n = i + 1, q.Riferimenti, q.Descr, q.Note, q.IdResultType,
                             mandatory = Yn(q.Mandatory) };
            if (q.Id <= 0)
                conn.Execute("""
                    INSERT INTO EVA_DOMANDE_EVENTO (ID_DOMANDA, ID_EVENTO, ID_ATTIVITA, NRO_RIGA, RIFERIMENTI, DESCR_DOMANDA, NOTE, MANDATORY, ID_EVA_RESULTS_TYPE)
                    VALUES (@newId, @idEvento, @idAttivita, @n, @Riferimenti, ISNULL(@Descr, ''), @Note, @mandatory, @IdResultType)
                    """, new { newId = Sequences.NextId(conn, tx, SeqDomanda), args.idEvento, args.idAttivita, args.n,
                               args.Riferimenti, args.Descr, args.Note, args.mandatory, args.IdResultType }, tx);
            else if (plan.FullUpdates.Contains(q.Id))
            {
                if (conn.Execute("""
                        UPDATE EVA_DOMANDE_EVENTO SET NRO_RIGA = @n, RIFERIMENTI = @Riferimenti, DESCR_DOMANDA = ISNULL(@Descr, ''),
                               NOTE = @Note, MANDATORY = @mandatory, ID_EVA_RESULTS_TYPE = @IdResultType
                         WHERE ID_DOMANDA = @Id AND ID_ATTIVITA = @idAttivita
                        """, args, tx) == 0)
                    throw ApiException.Conflict(ChecklistConflict.Modified);
            }
            else
                conn.Execute("UPDATE EVA_DOMANDE_EVENTO SET NRO_RIGA = @n WHERE ID_DOMANDA = @Id AND ID_ATTIVITA = @idAttivita AND ISNULL(NRO_RIGA, -1) <> @n",
                    args, tx);
        }
        UpdateChecklistStatus(conn, tx, idAttivita);
        tx.Commit();
    }

    /// <summary>
    /// Puts back the previous answer of a question whose new answer would spawn a child event,
    /// as long as the question still holds <paramref name="expectedEsito"/> and no child was made.
    /// </summary>
    public void RevertChildEsito(int idEvento, int idAttivita, int idDomanda, int expectedEsito, int? previousEsito)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        RequireOpenForChecklist(conn, tx, idAttivita);
        int n = conn.Execute("""
            UPDATE EVA_DOMANDE_EVENTO SET ID_EVA_RESULTS_TYPE = @previousEsito
             WHERE ID_DOMANDA = @idDomanda AND ID_ATTIVITA = @idAttivita AND ID_EVENTO = @idEvento
               AND ID_EVA_RESULTS_TYPE = @expectedEsito AND ISNULL(ID_EVENTO_CHILD, 0) = 0
            """, new { previousEsito, idDomanda, idAttivita, idEvento, expectedEsito }, tx);
        if (n == 0) throw ApiException.Conflict(ChildEsitoChangedMessage);
        UpdateChecklistStatus(conn, tx, idAttivita);
        tx.Commit();
    }

    /// <summary>Locks the disposition; a vanished or closed one refuses the checklist write (409).</summary>
    private static void RequireOpenForChecklist(IDbConnection conn, IDbTransaction tx, int idAttivita)
    {
        var row = conn.QueryFirstOrDefault(
            "SELECT ID_ATTIVITA, DATA_EFFETTIVA FROM EVA_ATTIVITA WITH (UPDLOCK) WHERE ID_ATTIVITA = @idAttivita",
            new { idAttivita }, tx);
        if (row is null) throw ApiException.Conflict(ChecklistDispositionGone);
        if (((IDictionary<string, object?>)row).AsDict().GetValueOrDefault("DATA_EFFETTIVA") is not null)
            throw ApiException.Conflict(ChecklistDispositionClosed);
    }

    /// <summary>STATO_CKL from the answered questions (<see cref="ChecklistStatus"/>).</summary>
    private static void UpdateChecklistStatus(IDbConnection conn, IDbTransaction tx, int idAttivita)
    {
        var answered = conn.Query<int?>("SELECT ID_EVA_RESULTS_TYPE FROM EVA_DOMANDE_EVENTO WHERE ID_ATTIVITA = @idAttivita",
            new { idAttivita }, tx).Select(r => r is > 0).ToList();
        conn.Execute("UPDATE EVA_ATTIVITA SET STATO_CKL = @s WHERE ID_ATTIVITA = @idAttivita",
            new { s = ChecklistStatus.Of(answered).ToString(), idAttivita }, tx);
    }
}
