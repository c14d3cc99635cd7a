/*
 * Turns a customer/supplier record into printable output and serves that record's photo over HTTP.
 * CliforDocxRenderer.Render selects sections from CliforPrintData by case-insensitive keys in the
 * print options, turns each into titled blocks of label/value fields, and passes the result to
 * RegistryPrintRenderer.Docx. A second private path writes WordprocessingML body XML directly
 * through the Heading, Line and Paragraph helpers. CliforFotoController handles GET, PUT and
 * DELETE for one record id. Each action checks a permission on CurrentUser before calling
 * CliforWriteRepository, and a repository result of zero affected rows becomes a not-found error.
 */
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Mime;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Syrilio.Auth;
using Syrilio.Collegamenti;
using Syrilio.Common;
using Syrilio.Documenti;
using Syrilio.Printing;
using Syrilio.Promemoria;
using Syrilio.Cdata;
using Syrilio.Collegati;
using Syrilio.Riferimenti;
using Syrilio.Contatti;

namespace Syrilio.Clifor;

/// <summary>
/// Stateless helpers; every call builds its output only from the options and data passed in.
/// </summary>
public static class CliforDocxRenderer
{
    /// <summary>
    /// RegistryData receives the normalized options, while Docx receives the options exactly as the
    /// caller passed them.
    /// </summary>
    public static byte[] Render(RecordPrintOptions options, CliforPrintData data)
        => RegistryPrintRenderer.Docx(options, RegistryData(options.Normalize(), data));

