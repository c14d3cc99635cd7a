/*
 * Saves a phase's check list of review rows inside one transaction, in two modes: a full save that
 * makes the stored list match the client's rows, and a delta save that merges them onto the
 * current database rows using the client's known-row tokens. Both modes load the phase, reject it
 * if it belongs to another project, validate every input row and lock the existing rows before
 * writing. New row numbers follow each row's position in the input list. The phase's review status
 * is then derived from the row count and from how many rows have an outcome type.
 */
using Syrilio.Common;

namespace Syrilio.Progetti;

/// <summary>Check list motivata di una fase.</summary>
public class RiesamiWriteService
{
    /// <summary>
    /// Lengths are checked with string.Length, so the limits count UTF-16 code units.
    /// </summary>
    public const int RiferimentiMaxLen = 256;
    public const int NoteMaxLen = 3000;

    /// <summary>
    /// Placeholder {0} is the 1-based row position and {1} the phase code; in the second message
    /// {2} is the limit and {3} the field label.
    /// </summary>
    private const string ChecklistError1 = "La riga n.ro {0} della check list associata alla fase cod.{1} è senza la descrizione della domanda";
    private const string ChecklistErrorTooLong = "La riga n.ro {0} della check list associata alla fase cod.{1}: massimo {2} caratteri nel campo {3}";

    private readonly RiesamiWriteRepository _repo;

    public RiesamiWriteService(RiesamiWriteRepository repo)
    {
        _repo = repo;
    }

    public virtual RiesamiEditorView Load(int idProgetto, int idFase)
    {
        return _repo.Load(idProgetto, idFase);
    }

    /// <summary>
    /// Passing null skips the structure-version check, but an update that affects zero rows still
    /// raises a conflict.
    /// </summary>
    public virtual void Save(int idProgetto, int idFase, RiesamiSaveInput input)
    {
        Save(idProgetto, idFase, input, null);
    }

    public virtual string Version(int idProgetto, int idFase)
    {
        return _repo.Version(idProgetto, idFase);
    }

    /// <summary>Optimistic concurrency: versione struttura letta pre-open (<see cref="RiesamiWriteRepository.Version"/>);
    /// le righe esistenti non più presenti vengono eliminate, le altre aggiornate o inserite.</summary>
    public virtual void Save(int idProgetto, int idFase, RiesamiSaveInput input, string? expectedVersion)
    {
        // A null Rows list counts as empty, so a full save with no rows deletes every existing row
        // and derives the status from zero rows.
        var rows = input.Rows ?? new List<RiesameInputRow>();
        using var conn = _repo.OpenConnection();
        using var tx = conn.BeginTransaction();
        var fase = _repo.LoadFase(conn, tx, idFase);
        if (fase == null || fase.IdProgetto != idProgetto)
        {
            throw ApiException.NotFound("Fase non trovata");
        }

        // Validation needs the phase code for its messages; it throws before any write, and the
        // transaction is then disposed without Commit.
        Validate(rows, fase);
        var existing = _repo.LoadRiesamiForUpdate(conn, tx, idProgetto, idFase);
        // The version is compared ordinally against the rows just locked, so a change made since
        // the editor was opened is caught before anything is deleted.
        if (expectedVersion != null && !string.Equals(expectedVersion, RiesamiWriteRepository.VersionOf(existing), StringComparison.Ordinal))
        {
            throw ApiException.Conflict("La check list della fase è stata modificata da un altro utente dopo che è stata aperta: ricarica la scheda.");
        }

        var byRiga = existing.ToDictionary(r => Cols.IntOr(r, "ID_RIGA_RIESAME"));
        // Only positive ids refer to stored rows. For example, stored ids {5,7} and input ids
        // {7,null} delete 5, update 7 as number 1 and insert the new row as number 2.
        var kept = rows.Where(r => r.IdRigaRiesame is > 0).Select(r => r.IdRigaRiesame!.Value).ToHashSet();
        foreach (var id in byRiga.Keys.Where(id => !kept.Contains(id)).ToList())
        {
            _repo.DeleteRiesame(conn, tx, id);
        }

        var positive = 0;
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            var nro = i + 1; // renumber riga-based
            if (row.IdTipoEsito != null)
            {
                positive++;
            }

            var v = new RiesameValues(row.Riferimenti, row.DescrDomanda, row.IdTipoEsito, row.Note);
            if (row.IdRigaRiesame is > 0)
            {
                // An id missing from the locked rows, or an update given the locked record that
                // affects zero rows, means another user changed the list.
                if (byRiga.TryGetValue(row.IdRigaRiesame.Value, out var rec)
                    && _repo.UpdateRiesame(conn, tx, row.IdRigaRiesame.Value, nro, v, rec) != 0)
                {
                    continue;
                }

                throw ApiException.Conflict("Record modificato da un altro utente");
            }

            // Each new row gets a fresh id from NextId before it is inserted.
            _repo.InsertRiesame(conn, tx, _repo.NextId(conn, tx, "PRGN_ID_RIGA_RIESAME"), idProgetto, idFase, nro, v);
        }

