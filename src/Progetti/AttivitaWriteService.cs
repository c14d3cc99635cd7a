/*
 * Writes project activity rows inside database transactions and keeps project progress current.
 * Each public entry point either opens its own connection and transaction from the repository, or
 * uses the caller's pair in the InTx variant. Each write then runs a fixed sequence: strip the
 * time from the date, validate the form, check the phase belongs to the target project, check the
 * hour limits, write the row, and recalculate progress through the phases service. Updates, and
 * deletes that carry a version, first load the current row and compare it with the caller's
 * version. The checks here throw ApiException, which leaves the transaction uncommitted.
 */
using System.Globalization;
using System.Data;
using Syrilio.Common;

namespace Syrilio.Progetti;

/// <summary>
/// ERP attività write service. The legacy service also recalculated PRGNPROGETTI_AVA
/// after create/update/delete, while the repository is now a pure data writer.
/// </summary>
public class AttivitaWriteService
{
    private readonly AttivitaWriteRepository _repo;
    private readonly FasiWriteService _fasi;

    // Messages with positional arguments.
    private const string MsgOreOverMax = "Per l'attività N.ro {0} le ore indicate superano il massimo consentito";
    /// <summary>
    /// Placeholders are {0} employee description, {1} day as dd/MM/yyyy, {2} summed hours with one
    /// decimal, and {3} the daily limit.
    /// </summary>
    internal const string MsgOrePerDayOverMax =
        "Per il personale {0} il numero di ore registrate in tutti i progetti nel giorno {1} ({2}) supera il limite consentito ({3}).";
    /// <summary>
    /// Used both by the ownership check on update and versioned delete, and when a delete affects
    /// no row.
    /// </summary>
    private const string NotFound = "Attività non trovata";

    public AttivitaWriteService(AttivitaWriteRepository repo, FasiWriteService fasi) { _repo = repo; _fasi = fasi; }

    /// <summary>Creates the record and returns the new ID (ERP Insert). Open → BEGIN → CreateInTx → commit.
    /// Validations apply to UI, imports and copies.</summary>
    public virtual int Create(int idProgetto, ProgettoAttivitaForm form, int idUtente)
    {
        // If any step throws, the transaction is disposed without Commit, so neither the insert
        // nor the progress recalculation persists.
        using var conn = _repo.OpenConnection();
        using var tx = conn.BeginTransaction();
        var id = CreateInTx(conn, tx, idProgetto, form, idUtente);
        tx.Commit();
        return id;
    }

    /// <summary>Create within the caller transaction.</summary>
    public virtual int CreateInTx(IDbConnection conn, IDbTransaction tx, int idProgetto, ProgettoAttivitaForm form, int idUtente)
    {
        form = NormalizeDate(form);
        // The new ID is taken before validation because the rule checks and the per-activity hour
        // message both quote it.
        var id = _repo.NextId(conn, tx);
        ProgettoAttivitaRules.Validate(form, id);
        EnsureFaseInProject(conn, tx, idProgetto, form);
        // excludeId is 0 because the row does not exist yet, so the daily sum counts only stored
        // rows plus this form's hours.
        ValidateMaxHours(conn, tx, form, nro: id, excludeId: 0);
        _repo.Insert(conn, tx, id, idProgetto, form, idUtente);
        // Runs after the insert in the same transaction, so the recalculated progress includes the
        // new row.
        _fasi.RecalcAvanzamento(conn, tx, idProgetto);
        return id;
    }

    /// <summary>Updates the record (ERP Update) within the same project.</summary>
    public virtual void Update(int idProgetto, int idAttivita, ProgettoAttivitaForm form, int idUtente)
        => UpdateMoving(idProgetto, idProgetto, idAttivita, form, idUtente);

    /// <summary>Concurrency-aware update used by the API. The caller provides the last loaded
    /// version; the new version is returned.</summary>
    public virtual string Update(int idProgetto, int idAttivita, ProgettoAttivitaForm form, int idUtente,
        string expectedVersion)
    {
        using var conn = _repo.OpenConnection();
        using var tx = conn.BeginTransaction();
        UpdateCore(conn, tx, idProgetto, idAttivita, form, idUtente, null, expectedVersion);
        // The version is recomputed from the row as stored after the update, still inside the
        // transaction, so the caller gets the version matching the committed values.
        var version = ProgettoRowVersion.Of(_repo.LoadEditable(conn, tx, idAttivita), AttivitaWriteRepository.Editable);
        tx.Commit();
        return version;
    }