    private static RegistryPrintData RegistryData(RecordPrintOptions options, CliforPrintData data)
    {
        // A case-insensitive set, so "Anagrafica" and "anagrafica" both select the section and
        // repeated keys collapse.
        var sections = options.Sections.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var printSections = new List<RegistryPrintSection>();
        if (sections.Contains("anagrafica"))
        {
            // This block is added whenever the section is requested, even if every field is null.
            // The address is joined from its non-blank parts, so ("Via Roma 1", "", "Milano",
            // null, "IT") becomes "Via Roma 1 - Milano - IT". The note goes in as stored HTML, not
            // through Plain.
            var blocks = new List<RegistryPrintBlock>
            {
                P("", Ip("Tipo", data.Detail.Tipo), Ip("Codice", data.Detail.Codice), Ip("Stato", data.Detail.Stato),
                  Ip("Contatto principale", data.Detail.Contatto), Ip("Partita IVA", data.Detail.PartitaIva),
                  Ip("Codice fiscale", data.Detail.CodiceFiscale), Ip("Indirizzo", Join(data.Detail.Indirizzo,
                      data.Detail.Cap, data.Detail.Comune, data.Detail.Provincia, data.Detail.CodStato)),
                  Ip("Telefono", data.Detail.Telefono), Ip("Cellulare", data.Detail.Cellulare), Ip("Fax", data.Detail.Fax),
                  Ip("Email", data.Detail.Email), Ip("Sito web", data.Detail.Internet), Ip("Note", data.Detail.NoteBodyHtml))
            };
            // Each image found in the note HTML becomes its own block. Only the first block
            // carries the caption, so the images sit under a single heading.
            blocks.AddRange(PrintText.Images(data.Detail.NoteBodyHtml).Select((image, index) => new RegistryPrintBlock(
                index == 0 ? "Immagini nelle note" : "", Array.Empty<RegistryPrintField>(), image.Bytes, true)));
            printSections.Add(new RegistryPrintSection("anagrafica", "Anagrafica", blocks));
        }
        // The null-safe pattern skips a null or empty list. Each group becomes a block titled by
        // its name, and a field with no name is labelled "Dato".
        if (sections.Contains("dati-personalizzati") && data.CustomData is { Count: > 0 })
            printSections.Add(new RegistryPrintSection("dati-personalizzati", "Dati personalizzati",
                data.CustomData.Select(s => P(s.Name ?? "", s.Fields.Select(f => Ip(f.Name ?? "Dato", f.Value)).ToArray())).ToArray()));
        // Rendering of references is left to ReferencePrint.Section, which is called only when at
        // least one category exists.
        if (sections.Contains("riferimenti") && data.References is { Categories.Count: > 0 })
            printSections.Add(ReferencePrint.Section(data.References));
        // Reminders is read without a null check. The date cell joins the reformatted date and the
        // start time, giving for example "dd/MM/yyyy - 09:00", or just one of them if the other is
        // blank.
        if (sections.Contains("promemoria") && data.Reminders.Count > 0)
            printSections.Add(new RegistryPrintSection("promemoria", "Lista promemoria",
                data.Reminders.Select(p => P($"#{p.Numero} {p.Tipo}", Ip("Data", Join(Date(p.Data), p.OrarioInizio)),
                    Ip("Descrizione", p.Descrizione), Ip("Stato", p.Stato), Ip("Esecutore", p.Esecutore))).ToArray()));
        // The block title is "Cognome - Nome", falling back to "Contatto" when both are blank. The
        // two flags are printed as Italian words.
        if (sections.Contains("contatti") && data.Contacts.Count > 0)
            printSections.Add(new RegistryPrintSection("contatti", "Contatti",
                data.Contacts.Select(c => P(Join(c.Cognome, c.Nome) ?? "Contatto", Ip("Titolo", c.Titolo), Ip("Ruolo", c.Ruolo),
                    Ip("Telefono ufficio", c.Telefono), Ip("Telefono abitazione", c.TelAbitazione), Ip("Cellulare", c.Cellulare),
                    Ip("Fax", c.Fax), Ip("Email", c.Email), Ip("Stato", c.Attivo ? "Attivo" : "Non attivo"),
                    Ip("Assistente", c.Assistente ? "Sì" : "No"), Ip("Note", c.Note))).ToArray()));
        // The title tries the address description first, then the address type, then the fixed
        // word "Indirizzo".
        if (sections.Contains("indirizzi") && data.Addresses.Count > 0)
            printSections.Add(new RegistryPrintSection("indirizzi", "Indirizzi", data.Addresses.Select(a =>
                P(a.DescrIndirizzo ?? a.DescrTipoIndirizzo ?? "Indirizzo", Ip("Tipo", a.DescrTipoIndirizzo), Ip("Ragione sociale", a.RagioneSociale),
                    Ip("Indirizzo", a.Indirizzo), Ip("CAP", a.Cap), Ip("Comune", a.Comune), Ip("Provincia", a.CodProvincia),
                    Ip("Nazione", a.CodStato), Ip("Telefono", a.Telefono), Ip("Cellulare", a.Cellulare), Ip("Fax", a.Fax),
                    Ip("Email", a.EMail), Ip("Note", a.Note))).ToArray()));
        // Both kinds of document are collected into one list, so a single "Documenti" section
        // appears if either kind adds a block.
        var documents = new List<RegistryPrintBlock>();
        // Three things are needed: the section key, the IncludeLinkedDocuments flag and a
        // non-null, non-empty list. The revision number is formatted with the invariant culture.
        if (sections.Contains("documenti") && options.IncludeLinkedDocuments)
            if (data.LinkedDocuments is { Count: > 0 })
                documents.AddRange(data.LinkedDocuments.Select(d => P("Documento collegato",
                    Ip("Codice", d.Cod), Ip("Descrizione", d.Descr), Ip("Tipo", d.TipoDocumento),
                    Ip("Revisione", d.NroRevisione.ToString(CultureInfo.InvariantCulture)),
                    Ip("Data approvazione", Date(d.DataApprovazione)), Ip("Ubicazione", d.Ubicazione),
                    Ip("Note collegamento", d.Note), Ip("Note revisione", d.NoteRev))));
        // Communication documents have their own flag, IncludeCommunicationDocuments, and need a
        // non-empty Documents list.
        if (sections.Contains("documenti") && options.IncludeCommunicationDocuments && data.Documents.Count > 0)
            documents.AddRange(data.Documents.Select(d => P("Documento comunicazione",
                Ip("Descrizione", d.Descrizione), Ip("Estensione", d.Ext), Ip("Gruppo", d.Gruppo), Ip("Data", Date(d.DataCreazione)))));
        if (documents.Count > 0)
            printSections.Add(new RegistryPrintSection("documenti", "Documenti", documents));
        // Reference links and custom-data links share one section, which is dropped if neither
        // produces a row.
        if (sections.Contains("collegamenti"))
        {
            var links = new List<RegistryPrintBlock>();
            AddLinks(links, data.Links, Ip);
            AddLinks(links, data.CustomDataLinks, Ip);
            if (links.Count > 0)
                printSections.Add(new RegistryPrintSection("collegamenti", "Collegamenti", links));
        }
        // The project title is "code - description", falling back to "Progetto" when both are
        // blank.
        if (sections.Contains("progetti-collegati") && data.Projects is { Count: > 0 })
            printSections.Add(new RegistryPrintSection("progetti-collegati", "Progetti collegati",
                data.Projects.Select(p => P(Join(p.CodProgetto, p.DescrProgetto) ?? "Progetto", Ip("Tipo", p.DescrTipoProgetto),
                    Ip("Priorità", p.DescrPriorita), Ip("Responsabile", p.Responsabile), Ip("Articolo", p.DescrArticolo),
                    Ip("Data inizio", Date(p.DataInizio)), Ip("Fine prevista", Date(p.DataFinePrev)),
                    Ip("Data fine", Date(p.DataFine)))).ToArray()));
        // The document title falls back to a fixed label when the company name is null. The record
        // type is passed along as the subtitle argument.
        return new RegistryPrintData(data.Detail.RagioneSociale ?? "Scheda cliente/fornitore", data.Detail.Tipo,
            data.CompanyName, data.PrintLogo, printSections);
    }

