/*
 * Exports selected event templates as a PDF or Word file that pairs each template's wizard link
 * with a QR image sent by the client. List reads the templates from the repository, parses each
 * row's link info and keeps only those with a non-blank custom slug. Render validates the request
 * and matches the client's items to that list by id, so links always come from the server-side
 * list. It then decodes each PNG and passes a document model to the renderer. BuildDoc splits the
 * selection into an anonymous section and a non-anonymous section, each grouped by class, and the
 * file name names the class only when exactly one is present.
 */
using Syrilio.Clifor;
using Syrilio.Common;
using Syrilio.Company;
using Syrilio.Printing;

namespace Syrilio.Evento;

/// <summary>Richiesta di stampa dei QR Code: formato ("pdf"/"docx") e voci selezionate.</summary>
public sealed record QrPrintRequest(string Format, List<QrPrintItemInput> Items);

/// <summary>Esportazione dei modelli selezionati in PDF/Docx con QR Code: per
/// ogni modello, il link del wizard evento (token), diviso per gruppo (anonimi / Syrilio).</summary>
public sealed class ModelloQrPrintService
{
    /// <summary>
    /// The count is checked before any id lookup, so 501 items are rejected even if most ids are
    /// unknown.
    /// </summary>
    private const int MaxItems = 500;

    private readonly EventoRepository _repo;
    private readonly CompanyRepository _company;

    public ModelloQrPrintService(EventoRepository repo, CompanyRepository company)
    {
        _repo = repo;
        _company = company;
    }

    /// <summary>Modelli esportabili: quelli restituiti da FindModelliWithWebLink (eventualmente
    /// filtrati per classe) con uno slug personalizzato valorizzato (senza slug non esiste
    /// il link del wizard).</summary>
    public List<ModelloQrItem> List(string baseUrl, int userId, bool adminEventi, int? idClasse)
        => _repo.FindModelliWithWebLink(userId, adminEventi, idClasse)
            .Select(r => new { Row = r, Url = UrlTokenInfoContent.Parse(r.InfoContent) })
            .Where(x => !string.IsNullOrWhiteSpace(x.Url.CustomSlug))
            .Select(x => new ModelloQrItem(
                x.Row.Id, x.Row.Descr, x.Row.IdClasse, x.Row.DescrClasse,
                UrlTokenLinks.Wizard(baseUrl, x.Url.CustomSlug),
                x.Url.AnonymousLogin))
            .ToList();

    public GeneratedPrint Render(string format, string baseUrl, int userId, bool adminEventi,
        IReadOnlyList<QrPrintItemInput> items)
    {
        // A null format becomes empty and " PDF " becomes "pdf", so only the two accepted values
        // pass, in any case or spacing.
        format = (format ?? "").Trim().ToLowerInvariant();
        if (format is not ("pdf" or "docx"))
            throw ApiException.Validation("format", "Formato di stampa non valido.");
        if (items == null || items.Count == 0)
            throw ApiException.Validation("items", "Seleziona almeno un modello.");
        if (items.Count > MaxItems)
            throw ApiException.Validation("items", $"Troppi modelli selezionati (massimo {MaxItems}).");

        // Le voci richieste sono unite all'elenco reale: dal client arriva solo la PNG
        // del QR, il link viene sempre preso dall'elenco dei modelli.
        var byId = List(baseUrl, userId, adminEventi, null).ToDictionary(m => m.Id);
        // Ids missing from the user's list (built with no class filter) are dropped silently, and
        // repeated ids are kept, giving repeated entries.
        var selected = items.Where(i => byId.ContainsKey(i.Id))
            .Select(i => (Modello: byId[i.Id], Png: DecodePng(i.QrPng))).ToList();
        // Fails only when none of the requested ids matched; partial matches go through.
        if (selected.Count == 0)
            throw ApiException.Validation("items", "Nessun modello valido selezionato.");

        // Company name and print logo are read again on every call.
        var doc = BuildDoc(_company.GetInfo().Name, _company.GetPrintLogo(), selected);
        // Class descriptions can contain characters a file name cannot hold, so the title is
        // sanitised after it is built.
        var fileBase = SafeFileName(FileTitle(selected));
        return format == "docx"
            ? new GeneratedPrint(ModelloQrPrintRenderer.Docx(doc), fileBase + ".docx",
                "application/vnd.openxmlformats-officedocument.wordprocessingml.document")
            : new GeneratedPrint(ModelloQrPrintRenderer.Pdf(doc), fileBase + ".pdf", "application/pdf");
    }