    public virtual void UpdateRegistration(int currentIdProgetto, int targetIdProgetto, int idAttivita,
        ProgettoAttivitaForm form, int idUtente, RegistrationWriteAccess access)
    {
        using var conn = _repo.OpenConnection();
        using var tx = conn.BeginTransaction();
        // Access is checked against the current project before any validation or write.
        access.Ensure(conn, tx, false, currentIdProgetto, idAttivita);
        UpdateInTx(conn, tx, currentIdProgetto, idAttivita, form, idUtente, targetIdProgetto);
        tx.Commit();
    }

    public virtual void UpdateMoving(int currentIdProgetto, int targetIdProgetto, int idAttivita,
        ProgettoAttivitaForm form, int idUtente)
    {
        using var conn = _repo.OpenConnection();
        using var tx = conn.BeginTransaction();
        UpdateInTx(conn, tx, currentIdProgetto, idAttivita, form, idUtente, targetIdProgetto);
        tx.Commit();
    }

    /// <summary>Update within the caller transaction. Recalculates the avanzamento of the target (if moved, also the source) project.</summary>
    public virtual void UpdateInTx(IDbConnection conn, IDbTransaction tx, int currentIdProgetto,
        int idAttivita, ProgettoAttivitaForm form, int idUtente, int? targetIdProgetto = null)
        => UpdateCore(conn, tx, currentIdProgetto, idAttivita, form, idUtente, targetIdProgetto, null);

    private void UpdateCore(IDbConnection conn, IDbTransaction tx, int currentIdProgetto,
        int idAttivita, ProgettoAttivitaForm form, int idUtente, int? targetIdProgetto, string? expectedVersion)
    {
        form = NormalizeDate(form);
        // A null target keeps the activity in its current project. For example, current 10 and
        // target 12 moves it, and both 12 and 10 are recalculated at the end.
        var destinazione = targetIdProgetto ?? currentIdProgetto;
        var (label, wording) = Wording(idAttivita);
        // Checks that the row exists and belongs to the current project, using NotFound and the
        // wording for its errors. The dictionary it returns then feeds both the version check and
        // the repository write.
        IDictionary<string, object?>? prior = ProgettoRowVersion.EnsureOwned(expectedVersion,
            _repo.LoadEditable(conn, tx, idAttivita), currentIdProgetto, NotFound, wording);

        ProgettoAttivitaRules.Validate(form, idAttivita);
        // The phase is checked against the destination, so moving an activity requires a phase of
        // the new project.
        EnsureFaseInProject(conn, tx, destinazione, form);
        // The activity's own stored hours are excluded from the daily sum; otherwise its old and
        // new hours would both count.
        ValidateMaxHours(conn, tx, form, idAttivita, excludeId: idAttivita);

        // The version comparison runs after the field validations, so a stale form with invalid
        // values reports validation errors first.
        ProgettoRowVersion.Ensure(expectedVersion, prior, AttivitaWriteRepository.Editable, label, wording);

        var rows = destinazione == currentIdProgetto
            ? _repo.UpdateRow(conn, tx, idAttivita, idUtente, form, prior)
            : _repo.UpdateRowMoveProject(conn, tx, idAttivita, destinazione, idUtente, form, prior);
        // Zero affected rows is treated as a concurrent change and rejected with a conflict.
        // Progress is not recalculated and nothing is committed.
        if (rows == 0)
        {
            throw Common.ApiException.Conflict("Record modificato da un altro utente");
        }
        _fasi.RecalcAvanzamento(conn, tx, destinazione);
        // When the activity moves, the source project loses the row and needs its own
        // recalculation.
        if (destinazione != currentIdProgetto)
        {
            _fasi.RecalcAvanzamento(conn, tx, currentIdProgetto);
        }
    }

    /// <summary>Deletes the record physically (ERP Delete). No concurrency check.</summary>
    public virtual void Delete(int idProgetto, int idAttivita) => Delete(idProgetto, idAttivita, null);

    /// <summary>Concurrency-aware delete used by the API.</summary>
    public virtual void Delete(int idProgetto, int idAttivita, string? expectedVersion)
        => DeleteCore(idProgetto, idAttivita, expectedVersion, null);

    public virtual void DeleteRegistration(int idProgetto, int idAttivita, RegistrationWriteAccess access)
        => DeleteCore(idProgetto, idAttivita, null, access);

