/*
 * Applies changes to the files attached to a record: adding a file, checking out, checking in,
 * undoing a check-out, deleting, and editing the description and group. Each operation on an
 * existing file first loads its metadata through Require, then checks permissions through
 * DocRules, then calls the repository. The repository write methods return a count of affected
 * rows. A count of zero is read as a state change since the metadata was loaded and is turned into
 * a conflict or forbidden error.
 */
using Syrilio.Common;

namespace Syrilio.Documenti;

/// <summary>
/// Operazioni di modifica sui documenti: nuovo file, estrai /
/// archivia / annulla, elimina, descrizione.
/// </summary>
public sealed class DocumentiWriteService
{
    private readonly DocAltriFileWriteRepository _repo;

    public DocumentiWriteService(DocAltriFileWriteRepository repo) => _repo = repo;

    // --- nuovo file --------------------------------------------------------

    public int NewFile(DocumentiModuleConfig m, int recordId, string fileName, byte[] bytes, int userId)
    {
        if (bytes is null || bytes.Length == 0)
            throw ApiException.Validation("file", "File mancante");

        // Path.GetExtension keeps the leading dot, so "report.docx" gives ".docx". A name without
        // an extension, or a null name, gives an empty string.
        var ext = Path.GetExtension(fileName ?? string.Empty); // .docx (con il punto)
        // The full file name, extension included, becomes the description; a blank name falls back
        // to "documento".
        var desc = string.IsNullOrWhiteSpace(fileName) ? "documento" : fileName!;
        return _repo.NewFile(m, recordId, desc, ext, bytes, userId);
    }

    // --- estrai / archivia / annulla ---------------------------------------

    public void Checkout(DocumentiModuleConfig m, int recordId, int idFile, int userId, bool canManageAny = true)
    {
        var meta = Require(m, recordId, idFile);
        RequireCanManage(meta, userId, canManageAny);

        // Gia' estratto da me -> OK idempotente
        if (meta.IdUtenteEstr == userId) return;

        // Reached only when the file is not already checked out by this user, so DocRules decides
        // whether another user's check-out blocks this one.
        if (!DocRules.CanCheckout(meta.IdUtenteEstr, userId))
            throw ApiException.Conflict("Il documento è già estratto in modifica da un altro utente");

        // Zero rows means the conditional update lost a race. The row is re-read so that a
        // concurrent check-out by this same user still succeeds; a missing row or any other holder
        // gives 409.
        if (_repo.SetCheckout(idFile, userId) == 0)
        {
            // Se nel frattempo un altro utente lo ha estratto, 409.
            var cur = _repo.LoadMeta(m, idFile);
            if (cur?.IdUtenteEstr != userId)
                throw ApiException.Conflict("Il documento è già estratto in modifica da un altro utente");
        }
    }

    public void Checkin(DocumentiModuleConfig m, int recordId, int idFile, byte[] bytes, int userId,
        string? uploadedExt = null)
    {
        if (bytes is null || bytes.Length == 0)
            throw ApiException.Validation("file", "File mancante");

        var meta = Require(m, recordId, idFile);
        if (!DocRules.CanCheckin(meta.IdUtenteEstr, userId))
            throw ApiException.Forbidden("Per archiviare devi aver estratto tu il documento");

        // Quando il client passa uploadedExt, quella estensione vince, normalizzata
        // nel formato gia' in uso sul record (con/senza punto).
        var ext = meta.Ext ?? "";
        if (!string.IsNullOrWhiteSpace(uploadedExt))
        {
            // Example: if the record has ".docx" and the upload is "pdf", the result is ".pdf". If
            // the record has "docx" and the upload is ".pdf", the result is "pdf". A null record
            // extension counts as having no dot.
            bool recordUsaPunto = (meta.Ext ?? "").TrimStart().StartsWith('.');
            var uploaded = uploadedExt!.TrimStart('.');
            ext = recordUsaPunto ? "." + uploaded : uploaded;
        }

        // The repository repeats the check-out condition, so losing it between the load and the
        // write gives the same forbidden error as the pre-check.
        if (_repo.Checkin(meta.IdDocFile, idFile, ext, bytes, userId) == 0)
            throw ApiException.Forbidden("Per archiviare devi aver estratto tu il documento");
    }

