using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Evento;

/// <summary>
/// Notification-deliverability checks for the tasks of an event. This relaxed
/// version of the legacy sp_mail_destinatari_xattivita validation emits only
/// errors that make the notification impossible — never about a plain
/// multi-recipient task, never about a task with no assignee type:
/// <list type="bullet">
///   <item>executor: a dipendente without a linked Syrilio user and without
///         email, or a function member without email and without a user;</item>
///   <item>personal reference (kord 7): a dipendente without email and user;</item>
///   <item>customer/supplier reference (kord 5): the counterparty (not the
///         referee) lacks email.</item>
/// </list>
/// At most one error of each kind per task.
///
/// References are analysed in their PROJECTED state — the stored ones minus
/// the deleted plus the staged rows — so validating a proposed edit neither
/// fires for references about to be removed nor misses the ones about to be
/// added. Error strings are pinned to the legacy ones for byte-exactness.
/// </summary>
public static class NotificationDeliverabilityValidator
{
    // Logical EVA_REFERENCE_TYPES.KORD_APP values.
    private const int KordPersonale = 7;
    /// <summary>
    /// These compare against EVA_REFERENCE_TYPES.KORD_APP, not against type ids.
    /// </summary>
    private const int KordClifor = 5;

    /// <summary>
    /// Every message starts with this task-number prefix; the texts must stay byte-exact with the
    /// legacy ones, including the double space in MsgFunNoUser.
    /// </summary>
    private const string MsgDisp = "La disposizione n. {0}: ";
    private const string MsgEmpNoUser = "L'esecutore {0} è un dipendente a cui non è associato un utente Syrilio oppure il dipendente non ha un indirizzo email, non è possibile inviare le notifiche. Valuta l'uso di altri destinatari o crea un utente (eventualmente non attivo) da associare al dipendente.";
    private const string MsgFunNoUser = "I seguenti membri della funzione {0}  non hanno un indirizzo email o non c'è un utente Syrilio collegato: {1}. Non è possibile inviare le notifiche. Controllare i dati o selezionare un altro esecutore.";
    private const string MsgRifPers = "I seguenti riferimenti di tipo personale non hanno un indirizzo email o non c'è un utente Syrilio collegato: {0}. Non è possibile inviare tutte le notifiche. Si prega di aggiornare i dati.";
    private const string MsgRifClifor = "I seguenti riferimenti di Cliente/Fornitore non hanno un indirizzo email: {0}. Non è possibile inviare tutte le notifiche. Si prega di aggiornare i dati.";

