/*
 * Signs ("firma") and reopens dispositions, the rows of EVA_ATTIVITA, on an event, and keeps the
 * event header status in step. FirmaSemplice checks the checklist gate and the times, closes a
 * still-open row, recomputes the status and commits, then may notify the responsible user.
 * ReopenDisposizione clears a signed non-workflow row. FirmaWorkflow closes a workflow-step row,
 * asks the template definition whether to stop the event or advance, and then either closes the
 * event or creates the next dispositions. Each public method opens its own connection and
 * transaction, and RecomputeStatus runs inside whichever transaction the caller passes.
 */
using System.Text.Json;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Evento.Workflow;

namespace Syrilio.Evento;

public sealed partial class DisposizioniWriteRepository
{
    /// <summary>
    /// Returns the number of rows closed. It is 0 when the row is already signed or does not belong
    /// to idEvento, and in that case neither the status nor the notification is touched.
    /// </summary>
    public int FirmaSemplice(int idEvento, int idAttivita, EventoFirmaSemplice f, int userId)
    {
        // The connection outlives the transaction and is reused by the notification after the
        // commit.
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();

        // No row means the activity is not on this event, so the gate is skipped and the UPDATE
        // below matches nothing. The ISNULL defaults make a missing state or flag read as 'N'.
        var cs = conn.QueryFirstOrDefault(
            """
            SELECT ISNULL(a.STATO_CKL, 'N') AS S, ISNULL(t.CHKLIST_COMP_MANDATORY, 'N') AS M
              FROM EVA_ATTIVITA a LEFT JOIN EVA_TIPI_ATTIVITA t ON t.ID_TIPO_ATTIVITA = a.ID_TIPO_ATTIVITA
              WHERE a.ID_ATTIVITA = @idAttivita AND a.ID_EVENTO = @idEvento
            """,
            new { idAttivita, idEvento }, transaction: tx);
        if (cs != null)
        {
            // The state is trimmed and only its first character is passed on. A blank value
            // becomes 'N', so "P " gives 'P' and "" gives 'N'.
            var stato = ((string)cs.S ?? "N").Trim();
            bool mandatory = ((string)cs.M ?? "N").Trim() == "Y";
            // Only a Block result stops the firma. Any other gate result lets it continue.
            if (ChecklistCloseGate.Evaluate(stato.Length > 0 ? stato[0] : 'N', mandatory) == CloseGate.Block)
                throw ApiException.Validation("checklist",
                    "La checklist ha delle righe senza esito, questo tipo di disposizione non permette la chiusura se la checklist non è completamente compilata.");
        }

        // [RangeValidator] ValidateTempi: both times filled + start > end.
        if (f.OraInizio is double inizio && f.OraFine is double fine && inizio > fine)
            throw ApiException.Validation("oraInizio", "L'ora di inizio deve essere minore dell'ora di fine.");

        // The sent times are written only when both are present.
        int xTimes = (f.OraInizio.HasValue && f.OraFine.HasValue) ? 1 : 0;
        // When setTimes is 0, the CASE writes each time column back to itself. The DATA_EFFETTIVA
        // IS NULL guard makes a second or concurrent firma update 0 rows. For example, OraInizio
        // 9.5 with OraFine null gives setTimes 0, so both columns stay unchanged.
        const string sql = """
            UPDATE EVA_ATTIVITA
                 SET ESITO = @esito,
                     DATA_EFFETTIVA = GETDATE(),
                     NOTE_CHIUSURA = @note,
                     ID_UTENTE_CHIUSURA = @userId,
                     ORA_PREVISTA = CASE WHEN @setTimes = 1 THEN @oraInizio ELSE ORA_PREVISTA END,
                     ORARIO_FINE  = CASE WHEN @setTimes = 1 THEN @oraFine   ELSE ORARIO_FINE  END
               WHERE ID_ATTIVITA = @idAttivita AND ID_EVENTO = @idEvento AND DATA_EFFETTIVA IS NULL
            """;
        // The anonymous-object properties bind to the @ placeholders by name, and xTimes is passed
        // as setTimes.
        int n = conn.Execute(sql, new
        {
            f.Esito, f.Note, userId,
            idAttivita, idEvento, setTimes = xTimes, f.OraInizio, f.OraFine,
        }, transaction: tx);

        // The status is recomputed only when a row actually changed, and in the same transaction,
        // so it commits together with the firma.
        if (n > 0)
            RecomputeStatus(conn, tx, idEvento);

        // The commit comes before the notification, so the notification query sees this firma's
        // DATA_EFFETTIVA as committed data.
        tx.Commit();
        // Notify the responsabile the moment the firma completes the event's last open task.
        // Post-commit + wrapped: a notification failure must never roll back the work that
        // already succeeded.
        if (n > 0)
        {
            // The connection is used here without a transaction, because tx has already committed.
            try { NotifyResponsabileOnAllClosed(conn, idEvento, userId); }
            catch { /* informational notification only — never breaks the firma that completed */ }
        }
        return n;
    }

