namespace Syrilio.Documenti;

using Syrilio.Api.Documenti.OnlyOffice;
using Syrilio.Common;

/// <summary>
/// Duplica un allegato di una scheda: copia il blob in un nuovo allegato dello stesso gruppo,
/// solo se l'originale è modificabile. La copia generica vive in
/// <see cref="DocAltriFileWriteRepository"/>.
/// </summary>
public sealed class ComunicazioneDuplicaService
{
    private readonly DocumentiRepository _repo;
    private readonly DocAltriFileWriteRepository _write;
    private readonly AltriFileOnlyOfficeService _oo;

    public ComunicazioneDuplicaService(DocumentiRepository repo, DocAltriFileWriteRepository write,
        AltriFileOnlyOfficeService oo)
    {
        _repo = repo;
        _write = write;
        _oo = oo;
    }

    /// <summary>Record-value di ritorno del duplica: <see cref="IdFile"/> (id del nuovo allegato) + <see cref="Conversione"/> (esito conversione OnlyOffice).</summary>
    public sealed record Result(int IdFile, DocConversionResult Conversione);

    /// <summary>
    /// duplica il blob dell'allegato <paramref name="idFile"/> di <paramref name="module"/> in un
    /// nuovo allegato nello stesso gruppo (via <see cref="DocAltriFileWriteRepository.NewFileInGroupOf"/>).
    /// Validazione duplicabilità (<see cref="RequireDuplicabile"/> qui).
    /// Ritorna il nuovo allegato + l'esito della conversione OnlyOffice.
    /// </summary>
    public async Task<Result> DuplicaAsync(DocumentiModuleConfig module, int recordId, int idFile, int userId,
        CancellationToken ct)
    {
        DocBlob b = RequireDuplicabile(recordId > 0 ? _repo.Download(module, recordId, idFile) : null);
        int newId = _write.NewFileInGroupOf(module, recordId, idFile, ComunicazioneNaming.Copia(b.Descrizione, b.Ext), b.Ext, b.Bytes, userId);
        DocConversionResult c = await _oo.ConvertUploadedIfLegacyAsync(module, recordId, newId, userId, ct);
        return new Result(newId, c);
    }

    /// <summary>
    /// logica di dominio pura: "null" -> 404
    /// <c>NOT_FOUND</c> ("Documento non trovato"); "estensione non modificabile"
    /// (`OnlyOfficeFormats.IsEditable` falso) -> 400 <c>VALIDATION_ERROR</c> su <c>fileId</c>.
    /// Ritorna il blob invariato se duplicabile.
    /// </summary>
    public static DocBlob RequireDuplicabile(DocBlob? src)
    {
        if (src is null) throw ApiException.NotFound("Documento non trovato");
        if (!OnlyOfficeFormats.IsEditable(src.Ext))
            throw ApiException.Validation("fileId", "Si possono duplicare solo i documenti modificabili (testi, fogli di calcolo, presentazioni).");
        return src;
    }
}