    /// <summary>
    /// Each row of each group becomes one block titled with the group's RefTypeName, holding one
    /// field per column. A column missing from the row's values passes the default value to
    /// LinkValue.
    /// </summary>
    private static void AddLinks(List<RegistryPrintBlock> blocks, CollegamentiView? view, Func<string, string, RegistryPrintField> field)
    {
        if (view is null) return;
        blocks.AddRange(view.Gruppi.SelectMany(g => g.Rows.Select(r => P(g.RefTypeName,
            g.Columns.Select(c => field(c.Caption, RegistryPrintService.LinkValue(r.Values.GetValueOrDefault(c.Field), c.DataType))).ToArray()))));
    }

    /// <summary>
    /// Builds a complete document.xml string. The style name picks the title and accent colours,
    /// and any unknown style falls back to the default pair.
    /// </summary>
    private static string Document(RecordPrintOptions options, CliforPrintData data)
    {
        var sections = options.Sections.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var body = new StringBuilder();
        // The colours are six-digit RGB hex without '#', the form w:color expects.
        var (titleColor, accent) = options.Style switch
        {
            "midnight" => ("07162C", "27C4E8"),
            "aurora" => ("55235E", "F05A67"),
            _ => ("183153", "1F6FD6")
        };
        Paragraph(body, data.Detail.RagioneSociale ?? "Scheda cliente/fornitore", true, 32, titleColor);
        // The date and time come from DateTime.Now, the server's local clock.
        if (options.IncludeDateTime) Paragraph(body, "Syrilio - " + ItalianDate.ToItalianDateTime(DateTime.Now), size: 18);
        if (sections.Contains("anagrafica"))
        {
            Heading(body, "Anagrafica", accent);
            Line(body, "Codice", data.Detail.Codice);
            Line(body, "Tipo", data.Detail.Tipo);
            Line(body, "Stato", data.Detail.Stato);
            Line(body, "Codice fiscale", data.Detail.CodiceFiscale);
            Line(body, "Partita IVA", data.Detail.PartitaIva);
            Line(body, "Contatto principale", data.Detail.Contatto);
            Line(body, "Indirizzo", Join(data.Detail.Indirizzo, data.Detail.Cap, data.Detail.Comune, data.Detail.Provincia, data.Detail.CodStato));
            Line(body, "Telefono", data.Detail.Telefono);
            Line(body, "Cellulare", data.Detail.Cellulare);
            Line(body, "Fax", data.Detail.Fax);
            Line(body, "Email", data.Detail.Email);
            Line(body, "Internet", data.Detail.Internet);
            Line(body, "Note", Plain(data.Detail.NoteBodyHtml));
        }
        // Unlike the other sections here, this heading is written even when there are no
        // reminders.
        if (sections.Contains("promemoria"))
        {
            Heading(body, "Lista promemoria", accent);
            foreach (var p in data.Reminders)
            {
                Line(body, $"#{p.Numero} {p.Tipo}", $"{Date(p.Data)} {p.OrarioInizio} - {p.Descrizione} [{p.Stato}]");
                Line(body, "Esecutore", p.Esecutore);
            }
        }
        if (sections.Contains("contatti") && data.Contacts.Count > 0)
        {
            Heading(body, "Contatti", accent);
            foreach (var c in data.Contacts)
            {
                Heading(body, Join(c.Cognome, c.Nome) ?? "Contatto", titleColor);
                Line(body, "Titolo", c.Titolo);
                Line(body, "Ruolo", c.Ruolo);
                Line(body, "Telefono ufficio", c.Telefono);
                Line(body, "Telefono abitazione", c.TelAbitazione);
                Line(body, "Cellulare", c.Cellulare);
                Line(body, "Fax", c.Fax);
                Line(body, "Email", c.Email);
                Line(body, "Stato", c.Attivo ? "Attivo" : "Non attivo");
                Line(body, "Assistente", c.Assistente ? "Sì" : "No");
                Line(body, "Note", c.Note);
            }
        }
        if (sections.Contains("indirizzi") && data.Addresses.Count > 0)
        {
            Heading(body, "Indirizzi aggiuntivi", accent);
            foreach (var a in data.Addresses)
            {
                Heading(body, a.DescrIndirizzo ?? a.DescrTipoIndirizzo ?? "Indirizzo", titleColor);
                Line(body, "Tipo", a.DescrTipoIndirizzo);
                Line(body, "Ragione sociale", a.RagioneSociale);
                Line(body, "Indirizzo", a.Indirizzo);
                Line(body, "CAP", a.Cap);
                Line(body, "Comune", a.Comune);
                Line(body, "Provincia", a.CodProvincia);
                Line(body, "Nazione", a.CodStato);
                Line(body, "Telefono", a.Telefono);
                Line(body, "Cellulare", a.Cellulare);
                Line(body, "Fax", a.Fax);
                Line(body, "Email", a.EMail);
                Line(body, "Note", a.Note);
            }
        }
        if (sections.Contains("documenti") && options.IncludeLinkedDocuments)
            if (data.LinkedDocuments is { Count: > 0 })
            {
                Heading(body, "Documenti collegati", accent);
                foreach (var d in data.LinkedDocuments)
                {
                    // When code and description are both blank, the label falls back to the
                    // document id. The file extension is upper-cased.
                    Line(body, Join(d.Cod, d.Descr) ?? $"Documento #{d.IdDocumento}",
                        Join(d.TipoDocumento, $"Rev. {d.NroRevisione}", d.Ext?.ToUpperInvariant()));
                    Line(body, "Data approvazione", Date(d.DataApprovazione));
                    Line(body, "Ubicazione", d.Ubicazione);
                    Line(body, "Note collegamento", d.Note);
                    Line(body, "Note revisione", d.NoteRev);
                }
            }
        if (sections.Contains("documenti") && options.IncludeCommunicationDocuments && data.Documents.Count > 0)
        {
            Heading(body, "Documenti comunicazione", accent);
            foreach (var d in data.Documents)
                Line(body, d.Descrizione ?? $"Documento #{d.Id}", Join(d.Ext?.ToUpperInvariant(), d.Gruppo, Date(d.DataCreazione)));
        }
        if (sections.Contains("collegamenti"))
        {
            // A quick check on the group counts decides whether the top-level heading appears.
            // PrintLinks then checks each view again on its own.
            var hasLinks = (data.Links?.Gruppi.Count ?? 0) > 0 || (data.CustomDataLinks?.Gruppi.Count ?? 0) > 0;
            if (hasLinks)
            {
                Heading(body, "Collegamenti", accent);
                PrintLinks(body, "Riferimenti", data.Links, titleColor);
                PrintLinks(body, "Dati personalizzati", data.CustomDataLinks, titleColor);
            }
        }
        if (sections.Contains("progetti-collegati") && data.Projects is { Count: > 0 })
        {
            Heading(body, "Progetti collegati", accent);
            foreach (var p in data.Projects)
            {
                Heading(body, Join(p.CodProgetto, p.DescrProgetto) ?? $"Progetto #{p.IdProgetto}", titleColor);
                Line(body, "Tipo", p.DescrTipoProgetto);
                Line(body, "Priorità", p.DescrPriorita);
                Line(body, "Responsabile", p.Responsabile);
                Line(body, "Articolo", p.DescrArticolo);
                Line(body, "Data inizio", Date(p.DataInizio));
                Line(body, "Fine prevista", Date(p.DataFinePrev));
                Line(body, "Data fine", Date(p.DataFine));
            }
        }
        // Page sizes are in twentieths of a point: 11906 × 16838 is A4 portrait, and landscape
        // swaps them. The 1134 margins are 2 cm.
        var landscape = options.Orientation == "landscape";
        var pageWidth = landscape ? "16838" : "11906";
        var pageHeight = landscape ? "11906" : "16838";
        return "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
             + "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\">"
             + $"<w:body>{body}<w:sectPr><w:pgSz w:w=\"{pageWidth}\" w:h=\"{pageHeight}\"/><w:pgMar w:top=\"1134\" w:right=\"1134\" w:bottom=\"1134\" w:left=\"1134\"/></w:sectPr></w:body>"
             + "</w:document>";
    }

