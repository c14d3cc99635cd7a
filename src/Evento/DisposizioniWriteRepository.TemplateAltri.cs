using System.Data;
using Dapper;
using Syrilio.Cdata;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Evento;

/// <summary>
/// Scrittura delle disposizioni «Ad altri destinatari» e della notifica di fine attività
/// sullo step del workflow (<c>WKF_STEPS.NOTIFY_OTHERS</c>). Le righe Ad altri hanno
/// <c>KORD_APP=15</c>.
/// </summary>
public sealed partial class DisposizioniWriteRepository
{
    /// <summary>
    /// Messaggi di conflitto delle disposizioni: riga eliminata o disposizioni modificate
    /// da un altro utente.
    /// </summary>
    public static readonly ReconcileConflictMessages DisposizioniConflict = new(
        "Una disposizione è stata eliminata da un altro utente: ricarica la scheda.",
        "Le disposizioni sono state modificate da un altro utente: ricarica la scheda.");

    // La check list non aggiunge/elimina mai righe (solo set del valore): un'eliminazione tra la
    // lettura e il salvataggio è un'altra modifica.
    public static readonly ReconcileConflictMessages ChecklistConflict = new(
        "La check list è stata modificata da un altro utente: ricarica la check list.",
        "La check list è stata modificata da un altro utente: ricarica la check list.");

    /// <summary>Owner-check dei metodi Ad altri.</summary>
    private static void RequireAltriOwner(IDbConnection conn, IDbTransaction? tx,
        string fromWhere, int m, int d, string notFound)
    {
        var found = conn.ExecuteScalar<int?>("SELECT 1 FROM " + fromWhere, new { m, d }, tx);
        if (found is null) throw ApiException.NotFound(notFound);
    }

    /// <summary>
    /// Legge i destinatari «Ad altri» dello step.
    /// Ordine: tipo, id.
    /// </summary>
    public IReadOnlyList<NotificaAltroRecipient> LoadStepAltriRecipients(int templateId, int idStep)
    {
        using var conn = _db.Create(); conn.Open();
        var sql = @"SELECT ID_RECIPIENT AS Id, RTRIM(RECIPIENT_TYPE) AS Type, RTRIM(ISNULL(RECPIENT_VALUE,'0')) AS RecValue,
                     NOTES AS Rvalue, EMAIL AS Email
              FROM NTF_RECIPIENTS
              WHERE KORD_APP=15 AND MAIN_ID=@m AND DETAIL_ID=@d AND RECIPIENT_TYPE IN ('P','C','O')
              ORDER BY RECIPIENT_TYPE, ID_RECIPIENT";
        // Only rows with KORD_APP 15 and types P, C and O are read. These are the same rows the
        // save deletes and recreates.
        var raw = conn.Query(sql, new { m = templateId, d = idStep }).ToList();
        var list = new List<NotificaAltroRecipient>();
        foreach (var rw in raw)
        {
            var r = ((IDictionary<string, object?>)rw).AsDict();
            // A missing or non-numeric value leaves recVal at 0, matching the '0' fallback in the
            // query.
            int.TryParse(Cols.Str(r, "RecValue"), out var recVal);
            list.Add(new NotificaAltroRecipient(
                Id: Cols.Integer(r, "Id") ?? 0,
                Type: Cols.Str(r, "Type") ?? "O",
                RecValue: recVal,                 // RECPIENT_VALUE è SMALLINT
                Rvalue: Cols.Str(r, "Rvalue"),
                Email: Cols.Str(r, "Email")));
        }
        return list;
    }

