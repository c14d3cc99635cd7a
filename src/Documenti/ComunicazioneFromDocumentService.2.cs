namespace Syrilio.Documenti;

using Syrilio.Api.Documenti.OnlyOffice;
using Syrilio.Common;
using Syrilio.Documenti.Archivio;

/// <summary>
/// "Crea comunicazione" da un <b>documento dell'archivio</b>: copia il file di quel documento
/// come allegato della comunicazione nel gruppo indicato (descrizione/estensione/blob).
/// Risoluzione sorgente via <see cref="DocArchivioRepository.ResolveCopySource"/>. Dopo la scrittura
/// del nuovo file segue la conversione OnlyOffice.
/// </summary>
public sealed class ComunicazioneFromDocumentService
{
    private readonly DocArchivioRepository _archivio;
    private readonly DocAltriFileWriteRepository _write;
    private readonly AltriFileOnlyOfficeService _oo;

    public ComunicazioneFromDocumentService(DocArchivioRepository archivio,
        DocAltriFileWriteRepository write, AltriFileOnlyOfficeService oo)
    { _archivio = archivio; _write = write; _oo = oo; }

    /// <summary>Record-value di ritorno: <see cref="IdFile"/> (id del nuovo allegato) + <see cref="Conversione"/> (esito conversione OnlyOffice).</summary>
    public sealed record Result(int IdFile, DocConversionResult Conversione);

    /// <summary>Richiesta di creazione: documento sorgente + gruppo opzionale.</summary>
    public sealed record Request(int IdDocumento, string? Gruppo = null);

    /// <summary>
    /// crea un allegato della comunicazione <paramref name="recordId"/> (gruppo <paramref name="gruppo"/>)
    /// copiando il file del documento <paramref name="idDocumento"/>
    /// (risolto per permesso del chiamante <paramref name="userId"/>); 400 se la scheda non è salvata,
    /// se il documento non è disponibile o non ha file. Ritorna l'id del nuovo allegato
    /// + l'esito della conversione OnlyOffice.
    /// </summary>
    public async Task<Result> CreateFromDocumentAsync(DocumentiModuleConfig module, int recordId, int idDocumento,
        string gruppo, int userId, bool isAdmin, bool canOpenObsolete, CancellationToken ct)
    {
        if (recordId <= 0) throw ApiException.Validation("id", "Salva la scheda prima di creare un documento da un altro documento.");
        DocCopySource src = _archivio.ResolveCopySource(idDocumento, userId, isAdmin, canOpenObsolete, false);
        if (src.Status != DocCopySourceStatus.Ok || src.Bytes is null)
            throw ApiException.Validation("idDocumento", "Il documento selezionato non ha un file da copiare.");
        int newId = _write.NewFileInGroup(module, recordId, gruppo, ComunicazioneNaming.Descrizione(src.DescrDocumento), src.ExtWithDot, src.Bytes, userId);
        DocConversionResult conv = await _oo.ConvertUploadedIfLegacyAsync(module, recordId, newId, userId, ct);
        return new Result(newId, conv);
    }
}