    /// <summary>
    /// w:sz is in half-points, so headings are 12 pt, the default body text is 10 pt and the title
    /// is 16 pt.
    /// </summary>
    private static void Heading(StringBuilder b, string text, string color) => Paragraph(b, text, true, 24, color);

    /// <summary>
    /// Writes the caption, then one heading per group, then one line per column for each row. Rows
    /// follow each other with no separator between them.
    /// </summary>
    private static void PrintLinks(StringBuilder body, string caption, CollegamentiView? view, string color)
    {
        if (view is not { Gruppi.Count: > 0 }) return;
        Heading(body, caption, color);
        foreach (var group in view.Gruppi)
        {
            Heading(body, group.RefTypeName, color);
            foreach (var r in group.Rows)
                foreach (var c in group.Columns)
                {
                    // If the field is missing, TryGetValue leaves value null, and LinkValue
                    // receives null.
                    r.Values.TryGetValue(c.Field, out var value);
                    Line(body, c.Caption, RegistryPrintService.LinkValue(value, c.DataType));
                }
        }
    }

    /// <summary>
    /// A null or whitespace value writes no paragraph at all, so empty fields leave no "Label:"
    /// lines behind.
    /// </summary>
    private static void Line(StringBuilder b, string label, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value)) Paragraph(b, label + ": " + Plain(value));
    }

    /// <summary>
    /// HtmlEncode escapes &amp;, &lt;, &gt; and quotes, which keeps arbitrary text valid inside the
    /// XML element. xml:space="preserve" stops Word from dropping leading and trailing spaces.
    /// </summary>
    private static void Paragraph(StringBuilder b, string text, bool bold = false, int size = 20, string? color = null)
        => b.Append("<w:p><w:r><w:rPr>").Append(bold ? "<w:b/>" : "")
          .Append(color is null ? "" : $"<w:color w:val=\"{color}\"/>")
          .Append($"<w:sz w:val=\"{size}\"/></w:rPr><w:t xml:space=\"preserve\">{System.Net.WebUtility.HtmlEncode(text)}</w:t></w:r></w:p>");

    /// <summary>
    /// Writes the entry as UTF-8 without a byte-order mark. Disposing the writer closes the entry
    /// stream.
    /// </summary>
    private static void Write(ZipArchive zip, string path, string content)
    {
        using var w = new StreamWriter(zip.CreateEntry(path).Open(), new UTF8Encoding(false));
        w.Write(content);
    }

    /// <summary>
    /// Tags are replaced with spaces before entities are decoded, so "a&lt;br&gt;b" becomes "a b".
    /// Text that was entity-encoded, such as "&amp;lt;b&amp;gt;", comes out as a literal
    /// "&lt;b&gt;". Line breaks become spaces, and a null input yields "".
    /// </summary>
    private static string Plain(string? value) => WebUtility.HtmlDecode(Regex.Replace(value ?? "", "<[^>]+>", " "))
        .Replace("\r", " ").Replace("\n", " ").Trim();

    /// <summary>
    /// Trims the non-blank parts and joins them with " - ", so (" Rossi ", null, "Mario") gives
    /// "Rossi - Mario". When every part is blank it returns null, which lets callers fall back with
    /// ??.
    /// </summary>
    private static string? Join(params string?[] values) => string.Join(" - ", values.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!.Trim())) is { Length: > 0 } s ? s : null;

    /// <summary>
    /// A value that parses under the invariant culture is shown as dd/MM/yyyy. An unparseable
    /// string is returned unchanged, and null stays null.
    /// </summary>
    private static string? Date(string? iso) => DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
        ? d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) : iso;
    /// <summary>
    /// Short factory used throughout the section lambdas; the value is kept as given, null
    /// included.
    /// </summary>
    internal static RegistryPrintField Ip(string label, string? value) => new(label, value);
    /// <summary>
    /// Builds a block with only a title and fields, with no image.
    /// </summary>
    internal static RegistryPrintBlock P(string title, params RegistryPrintField[] fields) => new(title, fields);
}