    /// <summary>
    /// Salva (replace-all) i destinatari «Ad altri» dello step e rigenera <c>WKF_STEPS.NOTIFY_OTHERS</c>.
    /// </summary>
    public NotificaAltriSaved SaveStepAltriRecipients(int templateId, int idStep,
        IReadOnlyList<NotificaAltroRecipient> recipients, string? expectedVersion = null)
    {
        using var conn = _db.Create(); conn.Open();
        using var tx = conn.BeginTransaction();
        // Every e-mail is checked before anything is written. One blank address rejects the whole
        // list, and the existing recipients stay as they were.
        foreach (var r in recipients)
            if (string.IsNullOrWhiteSpace(r.Email))
                throw ApiException.Validation("email", "Indicare l'indirizzo e-mail di ogni destinatario.");

        // UPDLOCK with HOLDLOCK keeps the step row locked until commit, so a second save waits
        // here and only then runs its version check. The check, delete, inserts and version read
        // therefore happen as one step.
        RequireAltriOwner(conn, tx,
            "WKF_STEPS WITH (UPDLOCK, HOLDLOCK) WHERE ID_STEP = @d AND ID_TEMPLATE_EVENTO = @m",
            templateId, idStep, "Step del workflow non trovato.");
        // This runs after the lock is taken. A version that changed between the client's load and
        // now throws a conflict before any row is deleted.
        DataVersion.Check(conn, tx, StepAltriVersionSql, new { m = templateId, d = idStep },
            expectedVersion, AltriConflictMessage);

        // replace-all
        conn.Execute("DELETE FROM NTF_RECIPIENTS WHERE KORD_APP=15 AND MAIN_ID=@m AND DETAIL_ID=@d AND RECIPIENT_TYPE IN ('P','C','O')",
            new { m = templateId, d = idStep }, tx);
        foreach (var r in recipients)
        {
            // Any type other than P, C or O is saved as "O". This keeps every inserted row inside
            // the set that the delete and the load both filter on.
            var type = r.Type is "P" or "C" or "O" ? r.Type : "O";
            const int kordAdAltri = 15;
            // Email cannot be null here because the loop above rejected blank addresses. RecValue
            // goes through the int overload, which stores it as invariant-culture text.
            InsertRecipient(conn, tx, templateId, idStep, type, r.RecValue, false, r.Email.Trim(), r.Rvalue?.Trim(), kordApp: kordAdAltri);
        }

        var notifyLabel = GenerateNotifyOthers(recipients);
        conn.Execute("UPDATE WKF_STEPS SET NOTIFY_OTHERS=@o WHERE ID_STEP=@d AND ID_TEMPLATE_EVENTO=@m",
            new { o = notifyLabel, d = idStep, m = templateId }, tx);

        // The version is read after the writes and inside the transaction, so it reflects this
        // save. The caller can send it back as the expected version next time.
        var savedVersion = DataVersion.Read(conn, tx, StepAltriVersionSql, new { m = templateId, d = idStep });
        tx.Commit();
        return new NotificaAltriSaved(notifyLabel, savedVersion);
    }

    /// <summary>
    /// Legge i destinatari «Ad altri» della disposizione di <c>EVA_TEMPL_ATTIVITA</c>.
    /// Stessa tabella <c>NTF_RECIPIENTS</c>, stessi valori di tipo: nessuna logica alternativa.
    /// </summary>
    public IReadOnlyList<NotificaAltroRecipient> LoadDispAltriRecipients(int templateId, int idTemplAttivita)
        => LoadStepAltriRecipients(templateId, idTemplAttivita);