    /// <summary>
    /// Sends at most one message, only to the event's responsible user. It sends only if the
    /// workflow type is not 'C', SEND_MSG is 'Y', a responsible user is set, and the event has
    /// activities with none left open.
    /// </summary>
    private static void NotifyResponsabileOnAllClosed(System.Data.IDbConnection conn, int idEvento, int signerUserId)
    {
        // TOT counts all activities of the event and OPEN_ counts the unsigned ones. CLASSE and
        // DESCR_COMPLETA both come from DESCR_CLASSE.
        var head = conn.QueryFirstOrDefault(
            """
            SELECT RTRIM(ISNULL(e.WORKFLOW_TYPE,'N')) AS WT, RTRIM(ISNULL(t.SEND_MSG,'N')) AS SEND_MSG,
                   ISNULL(e.ID_UTENTE_RESP,0) AS RESP, RTRIM(ISNULL(c.DESCR_CLASSE,'')) AS CLASSE,
                   RTRIM(ISNULL(c.DESCR_CLASSE,'')) AS DESCR_COMPLETA, e.DESCR_EVENTO_HTML AS DESCR_HTML,
                   RTRIM(ISNULL(e.NRO_EVENTO,'')) AS NRO, RTRIM(ISNULL(e.DESCR_TITOLO,'')) AS TITOLO,
                   e.DATA_EVENTO, RTRIM(ISNULL(t.DESCR_TIPOLOGIA,'')) AS TIPO,
                   (SELECT COUNT(*) FROM EVA_ATTIVITA a WHERE a.ID_EVENTO = e.ID_EVENTO) AS TOT,
                   (SELECT COUNT(*) FROM EVA_ATTIVITA a WHERE a.ID_EVENTO = e.ID_EVENTO AND a.DATA_EFFETTIVA IS NULL) AS OPEN_
            FROM EVA_TESTATA_EVENTO e
              LEFT JOIN EVA_CLASSI_EVENTO c ON c.ID_CLASSE = e.ID_CLASSE
              LEFT JOIN EVA_TIPOLOGIE_EVENTO t ON t.ID_TIPOLOGIA = e.ID_TIPOLOGIA
            WHERE e.ID_EVENTO = @idEvento
            """, new { idEvento });
        // An event id with no header row sends nothing.
        if (head == null) return;

        // The Dapper row is turned into a dictionary so the Cols helpers can read columns by name
        // with defaults.
        var r = ((IDictionary<string, object>)head).AsDict();
        int resp = Cols.IntOr(r, "RESP", 0);
        if ((Cols.Str(r, "WT") ?? "N") == "C") return;
        // RESP falls back to 0 through ISNULL, and any non-positive value stops the send.
        if (!Cols.IsY(r, "SEND_MSG") || resp <= 0) return;
        // With TOT 3 and OPEN_ 0 the message is sent. With OPEN_ 1, or with TOT 0 for an event
        // that has no activities, it returns without sending.
        if (Cols.IntOr(r, "TOT", 0) == 0 || Cols.IntOr(r, "OPEN_", 0) != 0) return;

        string nroClasse = Cols.Str(r, "CLASSE") ?? "";
        string nro = Cols.Str(r, "NRO") ?? "";
        // With class "X" and a blank number, rif is "X". With number "12", rif is "X - 12".
        string rif = string.IsNullOrWhiteSpace(nro) ? nroClasse : $"{nroClasse} - {nro}";
        // A missing or non-date DATA_EVENTO falls back to today's date.
        var data = r.TryGetValue("DATA_EVENTO", out var dOut) && dOut is DateTime dd ? dd : DateTime.Today;
        string descrHtml = HtmlToPlainText(Cols.Str(r, "DESCR_HTML"));
        string body =
            "Sono state attuate tutte le disposizioni relative a:" +
            $"Evento n.ro {idEvento} del {ItalianDate.ToItalianDate(data)}\r\n" +
            $"Rif.: {nro}\r\nTitolo: {Cols.Str(r, "TITOLO")}\r\n" +
            $"{Cols.Str(r, "DESCR_COMPLETA")}\r\nTipologia: {Cols.Str(r, "TIPO")}\r\n" +
            $"Descrizione: {descrHtml}\r\n\r\nRiferimenti:";
        // The subject goes through EventoMessaging.Trunc before sending. The signer is passed as
        // the sender and resp is the only recipient.
        string oggetto = EventoMessaging.Trunc($"Notifica attuazione evento ({rif}): Responsabile gestione");
        EventoMessaging.Send(conn, signerUserId, idEvento, oggetto, body, new[] { resp });
    }

