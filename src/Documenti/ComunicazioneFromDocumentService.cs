/*
 * Creates an attachment on a saved record from an archived document. The archive repository
 * resolves the source against the caller's rights, and its bytes become a new file in the
 * requested group. That file then goes through the OnlyOffice conversion step before its id and
 * the conversion outcome are returned.
 */
using Syrilio.Api.Documenti.OnlyOffice;
using Syrilio.Common;
using Syrilio.Documenti.Archivio;

namespace Syrilio.Documenti;

/// <summary>
/// Crea una nuova comunicazione come copia di un documento dell'archivio.
/// </summary>
public sealed class ComunicazioneFromDocumentService
{
    private readonly DocArchivioRepository _archivio;
    private readonly DocAltriFileWriteRepository _write;
    private readonly AltriFileOnlyOfficeService _oo;

    public ComunicazioneFromDocumentService(DocArchivioRepository archivio, DocAltriFileWriteRepository write, AltriFileOnlyOfficeService oo)
    {
        _archivio = archivio;
        _write = write;
        _oo = oo;
    }

    public async Task<Result> CreateFromDocumentAsync(
        DocumentiModuleConfig module,
        int recordId,
        int idDocumento,
        string? gruppo,
        int userId,
        bool isAdmin,
        bool canOpenObsolete,
        CancellationToken ct)
    {
        // A record with id zero or less has not been saved yet, so the call stops here before the
        // archive is touched.
        if (recordId <= 0)
            throw ApiException.Validation("id", "Salva la scheda prima di creare un documento da un altro documento.");

        // The user id, admin flag and obsolete-access flag let the resolver decide whether this
        // caller may copy the document; the last argument is fixed to false.
        var src = _archivio.ResolveCopySource(idDocumento, userId, isAdmin, canOpenObsolete, false);
        // Any status other than Ok, and also Ok with no bytes, becomes a validation error on
        // idDocumento rather than a not-found or forbidden reply.
        if (src.Status != DocCopySourceStatus.Ok || src.Bytes == null)
            throw ApiException.Validation("idDocumento", "Il documento selezionato non ha un file da copiare.");

        var idFile = _write.NewFileInGroup(
            module,
            recordId,
            gruppo,
            ComunicazioneNaming.Descrizione(src.DescrDocumento),
            src.ExtWithDot,
            src.Bytes!,
            userId);

        var conv = await _oo.ConvertUploadedIfLegacyAsync(module, recordId, idFile, userId, ct);
        return new Result(idFile, conv);
    }

    public sealed record Result(int IdFile, DocConversionResult Conversione);

    /// <summary>
    /// Gruppo is passed through unchanged, null included, to NewFileInGroup.
    /// </summary>
    public sealed record Request(int IdDocumento, string? Gruppo = null);
}