    /// <summary>
    /// Salva (replace-all) i destinatari «Ad altri» della disposizione di
    /// <c>EVA_TEMPL_ATTIVITA</c> e aggiorna il riepilogo editabile <c>NOTIFY_OTHERS</c>.
    /// </summary>
    public NotificaAltriSaved SaveDispAltriRecipients(int templateId, int idTemplAttivita,
        IReadOnlyList<NotificaAltroRecipient> recipients, string? expectedVersion = null)
    {
        using var conn = _db.Create(); conn.Open();
        using var tx = conn.BeginTransaction();
        foreach (var r in recipients)
            if (string.IsNullOrWhiteSpace(r.Email))
                throw ApiException.Validation("email", "Indicare l'indirizzo e-mail di ogni destinatario.");

        // The same locking order as the step save applies, here on the activity template row.
        RequireAltriOwner(conn, tx,
            "EVA_TEMPL_ATTIVITA WITH (UPDLOCK, HOLDLOCK) WHERE ID_TEMPL_ATTIVITA = @d AND ID_TEMPLATE_EVENTO = @m",
            templateId, idTemplAttivita, "Disposizione del modello non trovata.");
        DataVersion.Check(conn, tx, DispAltriVersionSql, new { m = templateId, d = idTemplAttivita },
            expectedVersion, AltriConflictMessage);

        // replace-all
        conn.Execute("DELETE FROM NTF_RECIPIENTS WHERE KORD_APP=15 AND MAIN_ID=@m AND DETAIL_ID=@d AND RECIPIENT_TYPE IN ('P','C','O')",
            new { m = templateId, d = idTemplAttivita }, tx);
        foreach (var r in recipients)
        {
            var type = r.Type is "P" or "C" or "O" ? r.Type : "O";
            const int kordAdAltri = 15;
            InsertRecipient(conn, tx, templateId, idTemplAttivita, type, r.RecValue, false, r.Email.Trim(),
                r.Rvalue?.Trim(), kordApp: kordAdAltri);
        }

        // Riepilogo editabile (stessa funzione dello step).
        var notifyLabel = GenerateNotifyOthers(recipients);
        // The label comes from the same generator as the step, so both summaries follow one
        // format.
        conn.Execute("UPDATE EVA_TEMPL_ATTIVITA SET NOTIFY_OTHERS=@o WHERE ID_TEMPL_ATTIVITA=@d AND ID_TEMPLATE_EVENTO=@m",
            new { o = notifyLabel, d = idTemplAttivita, m = templateId }, tx);

        var savedVersion = DataVersion.Read(conn, tx, DispAltriVersionSql, new { m = templateId, d = idTemplAttivita });
        tx.Commit();
        return new NotificaAltriSaved(notifyLabel, savedVersion);
    }

    /// <summary>Riepilogo "Personale (a,b), Contatti (c), Altri (d)" · max 200, "N" se vuoto.</summary>
    private static string GenerateNotifyOthers(IReadOnlyList<NotificaAltroRecipient> recipients)
    {
        string Seg(string label, IEnumerable<string> vals)
        {
            // Blank values are dropped. For example, two P rows with Rvalue "a" and " " and one O
            // row "x@y" give "Personale (a), Altri (x@y)".
            var list = string.Join(",", vals.Select(v => (v ?? "").Trim()).Where(v => v.Length > 0));
            return list.Length == 0 ? "" : $"{label} ({list})";
        }
        var segs = new[]
        {
            Seg("Personale", recipients.Where(r => r.Type == "P").Select(r => r.Rvalue ?? "")),
            Seg("Contatti", recipients.Where(r => r.Type == "C").Select(r => r.Email ?? "")),
            Seg("Altri", recipients.Where(r => r.Type == "O").Select(r => r.Email ?? "")),
        }.Where(s => s.Length > 0);
        var manual = string.Join(", ", segs);
        // "N" marks a list with no usable names. This covers an empty list and a list whose values
        // are all blank.
        if (manual.Length == 0) return "N";
        // The label is cut at 200 characters, possibly in the middle of a name. For example, a
        // 230-character summary keeps its first 200.
        return manual.Length <= 200 ? manual : manual[..200];
    }

    /// <summary>
    /// Tipi di notifica automatica attivi per il recipient (flag su EVA_ATTIVITA).
    /// C=chiusura · E=esecuzione · P=preavviso · D=ritardi · R=ritardi continuati.
    /// </summary>
    private static List<string> EnabledTypes(bool onClose, bool onExec, bool inAdv, bool delays, bool delaysCont)
    {
        var t = new List<string>();
        if (onClose) t.Add("C");
        if (onExec) t.Add("E");
        if (inAdv) t.Add("P");
        if (delays) t.Add("D");
        if (delaysCont) t.Add("R");
        return t;
    }