    /// <summary>Rough HTML→plain-text conversion for the mail body:
    /// block-tag close/break → newline, strip remaining tags, decode the common entities,
    /// then collapse same-line whitespace but PRESERVE those newlines.</summary>
    private static string HtmlToPlainText(string? html)
    {
        // Null, empty or blank input gives an empty string, not null.
        if (string.IsNullOrWhiteSpace(html)) return "";
        // Matching is case-insensitive, so "<BR/>" and "</P>" both become line breaks. The tags
        // are handled before the generic strip below, which would otherwise remove them with no
        // newline.
        string t = System.Text.RegularExpressions.Regex.Replace(html, @"(?i)<br\s*/?>|</p>|</div>|</li>", "\r\n");
        // Example: "<p>a</p><p>b</p>" becomes "a\r\nb\r\n" here, and the final Trim turns it into
        // "a\r\nb".
        t = System.Text.RegularExpressions.Regex.Replace(t, @"<[^>]+>", "");
        // &amp; is decoded last, so "&amp;lt;" ends up as "&lt;".
        t = t.Replace("&nbsp;", " ").Replace("&lt;", "<")
            .Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&#39;", "'").Replace("&amp;", "&");
        // Collapse runs of spaces/tabs ONLY, not \s+ — \s+ also matches \r\n, flattening
        // separate lines into one.
        t = System.Text.RegularExpressions.Regex.Replace(t, @"[ \t]+", " ");
        // Trim also drops leading and trailing newlines left by block tags at the edges.
        return t.Trim();
    }

    /// <summary>One-shot recompute of the event header status.</summary>
    public static void RecomputeStatus(System.Data.IDbConnection conn, System.Data.IDbTransaction? tx, int idEvento)
    {
        // With no activities, the status is 2 if the event has EVA_RIGHE_EVENTO rows and 1
        // otherwise. If every activity has a non-blank ESITO, the status is 8, otherwise 3. Status
        // 9 is never overwritten. Two activities, one with ESITO 'Y' and one with ESITO null, give
        // 3.
        const string sql = """
            UPDATE EVA_TESTATA_EVENTO
                 SET ID_STATO_EVENTO = CASE
                     WHEN NOT EXISTS (SELECT 1 FROM EVA_ATTIVITA WHERE ID_EVENTO = @idEvento) THEN
                          CASE WHEN EXISTS (SELECT 1 FROM EVA_RIGHE_EVENTO WHERE ID_EVENTO = @idEvento) THEN 2 ELSE 1 END
                     WHEN NOT EXISTS (SELECT 1 FROM EVA_ATTIVITA
                                      WHERE ID_EVENTO = @idEvento AND (ESITO IS NULL OR LTRIM(RTRIM(ESITO)) = '')) THEN 8
                     ELSE 3 END
               WHERE ID_EVENTO = @idEvento AND ID_STATO_EVENTO <> 9
            """;
        // When tx is null the statement runs outside any transaction on the given connection.
        conn.Execute(sql, new { idEvento }, transaction: tx);
    }