    /// <summary>Stored-state validation: the event's current rows.</summary>
    public static void AppendForEvento(IDbConnection conn, int idEvento, List<string> errors, IDbTransaction? tx = null) =>
        Append(conn, tx, idEvento,
            conn.Query(@"
            SELECT NRO_RIGA, ID_RESP_ATTIVITA, RTRIM(ISNULL(IS_FUNCTION,'N')) AS ISF,
                   RTRIM(ISNULL(NOTIFY_EXECUTOR,'N')) AS NE, RTRIM(ISNULL(NOTIFY_PER_REFERENCE,'N')) AS NP,
                   RTRIM(ISNULL(NOTIFY_CLIFOR_REFERENCE,'N')) AS NC
            FROM EVA_ATTIVITA WHERE ID_EVENTO=@e ORDER BY NRO_RIGA", new { e = idEvento }, tx)
                .Select(r => ((IDictionary<string, object>)r).AsDict())
                .Select(d => new Recipients(
                    Cols.IntOr(d, "NRO_RIGA"), Cols.IntOr(d, "ID_RESP_ATTIVITA"),
                    Cols.Str(d, "ISF") == "Y", Cols.Str(d, "NE") == "Y",
                    Cols.Str(d, "NP") == "Y", Cols.Str(d, "NC") == "Y")).ToList(),
            errors, StagedReferences.None);

    /// <summary>Proposed-state validation (save edit/forward): the rows
    /// composed by the request, against the references it is about to store.</summary>
    public static void AppendForRows(IDbConnection conn, int idEvento,
        IEnumerable<DisposizioneToValidate> rows, List<string> errors, IDbTransaction? tx = null,
        StagedReferences? staged = null)
        => Append(conn, tx, idEvento,
            rows.Select(r => new Recipients(r.Numero, r.IdRespAttivita, r.IsFunction,
                r.NotifyExecutor, r.NotifyPerReference, r.NotifyCliforReference)).ToList(),
            errors, staged ?? StagedReferences.None);

    // ------------------------------------------------------------------

    private static void Append(IDbConnection conn, IDbTransaction? tx, int idEvento,
        List<Recipients> disps, List<string> errors, StagedReferences staged)
    {
        // Lazy: rows that notify executors only must not pay for the reference analysis.
        var refs = new Lazy<List<ProjectedReference>>(() =>
            ProjectReferences(SavedReferences(conn, tx, idEvento), staged, KordsOfTypes(conn, tx, staged)));
        // Both name lists are computed once per call and shared by every row, so each failing
        // reference error repeats the same list on each task that notifies that kind of reference.
        var rifPersBad = new Lazy<string>(() =>
            RifPersBadNames(conn, tx, refs.Value.Where(r => r.Kord == KordPersonale).Select(r => r.DestinationId)));
        var rifCliforBad = new Lazy<string>(() =>
            RifCliforBadNames(conn, tx, refs.Value.Where(r => r.Kord == KordClifor)));

        foreach (var d in disps)
        {
            // A task with no assignee type or no positive executor id is never checked.
            if (d.Executor && d.IdResp > 0)
                AppendExecutor(conn, tx, errors, d.Nro, d.IdResp, d.IsFunction);

            // An empty list means every projected reference can be notified, or that there are no
            // references of this kind; either way no error is added.
            if (d.PerReference && rifPersBad.Value.Length > 0)
                errors.Add(string.Format(MsgDisp, d.Nro) + string.Format(MsgRifPers, rifPersBad.Value));
            if (d.CliforReference && rifCliforBad.Value.Length > 0)
                errors.Add(string.Format(MsgDisp, d.Nro) + string.Format(MsgRifClifor, rifCliforBad.Value));
        }
    }

    private static void AppendExecutor(IDbConnection conn, IDbTransaction? tx, List<string> errors,
        int nro, int idResp, bool isFunction)
    {
        if (isFunction)
        {
            // A function with no description still yields an error, with an empty name.
            var descr = conn.ExecuteScalar<string>(
                "SELECT DESCR_FUNZIONE FROM MSQ_FUNZIONI WHERE ID_FUNZIONE=@id", new { id = idResp }, tx);
            // The inner join on PER_ANAGRAFICA drops members with no match in V_UTENTI_DIPENDENTI,
            // so only members found in both with no user and an empty email are listed. Blank
            // names are removed so the message never shows empty entries.
            var bad = conn.Query<string>(@"
                SELECT VUD.DESCR_DIPENDENTE_ANAGRAFICA
                FROM MSQ_FUNZIONI MF
                  JOIN MSQ_PERS_FUNZIONI MPF ON MPF.ID_FUNZIONE = MF.ID_FUNZIONE
                  LEFT JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = MPF.ID_DIPENDENTE
                  JOIN PER_ANAGRAFICA PA ON PA.ID_DIPENDENTE = VUD.ID_DIPENDENTE
                WHERE VUD.ID_UTENTE IS NULL AND ISNULL(PA.E_MAIL,'') = '' AND MF.ID_FUNZIONE = @id",
                new { id = idResp }, tx).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
            // All failing members of the function go into one message, so a task gets at most one
            // function error.
            if (bad.Count > 0)
                errors.Add(string.Format(MsgDisp, nro) +
                    string.Format(MsgFunNoUser, (descr ?? "").Trim(), string.Join(",", bad)));
        }
        else
        {
            var dip = conn.QueryFirstOrDefault(@"
                SELECT pa.COGNOME + ' ' + pa.NOME AS NAME, ISNULL(pa.E_MAIL,'') AS EMAIL,
                       CASE WHEN EXISTS (SELECT 1 FROM V_UTENTI_DIPENDENTI v WHERE v.ID_DIPENDENTE = pa.ID_DIPENDENTE AND v.ID_UTENTE IS NOT NULL)
                            THEN 1 ELSE 0 END AS HASUSER
                FROM PER_ANAGRAFICA pa WHERE pa.ID_DIPENDENTE = @id", new { id = idResp }, tx);
            // Returning here adds no error for an executor id with no employee row.
            if (dip == null) return; // unknown executor is the request writer's rule, not ours
            var d = ((IDictionary<string, object>)dip).AsDict();
            // Either a linked user or a non-blank email is enough; only the lack of both is an
            // error.
            if (Cols.IntOr(d, "HASUSER") == 0 && string.IsNullOrWhiteSpace(Cols.Str(d, "EMAIL")))
                errors.Add(string.Format(MsgDisp, nro) + string.Format(MsgEmpNoUser, (Cols.Str(d, "NAME") ?? "").Trim()));
        }
    }

    // ==================================================================

    /// <summary>
    /// Projection: the event's stored references minus those about to be
    /// deleted plus those about to be added (validation runs BEFORE the
    /// write, against the proposed state).
    /// </summary>
    public static List<ProjectedReference> ProjectReferences(
        IEnumerable<SavedReference> saved, StagedReferences staged,
        IReadOnlyDictionary<int, int> kordOfType)
    {
        var deleted = new HashSet<int>(staged.DeletedIds);
        // Only staged rows with a positive Id edit a saved reference; if one Id is staged more
        // than once, the last row wins.
        var stagedById = staged.StagedRows.Where(r => r.Id > 0)
            .GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.Last());

        var result = new List<ProjectedReference>();
        foreach (var e in saved)
        {
            // A deletion outranks an edit: a row both deleted and staged is omitted.
            if (deleted.Contains(e.Id)) continue;
            // An edited saved row keeps its stored kord; a null staged destination falls back to
            // the stored one, but the staged contact always replaces the stored contact, even when
            // null.
            if (stagedById.TryGetValue(e.Id, out var s))
                result.Add(new ProjectedReference(e.Kord, s.DestinationId ?? e.DestinationId, s.ContactId));
            else
                result.Add(new ProjectedReference(e.Kord, e.DestinationId, e.ContactId));
        }
        // Staged rows with Id zero or below are new references. Their kord comes from the type
        // lookup, and a row whose type is not found is dropped rather than guessed.
        foreach (var s in staged.StagedRows.Where(r => r.Id <= 0))
            if (kordOfType.TryGetValue(s.TypeId, out var kord))
                result.Add(new ProjectedReference(kord, s.DestinationId ?? 0, s.ContactId));
        // A reference with no positive destination can't be resolved to an employee or
        // counterparty, so it is left out of both checks.
        return result.Where(r => r.DestinationId > 0).ToList();
    }

    /// <summary>The references the event will hold once the staged changes are saved.</summary>
    public static List<ProjectedReference> ProjectedReferences(IDbConnection conn, int idEvento, StagedReferences staged) =>
        ProjectReferences(SavedReferences(conn, null, idEvento), staged, KordsOfTypes(conn, null, staged));

    private static List<SavedReference> SavedReferences(IDbConnection conn, IDbTransaction? tx, int idEvento)
        => conn.Query(@"
            SELECT r.ID_EVA_REFERENCES AS ID, r.ID_EVA_REFERENCE_TYPES AS TID, t.KORD_APP AS KORD, r.ID_FOR_ALL AS DEST, r.ID_CONTATTO AS CONT
            FROM EVA_REFERENCES r JOIN EVA_REFERENCE_TYPES t ON t.ID_EVA_REFERENCE_TYPES = r.ID_EVA_REFERENCE_TYPES
            WHERE r.ID_EVENTO = @e", new { e = idEvento }, tx)
            .Select(r => ((IDictionary<string, object>)r).AsDict())
            .Select(d => new SavedReference(
                Cols.IntOr(d, "ID"), Cols.IntOr(d, "TID"), Cols.IntOr(d, "KORD"),
                Cols.IntOr(d, "DEST"), Cols.Integer(d, "CONT")))
            .ToList();

    private static Dictionary<int, int> KordsOfTypes(IDbConnection conn, IDbTransaction? tx, StagedReferences staged)
    {
        // Only new staged rows need a kord lookup; saved and edited rows already carry the kord
        // read from EVA_REFERENCE_TYPES.
        var typeIds = staged.StagedRows.Where(r => r.Id <= 0).Select(r => r.TypeId).Distinct().ToList();
        // Returning early avoids running the IN query with an empty list.
        if (typeIds.Count == 0) return new Dictionary<int, int>();
        return conn.Query(@"SELECT ID_EVA_REFERENCE_TYPES AS TID, KORD_APP AS KORD FROM EVA_REFERENCE_TYPES
                            WHERE ID_EVA_REFERENCE_TYPES IN @ids", new { ids = typeIds }, tx)
            .Select(r => ((IDictionary<string, object>)r).AsDict())
            .ToDictionary(d => Cols.IntOr(d, "TID"), d => Cols.IntOr(d, "KORD"));
    }

    /// <summary>Personal references of the PROJECTED event that cannot
    /// receive a notification (kord 7), as a comma-joined list of employee
    /// names.</summary>
    private static string RifPersBadNames(IDbConnection conn, IDbTransaction? tx,
        IEnumerable<int> dipendenti)
    {
        // Duplicate employees, such as one person referenced twice, are queried and listed once.
        var ids = dipendenti.Distinct().ToList();
        // With no personal references the result is empty, so no row gets a personal-reference
        // error.
        if (ids.Count == 0) return "";
        // Employee identity = PER_ANAGRAFICA: an employee without a user
        // account is exactly the population this check protects.
        return string.Join(",", conn.Query<string>(@"
            SELECT pa.COGNOME + ' ' + pa.NOME AS DIP FROM PER_ANAGRAFICA pa
            WHERE pa.ID_DIPENDENTE IN @ids AND pa.ID_UTENTE IS NULL AND ISNULL(pa.E_MAIL,'') = ''
            ORDER BY DIP", new { ids }, tx).Where(s => !string.IsNullOrWhiteSpace(s)));
    }

    /// <summary>C/F references of the PROJECTED event whose counterparty lacks
    /// an email, unless their selected contact has one.</summary>
    private static string RifCliforBadNames(IDbConnection conn, IDbTransaction? tx,
        IEnumerable<ProjectedReference> refs)
    {
        var all = refs.ToList();
        if (all.Count == 0) return "";
        var conti = all.Select(r => r.DestinationId).Distinct().ToList();
        // Contact ids of zero or below count as no contact selected.
        var contatti = all.Where(r => r.ContactId is > 0).Select(r => r.ContactId!.Value).Distinct().ToList();
        var clifor = conn.Query(@"SELECT ID_CONTO AS ID, RAGIONE_SOCIALE AS NAME, ISNULL(E_MAIL,'') AS EMAIL
                                  FROM GCF_ANAGRAFICA WHERE ID_CONTO IN @conti", new { conti }, tx)
            .Select(r => ((IDictionary<string, object>)r).AsDict())
            .ToDictionary(d => Cols.IntOr(d, "ID"), d => (Name: Cols.Str(d, "NAME") ?? "", Email: Cols.Str(d, "EMAIL") ?? ""));
        // Contacts are only looked up when some reference selected one, which skips the query when
        // there are none.
        var contactWithEmail = contatti.Count == 0 ? new HashSet<int>() : new HashSet<int>(conn.Query<int>(
            "SELECT ID_CONTATTO FROM GCF_CONTATTI WHERE ID_CONTATTO IN @contatti AND ISNULL(E_MAIL,'') <> ''", new { contatti }, tx));

        // A reference whose selected contact has an email is deliverable regardless of the
        // counterparty. A counterparty missing from GCF_ANAGRAFICA is skipped, not reported. Names
        // are deduplicated and ordered ordinally so the message is stable.
        return string.Join(",", all
            .Where(r => !(r.ContactId is > 0 && contactWithEmail.Contains(r.ContactId.Value)))
            .Where(r => clifor.TryGetValue(r.DestinationId, out var c) && string.IsNullOrEmpty(c.Email))
            .Select(r => clifor[r.DestinationId].Name).Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct().OrderBy(s => s, StringComparer.Ordinal));
    }

    // ------------------------------------------------------------------

    private sealed record Recipients(int Nro, int IdResp, bool IsFunction, bool Executor,
        bool PerReference, bool CliforReference);

    /// <summary>
    /// Kord is resolved at read time from the joined type row.
    /// </summary>
    public sealed record SavedReference(int Id, int TypeId, int Kord, int DestinationId, int? ContactId);
    /// <summary>
    /// Only the fields both checks use survive projection; the type id has already been turned into
    /// a kord.
    /// </summary>
    public sealed record ProjectedReference(int Kord, int DestinationId, int? ContactId);
}