    public void UndoCheckout(DocumentiModuleConfig m, int recordId, int idFile, int userId, bool elevated, bool canManageAny = true)
    {
        var meta = Require(m, recordId, idFile);
        // The result of the manage-row check widens undo rights in the same way as elevated, both
        // here and in the repository call below.
        var isCreator = DocRules.CanManageRow(meta.IdCreatore, userId, canManageAny);
        if (!DocRules.CanUndo(meta.IdUtenteEstr, userId, elevated || isCreator))
            throw ApiException.Forbidden("Non puoi annullare questa estrazione");

        if (_repo.ClearCheckout(idFile, userId, elevated || isCreator) == 0)
            throw ApiException.Forbidden("Non puoi annullare questa estrazione");
    }

    // --- elimina -----------------------------------------------------------

    public void Delete(DocumentiModuleConfig m, int recordId, int idFile, int userId = 0, bool canManageAny = true)
    {
        var meta = Require(m, recordId, idFile);
        RequireCanManage(meta, userId, canManageAny);
        if (!DocRules.CanDelete(meta.IdUtenteEstr))
            throw ApiException.Conflict("Il documento è estratto in modifica e non può essere eliminato");

        // Zero rows means the file was checked out again after the check above.
        if (_repo.Delete(idFile, meta.IdDocFile) == 0)
            throw ApiException.Conflict("Il documento è estratto in modifica e non può essere eliminato");
    }

    /// <summary>
    /// Annulla l'estrazione (se presente) e cancella il documento.
    /// </summary>
    public void UndoAndDelete(DocumentiModuleConfig m, int recordId, int idFile, int userId, bool elevated, bool canManageAny = true)
    {
        var meta = Require(m, recordId, idFile);
        RequireCanManage(meta, userId, canManageAny);
        // The result of ClearCheckout is ignored; the Delete count below decides whether the
        // operation fails.
        if (meta.IdUtenteEstr is not null)
            _repo.ClearCheckout(idFile, userId, elevated || DocRules.CanManageRow(meta.IdCreatore, userId, canManageAny));
        if (_repo.Delete(idFile, meta.IdDocFile) == 0)
            throw ApiException.Conflict("Il documento non può essere eliminato: risulta di nuovo estratto in modifica");
    }

    // --- proprieta' del documento ------------------------------------------

    /// <summary>
    /// Rettifica "Descrizione" e "Gruppo" del documento. Non richiede
    /// l'estrazione.
    /// </summary>
    public void UpdateDescrizione(DocumentiModuleConfig m, int recordId, int idFile, string descrizione,
        string? gruppo, int userId, bool canManageAny = true)
    {
        // This validation runs before the lookup, so a blank description is rejected even for a
        // file that does not exist.
        if (string.IsNullOrWhiteSpace(descrizione))
            throw ApiException.Validation("descrizione", "Per alcuni documenti non è inserita la descrizione.");
        RequireCanManage(Require(m, recordId, idFile), userId, canManageAny);
        // Only the description is trimmed; gruppo is stored as given, null included.
        _repo.UpdateMetadata(m, idFile, descrizione.Trim(), gruppo, userId);
    }

    // --- helpers -----------------------------------------------------------

    private DocAltriFileMeta Require(DocumentiModuleConfig m, int recordId, int idFile)
    {
        var meta = _repo.LoadMeta(m, idFile)
            ?? throw ApiException.NotFound($"Documento {idFile} inesistente");
        // A file that belongs to another record gets the same not-found error as a missing one, so
        // the two cases cannot be told apart.
        if (meta.RecordId != recordId)
            throw ApiException.NotFound($"Documento {idFile} inesistente");
        return meta;
    }

    private static void RequireCanManage(DocAltriFileMeta meta, int userId, bool canManageAny)
    {
        if (!DocRules.CanManageRow(meta.IdCreatore, userId, canManageAny))
            throw ApiException.Forbidden("Solo il creatore del documento (o un amministratore) può eseguire questa operazione");
    }
}