    /// <summary>Reopens a signed non-workflow disposition. The testata-status guard keeps
    /// a closed event (status 9) from being reopened through its dispositions.</summary>
    public int ReopenDisposizione(int idEvento, int idAttivita, int userId)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // Only a signed row (DATA_EFFETTIVA set) without a workflow step is reopened, and only
        // while the header is not in status 9. In every other case 0 rows change and 0 is
        // returned. Clearing ESITO moves the recomputed status away from 8.
        const string sql = """
            UPDATE EVA_ATTIVITA
               SET ESITO = NULL, ID_UTENTE_CHIUSURA = NULL, DATA_EFFETTIVA = NULL, NOTE_CHIUSURA = NULL,
                   ID_UTENTE_ULT_MOD = @userId, DATA_ULTIMA_MOD = GETDATE()
             WHERE ID_ATTIVITA = @idAttivita AND ID_EVENTO = @idEvento
               AND ID_STEP IS NULL AND DATA_EFFETTIVA IS NOT NULL
               AND EXISTS (SELECT 1 FROM EVA_TESTATA_EVENTO e WHERE e.ID_EVENTO = @idEvento AND e.ID_STATO_EVENTO <> 9)
            """;
        int n = conn.Execute(sql, new { idAttivita, idEvento, userId }, transaction: tx);
        // The status is recomputed only if something was actually reopened.
        if (n > 0)
            RecomputeStatus(conn, tx, idEvento);
        tx.Commit();
        return n;
    }

    // -------------------------------------------------------------------
    // Workflow-aware firma
    // -------------------------------------------------------------------

    public FirmaWorkflowResult FirmaWorkflow(int idEvento, int idAttivita, EventoFirmaWorkflow f, int userId, bool hasDatiP = true)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();

        // The row qualifies only if it is still open, has a workflow step, and its event has a
        // template. Anything else is reported as no longer open.
        var open = conn.QueryFirstOrDefault(
            """
            SELECT a.ID_STEP, a.DATA_PREVISTA, e.ID_TEMPLATE_EVENTO, e.DATA_EVENTO
            FROM EVA_ATTIVITA a JOIN EVA_TESTATA_EVENTO e ON e.ID_EVENTO = a.ID_EVENTO
            WHERE a.ID_ATTIVITA = @idAttivita AND a.ID_EVENTO = @idEvento
              AND a.DATA_EFFETTIVA IS NULL AND a.ID_STEP IS NOT NULL AND e.ID_TEMPLATE_EVENTO IS NOT NULL
            """, new { idAttivita, idEvento }, transaction: tx);
        if (open == null)
        {
            tx.Rollback();
            return new FirmaWorkflowResult(false, false, 0, "La disposizione non è più aperta.");
        }

        // The date fallbacks are: prevista becomes today when missing, and dataEvento stays null
        // so the date validator gets no event date.
        var o = ((IDictionary<string, object>)open).AsDict();
        int step = Cols.IntOr(o, "ID_STEP", 0);
        int idTemplate = Cols.IntOr(o, "ID_TEMPLATE_EVENTO", 0);
        var prevista = o.TryGetValue("DATA_PREVISTA", out var pOut) && pOut is DateTime pd ? pd : DateTime.Today;
        var dataEvento = o.TryGetValue("DATA_EVENTO", out var dOut) && dOut is DateTime de ? de : (DateTime?)null;

        // The data is saved before the branch choice, so it is written on both the sibling path
        // and the advance path, and it is undone by any later rollback.
        SaveWorkflowCdata(conn, tx, idEvento, f.ResultId, f.Cdata, userId, hasDatiP);

        // Other open siblings on the same step = the step is multiple: only this one is closed.
        int others = conn.ExecuteScalar<int>(OtherOpenSiblingsSql, new { idEvento, step, idAttivita }, transaction: tx);
        // When other rows on the same step are still open, only this row is closed. There is no
        // workflow decision, no public-info update and no next disposition, and NextDispId is 0.
        if (others > 0)
        {
            const string closeSibling = """
                UPDATE EVA_ATTIVITA
                   SET ESITO='Y', DATA_EFFETTIVA=GETDATE(), ID_RESULT=@result, ID_UTENTE_CHIUSURA=@userId,
                       NOTE_CHIUSURA=@note, ORA_PREVISTA=ISNULL(@ora,ORA_PREVISTA), ORARIO_FINE=ISNULL(@fine,ORARIO_FINE)
                 WHERE ID_ATTIVITA=@idAttivita AND ID_EVENTO=@idEvento AND DATA_EFFETTIVA IS NULL
                """;
            // Zero rows means another firma closed this row in the meantime. The ISNULL updates
            // keep the stored times when none are sent.
            if (conn.Execute(closeSibling, new { result = f.ResultId, userId, note = f.Note,
                    ora = f.OraPrevista, fine = f.OrarioFine, idAttivita, idEvento }, transaction: tx) == 0)
            {
                tx.Rollback();
                return new FirmaWorkflowResult(false, false, 0, "La disposizione è già stata firmata.");
            }
            RecomputeStatus(conn, tx, idEvento);
            tx.Commit();
            return new FirmaWorkflowResult(true, false, 0);
        }

        // S8/S9: guard-edit UPDATE; 0 rows = a concurrent firma already closed it.
        var def = WfDefinitionLoader.Load(conn, tx, idTemplate);
        var decision = WorkflowAdvancer.Decide(def, step, f.ResultId);

        int? gravita = null;
        if (decision.Stop)
        {
            // A gravity fixed by the decision takes precedence over the one chosen by the user.
            // This check runs before any close, so a missing gravity leaves nothing changed.
            gravita = decision.IdGravita ?? f.Gravita;
            if (!gravita.HasValue)
            {
                tx.Rollback();
                return new FirmaWorkflowResult(false, false, 0, "Selezionare la gravità di chiusura dell'evento.");
            }
        }

        const string closeSql = """
            UPDATE EVA_ATTIVITA
               SET ESITO = 'Y', DATA_EFFETTIVA = GETDATE(), ID_RESULT = @result, ID_UTENTE_CHIUSURA = @userId,
                   NOTE_CHIUSURA = @note, ORA_PREVISTA = ISNULL(@ora, ORA_PREVISTA), ORARIO_FINE = ISNULL(@fine, ORARIO_FINE)
             WHERE ID_ATTIVITA = @idAttivita AND ID_EVENTO = @idEvento AND DATA_EFFETTIVA IS NULL
            """;
        // This is the same guarded close as on the sibling path, so two concurrent firmas cannot
        // both succeed.
        if (conn.Execute(closeSql, new { result = f.ResultId, userId, note = f.Note,
                ora = f.OraPrevista, fine = f.OrarioFine, idAttivita, idEvento }, transaction: tx) == 0)
        {
            tx.Rollback();
            return new FirmaWorkflowResult(false, false, 0, "La disposizione è già stata firmata.");
        }

        // The result's public status drives EVA_PUBLIC_INFO. Selection type 1 carries
        // an explicit id; otherwise the status sent with the firma is used.
        var flow = def.Flow(step, f.ResultId);
        // Without a matching flow entry, EVA_PUBLIC_INFO is left untouched.
        if (flow != null)
        {
            // With selection type 1 and IdEvaPublicStatus 4, the status becomes 4 whatever was
            // sent. Otherwise the sent id is used, and a null id keeps the stored status through
            // ISNULL. NOTES is always overwritten, even with null.
            int? statusToSet = flow.PublicStatusSelectionType == 1 ? flow.IdEvaPublicStatus : f.PublicStatusId;
            const string setPublic = """
                UPDATE EVA_PUBLIC_INFO
                   SET ID_EVA_PUBLIC_STATUS = ISNULL(@statusToSet, ID_EVA_PUBLIC_STATUS), NOTES = @publicNotes
                 WHERE ID_EVENTO = @idEvento
                """;
            // If the event has no EVA_PUBLIC_INFO row, this affects nothing and is not treated as
            // an error.
            conn.Execute(setPublic, new { statusToSet, publicNotes = f.PublicNotes, idEvento }, transaction: tx);
        }

        int nextId = 0;
        bool stop = false;
        string? motivazione = null;
        if (decision.Stop)
        {
            // A result of 0 means the event was closed by someone else. The rollback also undoes
            // the row close and the public-info update above.
            if (EventoStato.Chiudi(conn, tx, idEvento, gravita!.Value, userId) == 0)
            {
                tx.Rollback();
                return new FirmaWorkflowResult(false, false, 0, EventoAlreadyClosedByOther);
            }
            stop = true;
            // The closing reason is the gravity's description.
            motivazione = conn.ExecuteScalar<string?>(
                "SELECT RTRIM(DESCR_GRAVITA) FROM EVA_GRAVITA_EVENTO WHERE ID_GRAVITA = @gravita", new { gravita }, transaction: tx);
        }
        else
        {
            // A null nextStep counts as a non-multiple step.
            var nextStep = def.Step(decision.NextStepId!.Value);
            // Multiple steps take a per-row prevista. The dates are checked BEFORE any row
            // is created, so a multiple create is never left partial.
            var rows = (f.Multiple is { Count: > 0 } ? f.Multiple.Select(m => m.DataPrevista)
                                                     : (f.Single?.DataPrevista is DateTime dp
                                                         ? new List<DateTime?> { dp }
                                                         : new List<DateTime?>()))
                .ToList();
            // The dates to check are those of the Multiple rows, or the single date, or an empty
            // list when neither is given.
            var errs = DisposizioniValidator.ValidateNextDispositionDates(rows, dataEvento);
            if (errs.Count > 0)
            {
                tx.Rollback();
                throw ApiException.ValidationMany(errs.Select(e => ("dataPrevista", e)).ToList());
            }
            // Explicit Multiple rows win. Otherwise a step flagged as multiple fans out from the
            // closed row's prevista, and anything else creates one disposition from f.Single. The
            // returned id becomes NextDispId.
            nextId = f.Multiple is { Count: > 0 }
                ? CreateMultipleFromRows(conn, tx, idEvento, idTemplate, decision.NextStepId!.Value, f.Multiple, userId)
                : (nextStep?.Multiple == true
                    ? CreateMultipleDispositions(conn, tx, idEvento, idTemplate, step, f.ResultId, decision.NextStepId!.Value, prevista, userId)
                    : CreateNextWorkflowDisposition(conn, tx, idEvento, idTemplate, step, f.ResultId, decision.NextStepId!.Value, prevista, userId, f.Single));
            // The status is recomputed only on this advance path. On the stop path the header
            // changes only through EventoStato.Chiudi.
            RecomputeStatus(conn, tx, idEvento);
        }

        tx.Commit();
        return new FirmaWorkflowResult(true, stop, nextId, null, motivazione);
    }
}

/// <summary>
/// Result of a workflow firma. NextDispId is 0 when nothing was created, Message is set on failure,
/// and MotivazioneChiusura carries the gravity description only when the event was stopped.
/// </summary>
public sealed record FirmaWorkflowResult(
    bool Ok, bool Stopped, int NextDispId,
    string? Message = null, string? MotivazioneChiusura = null);
