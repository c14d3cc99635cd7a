/*
 * Duplicates an editable attachment of a record as a new file in the same group. DuplicaAsync
 * loads the blob, and RequireDuplicabile rejects a missing or non-editable one. The write
 * repository then stores the same bytes under a copy name, and the new file goes through the
 * OnlyOffice conversion step. The result carries the new id and the conversion outcome.
 */
using Syrilio.Api.Documenti.OnlyOffice;
using Syrilio.Common;

namespace Syrilio.Documenti;

/// <summary>
/// Duplica un file di una comunicazione nello stesso documento/gruppo: stesso blob e stesso record di origine,
/// sempre come nuova versione (conserva il vecchio file).
/// </summary>
public sealed class ComunicazioneDuplicaService
{
    private readonly DocumentiRepository _repo;
    private readonly DocAltriFileWriteRepository _write;
    private readonly AltriFileOnlyOfficeService _oo;

    public ComunicazioneDuplicaService(DocumentiRepository repo, DocAltriFileWriteRepository write, AltriFileOnlyOfficeService oo)
    {
        _repo = repo;
        _write = write;
        _oo = oo;
    }

    public async Task<Result> DuplicaAsync(DocumentiModuleConfig module, int recordId, int idFile, int userId, CancellationToken ct)
    {
        // A recordId of zero or less skips the download and passes null, so the call ends in
        // NotFound.
        var b = RequireDuplicabile(recordId > 0 ? _repo.Download(module, recordId, idFile) : null);

        // Nuova versione dello stesso file (stesso record di origine), verso il gruppo d'origine.
        var newId = _write.NewFileInGroupOf(module, recordId, idFile, ComunicazioneNaming.Copia(b.Descrizione, b.Ext), b.Ext, b.Bytes, userId);

        // Conversion runs on the new id only, so the source file is left as it was.
        var conv = await _oo.ConvertUploadedIfLegacyAsync(module, recordId, newId, userId, ct);

        return new Result(newId, conv);
    }

    public static DocBlob RequireDuplicabile(DocBlob? src)
    {
        if (src == null)
            throw ApiException.NotFound("Documento non trovato");
        // Editability is decided by extension alone through OnlyOfficeFormats.
        if (!OnlyOfficeFormats.IsEditable(src.Ext))
            throw ApiException.Validation("fileId", "Si possono duplicare solo i documenti modificabili (testi, fogli di calcolo, presentazioni).");
        return src;
    }

    public sealed record Result(int IdFile, DocConversionResult Conversione);
}