/// <summary>Foto identificativa dell'anagrafica, come colonna binaria a parte.</summary>
[ApiController, Route("api/clifor/{id:int}/foto"), ServiceFilter(typeof(RecordOpenFilter))]
public sealed class CliforFotoController : ControllerBase
{
    /// <summary>
    /// This 8 MiB limit is checked against the uploaded file's reported length. The 16 MiB
    /// RequestSizeLimit on Upload bounds the whole request body.
    /// </summary>
    private const long MaxFotoBytes = 8 * 1024 * 1024;
    private readonly CliforWriteRepository _repo;
    private readonly CurrentUser _current;

    public CliforFotoController(CliforWriteRepository repo, CurrentUser current)
    { _repo = repo; _current = current; }

    [HttpGet]
    public IActionResult Get(int id)
    {
        // The permission check runs before any repository access, so an unauthorized caller never
        // reaches the database.
        _current.RequireClifor(Perm.Execute);
        var bytes = _repo.LoadFoto(id);
        // Null and zero-length results are both answered as not found.
        return bytes is { Length: > 0 } ? ImageResponse.Send(this, bytes) : ImageResponse.NotFound(this);
    }

    [HttpPut, RequestSizeLimit(16 * 1024 * 1024)]
    public IActionResult Upload(int id, IFormFile? file)
    {
        _current.RequireClifor(Perm.Update);
        // A missing or zero-length file is rejected before any size check or read.
        if (file is null || file.Length == 0) throw ApiException.Validation("file", "File mancante");
        if (file.Length > MaxFotoBytes) throw ApiException.Validation("file", "File troppo grande (max 8 MB)");
        byte[] bytes;
        try
        {
            // The stream is pre-sized to the file length. The int cast cannot overflow, because
            // the length was already capped at 8 MiB.
            using var ms = new MemoryStream((int)file.Length);
            file.CopyTo(ms);
            bytes = ms.ToArray();
        }
        catch (IOException)
        {
            // Only IOException is turned into a validation error; any other exception propagates
            // unchanged.
            throw ApiException.Validation("file", "File non leggibile");
        }
        // SaveFoto returns the number of rows affected, and zero means no record has this id.
        if (_repo.SaveFoto(id, bytes) == 0) throw ApiException.NotFound($"Clifor {id} inesistente");
        return NoContent();
    }

    [HttpDelete]
    public IActionResult Remove(int id)
    {
        _current.RequireClifor(Perm.Update);
        // Same rule as Upload: zero cleared rows means the record does not exist, so the request
        // answers 404 instead of 204.
        if (_repo.ClearFoto(id) == 0) throw ApiException.NotFound($"Clifor {id} inesistente");
        return NoContent();
    }
}
