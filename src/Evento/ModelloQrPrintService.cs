using System.IO;
using Syrilio.Clifor;
using Syrilio.Common;
using Syrilio.Company;
using Syrilio.Printing;

namespace Syrilio.Evento;

/// <summary>
/// Modelli disponibili via QR Code, raggruppati per classe, pronti per la stampa.
/// Riuso dei dati già calcolati dal frontend + riverifica lato server (RBAC e link):
/// nessuna generazione di PNG qui (restano nel browser per efficienza).
/// </summary>
public sealed class ModelloQrPrintService(EventoRepository repo, CompanyRepository company)
{
    /// <summary>
    /// Upper bound on one print request; a larger selection is rejected before any lookup or
    /// rendering.
    /// </summary>
    private const int MaxItems = 500;

    /// <summary>Elenco leggero per la selezione lato client; il link è la stessa stringa
    /// usata in "Collega revisione" e nei QR del form, costruita lato server.</summary>
    public List<ModelloQrItem> List(string? baseUrl, int userId, bool adminEventi, int? idClasse)
    {
        // Rows come already filtered by user access and class; a null idClasse means every class.
        var rows = repo.FindModelliWithWebLink(userId, adminEventi, idClasse);
        // Rows whose info content has no custom slug cannot form a wizard link, so they are
        // dropped from the list.
        return rows.Select(r => new { r, slug = UrlTokenInfoContent.Parse(r.InfoContent).CustomSlug })
            .Where(x => !string.IsNullOrWhiteSpace(x.slug))
            .Select(x => new ModelloQrItem(x.r.Id, x.r.Descr, x.r.IdClasse, x.r.DescrClasse,
                UrlTokenLinks.Wizard(baseUrl, x.slug)))
            .ToList();
    }

    /// <summary>format: "pdf" | "docx".</summary>
    public GeneratedPrint Render(string? format, string? baseUrl, int userId,
        bool adminEventi, IReadOnlyList<QrPrintItemInput> items)
    {
        // Null or padded input is normalised, so " PDF " is accepted as "pdf".
        format = (format ?? "").Trim().ToLowerInvariant();
        if (format != "pdf" && format != "docx")
            throw ApiException.Validation("format", "Formato di stampa non valido.");
        if (items is null || items.Count == 0)
            throw ApiException.Validation("items", "Seleziona almeno un modello.");
        if (items.Count > MaxItems)
            throw ApiException.Validation("items", $"Troppi modelli selezionati (massimo {MaxItems}).");

        // Stessa portata del caricamento lato client: scarta ciò che non compete
        // all'utente (id sconosciuto o non più visibile).
        var byId = List(baseUrl, userId, adminEventi, null).ToDictionary(m => m.Id);
        // Duplicate ids in the input are kept and printed twice; the link and description always
        // come from the server row, never from the client.
        var selected = items.Where(i => byId.ContainsKey(i.Id))
            .Select(i => (m: byId[i.Id], png: DecodePng(i.QrPng))).ToList();
        // Fails only when every submitted id was discarded, so a partly stale selection still
        // prints.
        if (selected.Count == 0)
            throw ApiException.Validation("items", "Nessun modello valido selezionato.");

        var info = company.GetInfo();
        var doc = BuildDoc(info.Name, company.GetPrintLogo(), selected);
        // The file name is derived from the selected classes and stripped of characters invalid in
        // file names.
        var fileBase = SafeFileName(FileTitle(selected));
        return format == "docx"
            ? new GeneratedPrint(ModelloQrPrintRenderer.Docx(doc), fileBase + ".docx",
                "application/vnd.openxmlformats-officedocument.wordprocessingml.document")
            : new GeneratedPrint(ModelloQrPrintRenderer.Pdf(doc), fileBase + ".pdf", "application/pdf");
    }

    /// <summary>Raggruppa i modelli per classe (ordine alfabetico case-insensitive,
    /// allineato al frontend) e, dentro ogni classe, per descrizione.</summary>
    internal static QrPrintDoc BuildDoc(string? company, byte[]? logo,
        IReadOnlyList<(ModelloQrItem m, byte[] png)> selected)
    {
        // Grouping is by class id, but the heading uses the first entry's class description; a
        // null class id forms its own group.
        var groups = selected.GroupBy(s => s.m.IdClasse)
            .Select(g => new
            {
                class_ = g.First().m.DescrClasse,
                entries = g.OrderBy(s => s.m.Descr ?? "", StringComparer.OrdinalIgnoreCase)
                    .Select(s => new QrPrintEntry(s.m.Descr ?? $"Modello {s.m.Id}", s.m.Link, s.png))
            })
            .OrderBy(g => g.class_ ?? "", StringComparer.OrdinalIgnoreCase)
            .Select(g => new QrPrintGroup(g.class_ ?? "Senza classe", g.entries.ToList()))
            .ToList();
        // The title is fixed; the company name and logo may be null.
        return new QrPrintDoc("Modelli evento — QR Code", company, logo, groups);
    }

    /// <summary>
    /// Accepts either a data URL or bare base64; empty or malformed input yields null instead of an
    /// error, so one bad image does not fail the whole print.
    /// </summary>
    internal static byte[]? DecodePng(string? qrPng)
    {
        if (string.IsNullOrWhiteSpace(qrPng)) return null;
        // For a data URL only the part after the first comma is decoded, e.g.
        // "data:image/png;base64,AAAA" gives "AAAA".
        var payload = qrPng.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
            && qrPng.IndexOf(',') is var i && i >= 0
            ? qrPng[(i + 1)..] : qrPng;
        try { return Convert.FromBase64String(payload.Trim()); }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// A class-specific title is used only when exactly one non-blank class description is present;
    /// otherwise the title is generic.
    /// </summary>
    private static string FileTitle(IReadOnlyList<(ModelloQrItem m, byte[] png)> selected)
    {
        var classes = selected.Select(s => s.m.DescrClasse).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().ToList();
        return classes.Count == 1 ? "QR Code modelli - " + classes[0] : "QR Code modelli evento";
    }

    private static string SafeFileName(string value)
        => new(value.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
}
