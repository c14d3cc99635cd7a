/*
 * Applies bulk edits and bulk duplications of activity registrations, each inside one connection
 * and transaction opened from the write repository and handed to the write service's
 * in-transaction create and update methods. Edits read each row, merge the template into its form
 * and update it. Duplication loads the sources, expands the target dates, builds a copy plan and
 * runs two validation passes before creating any copy. Any exception leaves the transaction
 * uncommitted, so nothing from the batch is kept.
 */
using System.Net;
using System.Text;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Progetti;

public class RegistrazioniAttivitaMassService
{
    private readonly AttivitaWriteRepository _repo;
    private readonly AttivitaWriteService _write;

    private const string MsgDupPhaseNotStarted =
        "Impossibile duplicare: almeno una attività che si sta duplicando appartiene a un progetto/fase chiuso\r\n" +
        "oppure verrebbe creata in una data in cui il progetto/fase è chiuso o non avviato. Dettagli:\r\n\r\n";
    private const string MsgMaxOreHeader =
        "Non è possibile duplicare le attività, dettagli:\r\n";
    private const string MsgDuplicateSuccess = "Duplicazione attività avvenuta con successo.";

    public RegistrazioniAttivitaMassService(AttivitaWriteRepository repo, AttivitaWriteService write)
    { _repo = repo; _write = write; }

    /// <summary>Mass edit: every activity id on its own, non-null template fields applied
    /// (read existing, pick member for edit, update). Single transaction.
    /// Throws NotFound('Attività non trovata') for unknown ids; rethrows repository exceptions.</summary>
    public virtual void ModifyMany(IReadOnlyList<int> ids, AttivitaMassTemplate template, int idUtente)
    {
        using var conn = _repo.OpenConnection();
        using var tx = conn.BeginTransaction();
        foreach (var id in ids)
        {
            var prior = _repo.LoadEditable(conn, tx, id)
                ?? throw ApiException.NotFound("Attività non trovata");
            var idProgetto = Cols.IntOr(prior, "ID_PROGETTO", -1);
            var form = AttivitaWriteRepository.FromEditableRow(prior);
            // Merge returns the form to write and, through memberToEdit, the member the update
            // applies to; both go straight into UpdateInTx on the shared transaction.
            var fallback = AttivitaMassModify.Merge(form, template, idProgetto, out var memberToEdit);
            _write.UpdateInTx(conn, tx, idProgetto, id, fallback, idUtente, memberToEdit);
        }
        // Commit is reached only after every id succeeded; an exception for any id, including
        // NotFound, lets disposal roll back the updates already made.
        tx.Commit();
    }

    /// <summary>Mass duplicate. All-or-nothing: when any source would be duplicated on a date
    /// where its project (at phase/global level) is closed or not yet started, or when a target
    /// would force a resource above the max planned hours/day → validation error with the
    /// details; otherwise one transaction creates each copy in the request id order and commits.</summary>
    public virtual MassDuplicateResult DuplicateMany(IReadOnlyList<int> ids, DateTime daData, DateTime aData,
        bool escludiSab, bool escludiDom, int idUtente)
    {
        // An inverted range collapses to a single day: daData 10/03 with aData 08/03 becomes 10/03
        // to 10/03.
        if (aData.Date < daData.Date) aData = daData;
        var now = DateTime.Today;
        using var conn = _repo.OpenConnection();
        using var tx = conn.BeginTransaction();
        var src = _repo.LoadDuplicateSources(conn, tx, ids);
        var byId = new Dictionary<int, DuplicateSourceRow>();
        // Indexer assignment keeps the last row per SourceId, so repeated source rows do not
        // throw.
        foreach (var s in src) byId[s.SourceId] = s;
        // Preserve the request id order.
        var ordered = new List<DuplicateSourceRow>();
        // Ids with no loaded source are skipped without error; an id repeated in the request is
        // added, and so duplicated, once per occurrence.
        foreach (var id in ids)
            if (byId.TryGetValue(id, out var s)) ordered.Add(s);
        var sources = new List<DuplicateSource>();
        foreach (var s in ordered) sources.Add(s.ToPure());

        var dates = AttivitaMassDuplicate.ExpandDates(daData, aData, escludiSab, escludiDom);
        // BuildPlan returns the copies to create plus one error text per blocked copy; now is
        // today's date with no time part.
        var (plan, errors) = AttivitaMassDuplicate.BuildPlan(sources, dates, now);
        if (errors.Count > 0)
        {
            var sb = new StringBuilder(MsgDupPhaseNotStarted);
            foreach (var e in errors) sb.Append(e);
            // The whole batch is rejected before any insert, with the error tied to the idAttivita
            // field.
            throw new ApiException(HttpStatusCode.BadRequest, "VALIDATION", sb.ToString(), "idAttivita");
        }

        // Max-planned-hours/day screen.
        var parametri = _repo.LoadParams(conn, tx);
        // The hours screen runs only when the second loaded parameter holds an int; otherwise it
        // is skipped.
        if (parametri.Item2 is int maxOre)
        {
            var planned = AttivitaMassDuplicate.PlannedOrePerDipDay(plan, sources);
            var screenMsgs = new List<string>();
            foreach (var kv in planned)
            {
                // Only employees whose state is "1" are checked; any other state is skipped.
                var (stato, nameDip) = _repo.DipendenteStato(conn, tx, kv.Key.Item1);
                if (stato != "1") continue;
                var giaRegistrate = _repo.SumOreForDipOnDate(conn, tx, kv.Key.Item1, kv.Key.Item2, 0);
                var totale = giaRegistrate + kv.Value;
                // Stored hours plus planned copy hours are compared strictly: 6 recorded + 3
                // planned = 9 fails a limit of 8, while exactly 8 passes.
                if (totale > maxOre)
                    screenMsgs.Add($"Per il personale {nameDip} il numero di ore registrate in tutti i progetti nel giorno "
                        + $"{kv.Key.Item2.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture)} ({totale.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}) "
                        + $"supera il limite consentito ({maxOre}).");
            }
            if (screenMsgs.Count > 0)
            {
                var sb = new StringBuilder(MsgMaxOreHeader);
                foreach (var m in screenMsgs) sb.Append(m).Append("\r\n");
                throw new ApiException(HttpStatusCode.BadRequest, "VALIDATION", sb.ToString(), "idAttivita");
            }
        }

        var n = 0;
        // Copies follow plan order; each reuses the source's stored form with only the date,
        // stripped of time, and the Programmata flag replaced.
        foreach (var item in plan)
        {
            var source = byId[item.SourceId];
            var fallback = source.Form with { Data = item.TargetDate.Date, Programmata = item.Programmata };
            _write.CreateInTx(conn, tx, source.IdProgetto, fallback, idUtente);
            n++;
        }
        tx.Commit();
        // n equals the number of plan entries, since each one creates exactly one copy.
        return new MassDuplicateResult(n, MsgDuplicateSuccess);
    }
}