    /// <summary>Legge i flag notifica di un'attività e ne deriva i tipi abilitati (per ricrearli dopo DELETE).</summary>
    private static List<string> EnabledTypesFromDb(IDbConnection conn, IDbTransaction tx, int idAttivita)
    {
        // A missing NOTIFY flag counts as 'N'. Only an exact "Y" after RTRIM enables a type.
        var row = conn.QueryFirstOrDefault(
            @"SELECT RTRIM(ISNULL(NOTIFY_ONCLOSE,'N')) AS C, RTRIM(ISNULL(NOTIFY_ONEXECUTION,'N')) AS E, RTRIM(ISNULL(NOTIFY_INADVANCE,'N')) AS P,
                     RTRIM(ISNULL(NOTIFY_DELAYS,'N')) AS D, RTRIM(ISNULL(NOTIFY_DELAYS_CONTINUE,'N')) AS R
              FROM EVA_ATTIVITA WHERE ID_ATTIVITA=@d", new { d = idAttivita }, tx);
        // An activity that is not found yields no types, so InsertStatuses adds nothing.
        if (row is null) return new List<string>();
        var r = ((IDictionary<string, object?>)row).AsDict();
        return EnabledTypes(
            Cols.Str(r, "C") == "Y", Cols.Str(r, "E") == "Y", Cols.Str(r, "P") == "Y",
            Cols.Str(r, "D") == "Y", Cols.Str(r, "R") == "Y");
    }

    /// <summary>
    /// This removes statuses only for recipients with KORD_APP 14 of this activity. Statuses of the
    /// KORD 15 lists are never touched.
    /// </summary>
    private static void ClearStatuses(IDbConnection conn, IDbTransaction? tx, int idAttivita) =>
        conn.Execute("DELETE FROM NTF_STATUS WHERE ID_RECIPIENT IN (SELECT ID_RECIPIENT FROM NTF_RECIPIENTS WHERE KORD_APP=14 AND DETAIL_ID=@d)",
            new { d = idAttivita }, tx);

    /// <summary>Una riga NTF_STATUS con STATUS 4 per ogni destinatario e tipo abilitato.</summary>
    private static void InsertStatuses(IDbConnection conn, IDbTransaction? tx, int idAttivita, List<string> types)
    {
        // With no enabled types no rows are written, so the recipient query is skipped.
        if (types.Count == 0) return;
        var recIds = conn.Query<int>("SELECT ID_RECIPIENT FROM NTF_RECIPIENTS WHERE KORD_APP=14 AND DETAIL_ID=@d",
            new { d = idAttivita }, tx).AsList();
        // One status row is written per recipient and type. For example, 3 recipients with C and P
        // enabled give 6 rows.
        foreach (var id in recIds)
            foreach (var t in types)
                conn.Execute("INSERT INTO NTF_STATUS (ID_RECIPIENT, NOTIFICATION_TYPE, STATUS) VALUES (@id, @nt, 4)",
                    new { id, nt = t }, tx);
    }

    /// <summary>
    /// Inserisce una riga NTF_RECIPIENTS. KORD_APP predefinito = 14; il DETAIL_ID è l'ID_ATTIVITA.
    /// RECPIENT_VALUE è SMALLINT: l'overload int lo tiene; l'overload stringa serve ai
    /// destinatari diretti trasmessi come testo
    /// — un «01234567» con zero iniziali sarebbe altrimenti una matricola diversa.
    /// </summary>
    private static void InsertRecipient(IDbConnection conn, IDbTransaction? tx, int idEvento, int idAttivita,
        string type, int recValue, bool isFunc, string? email, string? rvalue, int kordApp = 14)
        => InsertRecipient(conn, tx, idEvento, idAttivita, type,
            recValue.ToString(System.Globalization.CultureInfo.InvariantCulture), isFunc, email, rvalue, kordApp);

    private static void InsertRecipient(IDbConnection conn, IDbTransaction? tx, int idEvento, int idAttivita,
        string type, string recValue, bool isFunc, string? email, string? rvalue, int kordApp = 14)
    {
        // The id comes from the sequence within the same transaction, so a rollback leaves no
        // recipient row behind.
        var id = Sequences.NextId(conn, tx, "NTFN_ID_RECIPIENT");
        conn.Execute(
            @"INSERT INTO NTF_RECIPIENTS (ID_RECIPIENT, KORD_APP, MAIN_ID, DETAIL_ID, RECIPIENT_TYPE, RECPIENT_VALUE, IS_FUNCTION, SUB_RECPIENT_VALUE, EMAIL, NOTES)
              VALUES (@id, @kord, @main, @detail, @type, @val, @isFunc, 0, @email, @rvalue)",
            new { id, kord = kordApp, main = idEvento, detail = idAttivita, type, val = recValue, isFunc = isFunc ? "Y" : "N", email, rvalue },
            tx);
    }

    /// <summary>ID_DIPENDENTE in <c>PER_ANAGRAFICA</c> dell'utente indicato.</summary>
    private static int? GetIdDip(IDbConnection conn, IDbTransaction? tx, int? idUtente)
        => idUtente is > 0
            ? conn.ExecuteScalar<int?>("SELECT ID_DIPENDENTE FROM PER_ANAGRAFICA WHERE ID_UTENTE=@u",
                new { u = idUtente.Value }, tx)
            : null;

    /// <summary>
    /// Gli attributi della finestra di lancio si salvano sul record workflow (KORD=14),
    /// nella tabella secondo tipo. L'id della risposta identifica anche i moduli
    /// «visibile a» dei soli destinatari di quella risposta.
    /// </summary>
    private void SaveWorkflowCdata(IDbConnection conn, IDbTransaction? tx, int idEvento, int resultId,
        IReadOnlyList<CdataValueIn>? values, int userId, bool hasDatiP)
    {
        if (values is null) return;
        var fields = _cdataRead.ForEventoWorkflow(idEvento, resultId, userId, hasDatiP)
            .SelectMany(s => s.Fields).ToList();
        if (fields.Count == 0) return;
        var formFieldIds = fields.Select(f => f.Id).ToHashSet();
        var readOnly = fields.Where(f => f.ReadOnly).Select(f => f.Id).ToHashSet();
        var submitted = new Dictionary<int, string>();
        foreach (var v in values)
            if (formFieldIds.Contains(v.FieldId))
                submitted[v.FieldId] = (v.Value ?? "").Trim();
        // A mandatory field counts as missing when it is absent or its trimmed value is empty.
        var missing = fields.Where(f => f.Mandatory
                && (!submitted.TryGetValue(f.Id, out var val) || val.Length == 0)).ToList();
        if (missing.Count > 0)
        {
            var first = missing[0];
            // The error is keyed on the first missing field, but the message lists every missing
            // one.
            throw ApiException.Validation(first.Id.ToString(),
                string.Join(" ", missing.Select(f => $"Il campo {(f.Name ?? "").Trim()} deve essere specificato.")));
        }

        var defs = _cdataRepo.LoadDefs(14, conn, tx);
        var resolved = new List<(CdataDef Def, string Ui)>();
        // A value is written only when the form, the KORD 14 definition and the Computed flag all
        // allow it. Read-only or computed fields are dropped without an error.
        foreach (var (fid, ui) in submitted)
            if (!readOnly.Contains(fid) && defs.TryGetValue(fid, out var d) && !d.ReadOnly && !d.Computed)
                resolved.Add((d, ui));

        // Controllo di perdita degli aggiornamenti, ma solo per i campi di cui il client
        // ha inviato il valore caricato in precedenza.
        var priors = new Dictionary<int, string>();
        // Only fields that were sent with a prior value take part in the lost-update check. The
        // others are written unconditionally.
        foreach (var v in values)
            if (v.Prior is not null && formFieldIds.Contains(v.FieldId))
                priors[v.FieldId] = v.Prior;
        var live = _cdataRepo.ReadLiveCanonValues(
            idEvento,
            resolved.ConvertAll(w => (w.Def.FieldId, w.Def.Type)),
            conn, tx);
        var lost = CdataLostUpdate.Evaluate(
            resolved.FindAll(w => priors.ContainsKey(w.Def.FieldId))
                .ConvertAll(w => (w.Def, w.Ui, priors[w.Def.FieldId])),
            live);

        foreach (var (def, ui) in resolved)
        {
            // A field that another user changed since the prior value is skipped. The remaining
            // fields are still saved.
            if (lost.Contains(def.FieldId)) continue;
            var table = def.Type.ValueTable();
            // An empty trimmed value deletes the stored row instead of saving an empty string.
            if (ui.Length == 0)
                _cdataRepo.Delete(idEvento, def.FieldId, table, conn, tx);
            else
                _cdataRepo.Upsert(idEvento, def.FieldId, table, CdataWriteService.ToStored(def, ui), conn, tx);
        }
    }

}