        // Commit happens only after every delete, write and status update has succeeded.
        _repo.UpdateFaseRiesame(conn, tx, idFase, RiesameStatus.Derive(rows.Count, positive));
        tx.Commit();
    }

    /// <summary>
    /// The first message is for a row deleted by someone else, the second for a modified row;
    /// SaveDelta also uses Modified when a full update affects zero rows.
    /// </summary>
    public static readonly ReconcileConflictMessages DeltaConflict = new(
        "Una riga della check list della fase è stata eliminata da un altro utente: ricarica la check list.",
        "La check list della fase è stata modificata da un altro utente: ricarica la check list.");

    /// <summary>Delta save: merge on top of current DB state via shared <see cref="KnownRowsReconcile"/>.
    /// Rows unknown to the client are preserved; rows planned for full update are rewritten, other known rows only get their
    /// number updated; numbers are recomputed after the merge and the stato is derived from the merged set.</summary>
    /// <returns>The derived stato of the phase review.</returns>
    public virtual char SaveDelta(int idProgetto, int idFase, RiesamiSaveInput input)
    {
        var rows = input.Rows ?? new List<RiesameInputRow>();
        using var conn = _repo.OpenConnection();
        using var tx = conn.BeginTransaction();
        var fase = _repo.LoadFase(conn, tx, idFase);
        if (fase == null || fase.IdProgetto != idProgetto)
        {
            throw ApiException.NotFound("Fase non trovata");
        }

        Validate(rows, fase);
        var current = _repo.LoadRiesamiForUpdate(conn, tx, idProgetto, idFase);
        var byRiga = current.ToDictionary(r => Cols.IntOr(r, "ID_RIGA_RIESAME"));
        // Missing input ids are passed as 0. Each locked row becomes a VersionedRow carrying its
        // token, and the plan returns the rows to delete and the rows to rewrite in full.
        var plan = KnownRowsReconcile.Plan(
            rows.Select(r => r.IdRigaRiesame ?? 0),
            input.Known ?? new List<KnownRow>(),
            byRiga.ToDictionary(kv => kv.Key, kv => new VersionedRow(kv.Key, RiesamiWriteRepository.TokenOf(kv.Value), true, 0)),
            DeltaConflict);
        // Tracks the outcome of every stored row that survives, so the status also counts rows the
        // client never sent.
        var tipoByRiga = byRiga.ToDictionary(kv => kv.Key, kv => Cols.Integer(kv.Value, "ID_TIPO_ESITO"));

        foreach (var idRiga in plan.Deletes)
        {
            _repo.DeleteRiesame(conn, tx, idRiga);
            tipoByRiga.Remove(idRiga);
        }

        // Inserted rows have no entry in tipoByRiga, so their outcomes are collected here.
        var inserted = new List<int?>();
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            var v = new RiesameValues(row.Riferimenti, row.DescrDomanda, row.IdTipoEsito, row.Note);
            if (!(row.IdRigaRiesame is { } idRiga and > 0))
            {
                _repo.InsertRiesame(conn, tx, _repo.NextId(conn, tx, "PRGN_ID_RIGA_RIESAME"), idProgetto, idFase, i + 1, v);
                inserted.Add(row.IdTipoEsito);
                continue;
            }

            if (plan.FullUpdates.Contains(idRiga))
            {
                if (_repo.UpdateRiesame(conn, tx, idRiga, i + 1, v, byRiga[idRiga]) == 0)
                {
                    throw ApiException.Conflict(DeltaConflict.Modified);
                }

                tipoByRiga[idRiga] = row.IdTipoEsito;
            }
            else if (byRiga.ContainsKey(idRiga))
            {
                _repo.UpdateRiesameNro(conn, tx, idRiga, i + 1);
            }
        }

        // Runs after all inserts and number updates, so it works on the merged set, including
        // preserved rows the client did not send.
        _repo.RenumberRiesami(conn, tx, idProgetto, idFase);
        var all = tipoByRiga.Values.Concat(inserted).ToList();
        // For example, surviving outcomes {2,null,4} plus one inserted row with a null outcome
        // give Derive(4, 2).
        char stato = RiesameStatus.Derive(all.Count, all.Count(e => e != null));
        _repo.UpdateFaseRiesame(conn, tx, idFase, stato);
        tx.Commit();
        return stato;
    }

    /// <summary>Riga senza descrizione della domanda, campi oltre la lunghezza massima.</summary>
    private static void Validate(List<RiesameInputRow> rows, RiesameFaseRow fase)
    {
        // Errors from all rows are collected before throwing, so one response reports every
        // problem; the first tuple item names the field.
        var errori = new List<(string, string)>();
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            var nro = i + 1;
            // Whitespace-only text counts as a missing question.
            if (string.IsNullOrWhiteSpace(row.DescrDomanda))
            {
                errori.Add(("descrDomanda", string.Format(System.Globalization.CultureInfo.InvariantCulture, ChecklistError1, nro, fase.CodFase)));
            }

            if (row.Riferimenti != null && row.Riferimenti.Length > RiferimentiMaxLen)
            {
                errori.Add(("riferimenti", string.Format(System.Globalization.CultureInfo.InvariantCulture, ChecklistErrorTooLong, nro, fase.CodFase, RiferimentiMaxLen, "Riferimenti")));
            }

            if (row.Note != null && row.Note.Length > NoteMaxLen)
            {
                errori.Add(("note", string.Format(System.Globalization.CultureInfo.InvariantCulture, ChecklistErrorTooLong, nro, fase.CodFase, NoteMaxLen, "Note")));
            }
        }

        if (errori.Count > 0)
        {
            throw ApiException.ValidationMany(errori);
        }
    }
}