    private void DeleteCore(int idProgetto, int idAttivita, string? expectedVersion,
        RegistrationWriteAccess? access)
    {
        using var conn = _repo.OpenConnection();
        using var tx = conn.BeginTransaction();
        // Access is checked first, so a caller without rights fails before any version check or
        // delete.
        access?.Ensure(conn, tx, false, idProgetto, idAttivita);
        // Only the versioned overload passes a version, so the plain Delete and DeleteRegistration
        // skip this check entirely.
        if (expectedVersion != null)
        {
            var (label, wording) = Wording(idAttivita);
            IDictionary<string, object?>? prior =
                ProgettoRowVersion.EnsureOwned(expectedVersion, _repo.LoadEditable(conn, tx, idAttivita),
                    idProgetto, NotFound, wording);
            ProgettoRowVersion.Ensure(expectedVersion, prior, AttivitaWriteRepository.Editable, label,
                wording);
        }
        // Both the project and activity IDs are passed. Zero deleted rows yields not found rather
        // than a silent success.
        if (_repo.DeleteRow(conn, tx, idProgetto, idAttivita) == 0)
        {
            throw Common.ApiException.NotFound(NotFound);
        }
        _fasi.RecalcAvanzamento(conn, tx, idProgetto);
        tx.Commit();
    }

    private static (string Label, string Wording) Wording(int id)
        => Common.RowVersion.Wording($"L'attività N.ro {id}", 'a');

    /// <summary>
    /// Returns a copy of the form with the time of day dropped from Data, while null stays null.
    /// Stored dates and the daily hour sum therefore use whole days, and the caller's instance is
    /// unchanged.
    /// </summary>
    private static ProgettoAttivitaForm NormalizeDate(ProgettoAttivitaForm f) => f with
    {
        Data = f.Data?.Date
    };

    /// <summary>The fase must belong to the project (same validation as ProgettoCosto).</summary>
    private void EnsureFaseInProject(IDbConnection conn, IDbTransaction tx, int idProgetto, ProgettoAttivitaForm form)
    {
        // A missing or zero IdFase fails the same way as a phase from another project, so every
        // activity needs a phase.
        if (form.IdFase is not (null or 0) && _repo.FaseBelongsToProject(conn, tx, idProgetto, form.IdFase.Value))
        {
            return;
        }

        throw Common.ApiException.Validation("idFase",
            "La fase selezionata non appartiene al progetto");
    }

    /// <summary>Max-hours validation, shared with imports and copies (Insert/Update only; Delete unvalidated). Errors accumulate in order: hours per activity, then hours per day.</summary>
    private void ValidateMaxHours(
        IDbConnection conn, IDbTransaction tx, ProgettoAttivitaForm form, int nro, int excludeId)
    {
        // Either limit may be null, which disables that check.
        var (maxOre, maxOrePerGiorno) = _repo.LoadParams(conn, tx);
        var errors = new List<(string, string)>();

        var oreMessage = OreOverMax(form.Ore, maxOre, nro.ToString(CultureInfo.InvariantCulture));
        if (oreMessage != null)
        {
            errors.Add(("ore", oreMessage));
        }

        // The daily check needs a daily limit, a non-zero employee and a date. If any is missing,
        // only the per-activity limit applies.
        if (maxOrePerGiorno is int max && form.IdDipendente is int dip and not 0 && form.Data is DateTime data)
        {
            var (stato, descr) = _repo.DipendenteStato(conn, tx, dip);
            // Only employees whose status code is "1" are subject to the daily limit.
            if (stato == "1")
            {
                // Example: with 6 hours already stored for the employee that day, a form with 3
                // and a limit of 8 gives 9 > 8, so it fails; a total of exactly 8 passes.
                var giorno = _repo.SumOreForDipOnDate(conn, tx, dip, data, excludeId) + form.Ore;
                if (giorno > max)
                {
                    errors.Add(("ore",
                        OrePerDayOverMax(descr, data, giorno, max)));
                }
            }
        }

        // Both errors, keyed "ore", are thrown together so the caller sees every exceeded limit at
        // once.
        if (errors.Count > 0)
        {
            throw Common.ApiException.ValidationMany(errors);
        }
    }

    /// <summary>
    /// Returns null when no limit is set or the hours do not exceed it. For example, with max 8, a
    /// value of 8 passes and 8.5 fails.
    /// </summary>
    internal static string? OreOverMax(decimal ore, int? maxOre, string nro) =>
        maxOre is int max && ore > max
            ? string.Format(CultureInfo.InvariantCulture, MsgOreOverMax, nro) : null;

    /// <summary>
    /// Formats the total with one decimal and a period, so 9 becomes 9.0, and the date as
    /// day/month/year.
    /// </summary>
    internal static string OrePerDayOverMax(string descr, DateTime data, decimal total, int max) =>
        string.Format(CultureInfo.InvariantCulture, MsgOrePerDayOverMax,
            descr, data.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
            total.ToString("0.0", CultureInfo.InvariantCulture), max);
}