    internal static QrPrintDoc BuildDoc(string company, byte[] logo,
        IReadOnlyList<(ModelloQrItem Modello, byte[] Png)> selected)
    {
        // Section returns null for an audience with no templates, and OfType drops those nulls, so
        // an all-anonymous selection yields a single section.
        var sections = new[]
        {
            Section("QR code e link - Modelli per utenti anonimi", true, selected),
            Section("QR code e link - Modelli per utenti Syrilio", false, selected),
        }.OfType<QrPrintSection>().ToList();

        return new QrPrintDoc("Modelli evento — QR Code", company, logo, sections);
    }

    /// <summary>Decodifica un data-URL PNG ("data:image/png;base64,...") o base64 puro
    /// in byte PNG; null se non valido (le voci prive di immagine non vengono escluse).</summary>
    internal static byte[] DecodePng(string? qrPng)
    {
        if (string.IsNullOrWhiteSpace(qrPng)) return null;
        var i = qrPng.IndexOf(',');
        // Text is cut at the first comma only when it starts with "data:". Any other text is taken
        // whole as base64.
        var b64 = qrPng.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && i >= 0
            ? qrPng[(i + 1)..] : qrPng;
        // Bad base64 yields null instead of an error, and the entry still goes into the document
        // without an image.
        try { return Convert.FromBase64String(b64.Trim()); }
        catch (FormatException) { return null; }
    }

    private static string FileTitle(IReadOnlyList<(ModelloQrItem Modello, byte[] Png)> selected)
    {
        // Blank class names are ignored, and Distinct is case-sensitive. So "Corsi" and "corsi"
        // count as two classes and give the generic title.
        var gruppi = selected.Select(s => s.Modello.DescrClasse).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().ToList();
        if (gruppi.Count == 1) return "QR Code modelli - " + gruppi[0];
        return "QR Code modelli evento";
    }

    /// <summary>
    /// Each invalid character is replaced one-for-one, for example "A/B" becomes "A_B"; the invalid
    /// set comes from Path and depends on the platform.
    /// </summary>
    private static string SafeFileName(string value)
        => new string(value.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());

    /// <summary>One report section: the selected templates of one audience, grouped by class
    /// and ordered by description. Null when no template belongs to this audience.</summary>
    private static QrPrintSection? Section(string title, bool anonymous,
        IReadOnlyList<(ModelloQrItem Modello, byte[] Png)> selected)
    {
        var jobs = selected.Where(s => s.Modello.Anonymous == anonymous).ToList();
        if (jobs.Count == 0) return null;
        // Groups key on IdClasse, and the label is taken from the first item. A null class
        // description sorts as empty, so it comes first, and it is printed as "Senza classe".
        // Entries with no description sort first and print as "Modello {id}".
        var groups = jobs.GroupBy(s => s.Modello.IdClasse)
            .Select(g => (Descr: g.First().Modello.DescrClasse, Items: g))
            .OrderBy(g => g.Descr ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .Select(g => new QrPrintGroup(g.Descr ?? "Senza classe", g.Items
                .OrderBy(s => s.Modello.Descr ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .Select(s => new QrPrintEntry(s.Modello.Descr ?? $"Modello {s.Modello.Id}", s.Modello.Link, s.Png))
                .ToList()))
            .ToList();
        return new QrPrintSection(title, groups);
    }
}
