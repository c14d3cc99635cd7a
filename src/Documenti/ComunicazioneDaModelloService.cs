/*
 * Creates a record attachment from an archive template. It checks that the module supports
 * templates and that the record exists, copies the file resolved for the template into the
 * record's documents, converts it if it is in a legacy format and, for substitutable formats,
 * fills the template tags in the new copy. Reference choices come from the loader's candidates,
 * filtered by the user's Execute privilege per kord, with privileges cached for the duration of a
 * call. Tag values are built from the record's datasets, its own custom data and an environment
 * set, with memo fields reduced to plain text. The result reports the new file id, the conversion
 * outcome and one of "ok", "fallita" or "non-applicabile".
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Syrilio.Api.Documenti.OnlyOffice;
using Syrilio.Cdata;
using Syrilio.Common;
using Syrilio.Documenti.Archivio;
using Syrilio.Privilegi;
using Syrilio.Upgrade;

namespace Syrilio.Documenti;

/// <summary>
/// "Nuovo da modello" del <b>Documento della Comunicazione</b>. I riferimenti derivano dal record via
/// <see cref="ModelloTagDataLoader"/>. Il file viene creato duplicando
/// <see cref="DocArchivioRepository.ResolveCopySource"/>; se il formato è sostituibile se ne
/// <b>rimpiazzano i tag in memoria</b> sul file appena creato.
/// </summary>
public sealed class ComunicazioneDaModelloService
{
    private readonly DocArchivioRepository _archivio;
    private readonly DocAltriFileWriteRepository _write;
    private readonly AltriFileOnlyOfficeService _oo;
    private readonly ModelloTagDataLoader _loader;
    private readonly ModelloSubstitutionService _subst;
    private readonly CdataRepository _cdata;
    private readonly PrivilegiRepository _privs;
    private readonly IRtfToHtmlConverter _rtf;

    /// <summary>
    /// Detects HTML in memo values by matching, case-insensitively, one of the listed opening tags
    /// followed by a word boundary. For example, "&lt;P&gt;" and "&lt;h2 class" match, but
    /// "&lt;pre&gt;" does not. A match that exceeds the one-second timeout raises an exception,
    /// which MemoToText catches.
    /// </summary>
    private static readonly Regex HtmlTag = new(
        @"<(p|br|div|span|b|i|u|ul|ol|li|table|tr|td|font|strong|em|h\d)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled, TimeSpan.FromSeconds(1));

    public ComunicazioneDaModelloService(DocArchivioRepository archivio, DocAltriFileWriteRepository write,
        AltriFileOnlyOfficeService oo, ModelloTagDataLoader loader, ModelloSubstitutionService subst,
        CdataRepository cdata, PrivilegiRepository privs, IRtfToHtmlConverter rtf)
    {
        _archivio = archivio;
        _write = write;
        _oo = oo;
        _loader = loader;
        _subst = subst;
        _cdata = cdata;
        _privs = privs;
        _rtf = rtf;
    }

    /// <summary>Gruppi di scelta dei riferimenti, dai candidati leggibili dall'utente.</summary>
    public IReadOnlyList<ModelloRefChoiceGroup> ChoiceGroups(DocumentiModuleConfig module, int recordId, int userId)
    {
        RequireSupported(module);
        return ModelloRefSelection.ChoiceGroups(ReadableCandidates(module, recordId, Access(userId)));
    }

    private ModelloTagAccess Access(int userId)
    {
        // The cache lives as long as the returned access object, so that object reads a given
        // kord's privileges from the repository at most once.
        var cache = new Dictionary<int, Privilegi.Privilegi>();
        return new ModelloTagAccess(
            kord => Priv(cache, userId, kord).Execute,
            kord => Priv(cache, userId, kord).DatiP);
    }

    private Privilegi.Privilegi Priv(Dictionary<int, Privilegi.Privilegi> cache, int userId, int kord)
    {
        if (cache.TryGetValue(kord, out var privs)) return privs;
        // The assignment stores and returns the loaded privileges in one step.
        return cache[kord] = _privs.ForUserKordApp(userId, kord);
    }

    /// <summary>
    /// Candidates whose kord the user cannot read are dropped before choices are built or
    /// references resolved, so both entry points see the same set.
    /// </summary>
    private IReadOnlyList<ModelloRefCandidate> ReadableCandidates(DocumentiModuleConfig module, int recordId, ModelloTagAccess access)
        => _loader.Candidates(module.Origine, recordId).Where(c => access.CanRead(c.KordApp)).ToList();

    public async Task<Result> CreateAsync(DocumentiModuleConfig module, int recordId,
        Request req, int userId, bool isAdmin, bool canOpenObsolete, CancellationToken ct)
    {
        RequireSupported(module);
        // The record must already be saved, because the new file is attached to it by id.
        if (!_loader.RecordExists(module.Origine, recordId))
            throw ApiException.Validation("id", "Salva la scheda prima di creare un documento da modello.");

        var src = _archivio.ResolveCopySource(req.IdDocumento, userId, isAdmin, canOpenObsolete, fromModello: true);
        // Only the listed failure statuses stop the request; any other status continues to the
        // copy.
        switch (src.Status)
        {
            case DocCopySourceStatus.FilePubblico:
                throw ApiException.Validation("idDocumento", "Non è possibile effettuare questa operazione in quanto il modello che si sta utilizzando ha un file pubblico.");
            case DocCopySourceStatus.NonModello:
                throw ApiException.Validation("idDocumento", "Il documento selezionato non è un modello.");
            case DocCopySourceStatus.NessunaRevisioneValida:
                throw ApiException.Validation("idDocumento", "Il modello selezionato non ha una revisione approvata in vigore.");
            case DocCopySourceStatus.NessunFile:
                throw ApiException.Validation("idDocumento", "Il modello selezionato non ha un file da copiare.");
        }

        var access = Access(userId);
        ModelloUniqueRef unique;
        try
        {
            // Any ArgumentException from Resolve becomes a validation error on riferimenti,
            // carrying its message.
            unique = ModelloRefSelection.Resolve(ReadableCandidates(module, recordId, access), req.Riferimenti);
        }
        catch (ArgumentException ex)
        {
            throw ApiException.Validation("riferimenti", ex.Message);
        }

        // The copy is created, and converted if legacy, before any substitution, so it stays
        // attached even when the format is not substitutable or the substitution fails.
        var idFile = _write.NewFileInGroup(module, recordId, req.Gruppo, ComunicazioneNaming.Descrizione(src.DescrDocumento), src.ExtWithDot, src.Bytes, userId);
        var conversione = await _oo.ConvertUploadedIfLegacyAsync(module, recordId, idFile, userId, ct);

        // For example, ".ODT" becomes "odt", and a null extension becomes an empty string.
        var from = (src.ExtWithDot ?? "").TrimStart('.').ToLowerInvariant();
        if (!ModelloSubstitutionService.IsSubstitutable(from))
            return new Result(idFile, conversione, "non-applicabile");

        // The record's own custom data is read with the DatiP privilege of the module's origin,
        // not that of each candidate kord.
        var datasets = _loader.Load(module.Origine, recordId, unique, userId, access,
            OwnCdata(module.Origine, recordId, userId, access.HasDatiP(module.Origine)));
        // The environment uses local time and the new file id formatted in invariant culture.
        var env = _loader.LoadEnvironment(userId, DateTime.Now, idFile.ToString(CultureInfo.InvariantCulture));
        var values = ModelloTagResolver.Resolve(datasets, env, MemoToText);

        var ok = await _subst.SubstituteAsync(module, recordId, idFile, values, userId, ct);

        // Example: a .odt template substituted successfully with no conversion result gets an
        // odt-to-docx record carrying the template description, so the client learns that the
        // format changed; an existing successful conversion is kept as it is.
        if (ok && from != "docx")
        {
            // Sostituzione riuscita su un formato diverso da .docx: l'output risulta .docx.
            if (conversione is null || conversione.Fallita)
                conversione = new Api.Documenti.OnlyOffice.DocConversionResult(from, "docx", ComunicazioneNaming.Descrizione(src.DescrDocumento), false);
        }

        return new Result(idFile, conversione, ok ? "ok" : "fallita");
    }

    /// <summary>Dati aggiuntivi propri della scheda, in base al modulo di origine.</summary>
    private IReadOnlyList<CdataSection> OwnCdata(int kord, int recordId, int userId, bool hasDatiP) => kord switch
    {
        5  => _cdata.ForClifor(recordId, userId, hasDatiP),
        7  => _cdata.ForPersonale(recordId, userId, hasDatiP),
        6  => _cdata.ForFunzione(recordId, userId, hasDatiP),
        14 => _cdata.ForEvento(recordId, userId, hasDatiP),
        4  => _cdata.ForArticolo(recordId, userId, hasDatiP),
        38 => _cdata.ForProgetto(recordId, userId, hasDatiP),
        _ => _cdata.ForAltraAnagrafica(recordId, userId, hasDatiP),
    };

    // Memo: se RTF o HTML → testo semplice; altrimenti valore grezzo.
    private string MemoToText(string value)
    {
        // Null and empty values both become an empty string.
        if (string.IsNullOrEmpty(value)) return "";
        try
        {
            // RTF is tested first and converted to text by way of HTML; the HTML pattern is tried
            // only otherwise. Any failure in either path, including a regex timeout, falls back to
            // the raw value.
            if (_rtf.LooksLikeRtf(value))
                return NoteHtml.ToPlainText(_rtf.ToHtmlBody(value));
            if (HtmlTag.IsMatch(value))
                return NoteHtml.ToPlainText(value);
        }
        catch { /* se non è convertibile, resta il testo grezzo */ }
        return value;
    }

    private static void RequireSupported(DocumentiModuleConfig module)
    {
        // Both entry points call this, so an unsupported origin fails before any data is read.
        if (!ModelloTagDataLoader.Supports(module.Origine))
            throw ApiException.Validation("modulo", "\"Nuovo da modello\" non è disponibile per questo modulo.");
    }

    /// <summary>
    /// Riferimenti holds the reference choices passed to ModelloRefSelection.Resolve; Gruppo
    /// defaults to null.
    /// </summary>
    public sealed record Request(int IdDocumento, Dictionary<int, int> Riferimenti, string? Gruppo = null);
    public sealed record Result(int IdFile, Api.Documenti.OnlyOffice.DocConversionResult? Conversione, string Sostituzione);
}
