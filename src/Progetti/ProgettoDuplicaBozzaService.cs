/*
 * Saves a wizard-edited duplicate of an existing project as a draft. Save normalizes and validates
 * the header first, then within one transaction copies the source through
 * ProgettoDuplicationService, overwrites the copy's header, syncs its default phase, ensures the
 * responsabile interface row and writes any CDATA values. It commits and returns the new id only
 * after all of these steps succeed.
 */
using Syrilio.Cdata;
using Syrilio.Common;

namespace Syrilio.Progetti;

/// Duplica progetto as a bozza: full copy via ProgettoDuplicationService, then the
/// edited header, default fase sync, responsabile interface rows and CDATA values
/// are written on the copy in the same transaction.
public class ProgettoDuplicaBozzaService
{
    private readonly ProgettoDuplicationRepository _dup;
    private readonly ProgettoDuplicationService _copy;
    private readonly ProgettiWriteRepository _repo;
    private readonly CdataRepository _cdata;
    private readonly CdataWriteService _cdataWrite;
    private readonly ProgettoHeaderSideEffectsRepository _sideEffects;
    private readonly FasiStructuralOpsRepository _fasi;

    public ProgettoDuplicaBozzaService(
        ProgettoDuplicationRepository dup,
        ProgettoDuplicationService copy,
        ProgettiWriteRepository repo,
        CdataRepository cdata,
        CdataWriteService cdataWrite,
        ProgettoHeaderSideEffectsRepository sideEffects,
        FasiStructuralOpsRepository fasi)
    {
        _dup = dup; _copy = copy; _repo = repo; _cdata = cdata;
        _cdataWrite = cdataWrite; _sideEffects = sideEffects; _fasi = fasi;
    }

    public virtual int Save(
        int sourceId,
        ProgettoHeaderForm form,
        IReadOnlyList<CdataValueIn> cdata,
        int userId,
        bool datiP)
    {
        // Midnight normalize.
        var raw = form with
        {
            DataInizioPrev = form.DataInizioPrev?.Date,
            DataFinePrev = form.DataFinePrev?.Date,
            DataInizio = form.DataInizio?.Date,
            DataFine = form.DataFine?.Date,
        };
        // The auto-fix works on the midnight-normalized form, while raw keeps the dates as entered
        // apart from the time, for SyncDefaultFase below.
        form = ProgettoHeaderRules.ApplyDataInizioPrevAutoFix(raw);
        // Type flags are read only when a tipo is set; otherwise validation and the close check
        // receive null, and open phases are then ignored.
        var tipo = form.IdTipoProgetto is { } ti ? _repo.TipoFlags(ti) : null;
        ProgettoHeaderRules.Validate(form, tipo);
        // CDATA optional on the wizard.
        var editable = cdata.Count > 0
            ? _cdata.EditableFieldIdsForDraft(38, form.IdTipoProgetto!.Value, userId, datiP)
            : new HashSet<int>();
        // Editable CDATA field ids are fetched before this point and only when values were sent.
        // If any step below throws, the transaction is disposed uncommitted and no partial copy
        // remains.
        using var conn = _dup.OpenConnection();
        using var tx = conn.BeginTransaction();
        // The callback receives the copied source and runs the close rules on the edited form;
        // open phases in the copy count only when the tipo has VisFasi set.
        var newId = _copy.CopyInto(
            conn,
            tx,
            sourceId,
            form.IdResponsabile!.Value,
            form.DataInizio!.Value,
            source => ProgettoHeaderRules.CheckClose(form, null, (tipo?.VisFasi ?? false) && ProgettoDuplicationPlan.CopyHasOpenFasi(source)));
        _dup.ApplyHeader(
            conn,
            tx,
            newId,
            form,
            NoteHtml.Wrap(form.NoteBodyHtml),
            NoteHtml.ToPlainText(form.NoteBodyHtml));
        // Gets the raw dates, not the auto-fixed DataInizioPrev used for the header.
        _sideEffects.SyncDefaultFase(
            conn,
            tx,
            newId,
            raw.DataInizioPrev,
            raw.DataFinePrev,
            raw.DataInizio,
            raw.DataFine);
        _fasi.EnsureResponsabileInterfaccia(conn, tx, newId);
        // The editable set computed before the transaction is passed along, and values are saved
        // under module 38 as non-model data for the new id.
        if (cdata.Count > 0)
            _cdataWrite.Save(38, newId, cdata, editable, userId, conn, tx, isModello: false);
        tx.Commit();
        return newId;
    }
}
