// Stand-in for the OnlyOffice Document Server (setting OnlyOffice:DocumentServerUrl) as this code calls it.
// It listens on loopback on a free port (Url) and answers:
//   GET  /healthcheck  "true" (the archive's capabilities probe).
//   POST /converter    (OnlyOfficeConverter, OnlyOfficeConvert.BuildRequest): downloads "url", converts
//                      "filetype" to "outputtype" and answers {"endConvert":true,"fileUrl":..,"percent":100}.
//                      Read: docx, xlsx, pptx, odt, txt, csv, htm/html (their text); written: pdf (text pages
//                      drawn with SkiaSharp), txt, docx. Binary legacy formats (doc, xls, ppt) are not read:
//                      like a failed conversion on the real server the answer is {"error":-3}.
//   POST /docbuilder   (OnlyOfficeBuilder): downloads the builder script at "url" and runs it with Jint:
//                      builder.OpenFile(url) / SaveFile(type, name) / CloseFile(), Api.GetDocument() and
//                      SearchAndReplace({searchString, replaceString, matchCase}) in the body, headers and
//                      footers of a docx (a vertical tab in the value is a line break). Drawing calls
//                      (images) are not run. Answers {"error":0,"end":true,"urls":{name:url}}.
//   GET  /files/...    the results, and whatever a test put there with Put (e.g. the backend's file URL).
// With a secret, /converter and /docbuilder take only a request signed with it (Authorization Bearer
// or "token" in the body, checked with OnlyOfficeJwt), else {"error":-8}. Editor callbacks: the real
// server posts {key,status,url[,token]} to the backend's callbackUrl after an edit; SaveAsync does that
// with the edited bytes served under /files.
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Jint;
using Jint.Native;
using SkiaSharp;
using Syrilio.Documenti.OnlyOffice;

namespace Syrilio.Stubs.OnlyOffice;

public sealed class OnlyOfficeStub : IDisposable
{
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private readonly HttpListener _listener = new();
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly Dictionary<string, byte[]> _files = new(StringComparer.Ordinal);
    private readonly string? _secret;

    public OnlyOfficeStub(string? secret = null)
    {
        _secret = string.IsNullOrEmpty(secret) ? null : secret;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Loop();
    }

    /// <summary>Base URL of the server, for OnlyOffice:DocumentServerUrl.</summary>
    public string Url { get; }

    /// <summary>Serves <paramref name="bytes"/> at Url + path (the query is ignored when matching) and returns that URL.</summary>
    public string Put(string path, byte[] bytes)
    {
        path = path.TrimStart('/');
        lock (_files) _files[path] = bytes;
        return Url + path;
    }

    /// <summary>
    /// The editor's save: serves the edited file and posts the callback body the backend reads
    /// (status 2 = ready for saving, 6 = forced save), signed when the stub has a secret.
    /// </summary>
    public async Task<string> SaveAsync(string callbackUrl, string key, byte[] edited, string ext, int status = 2)
    {
        var fileUrl = Put($"files/{Guid.NewGuid():N}/edited.{ext.TrimStart('.')}", edited);
        var body = new Dictionary<string, object?> { ["key"] = key, ["status"] = status, ["url"] = fileUrl };
        if (_secret != null) body["token"] = OnlyOfficeJwt.Sign(new Dictionary<string, object?>(body), _secret);
        using var resp = await _http.PostAsync(callbackUrl,
            new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
        return await resp.Content.ReadAsStringAsync();
    }

    private async Task Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => Handle(ctx));
        }
    }

    private async Task Handle(HttpListenerContext ctx)
    {
        try
        {
            var path = ctx.Request.Url!.AbsolutePath.TrimStart('/');
            if (ctx.Request.HttpMethod == "GET" && path == "healthcheck") { Reply(ctx, 200, "true", "text/plain"); return; }
            if (ctx.Request.HttpMethod == "GET")
            {
                byte[]? file;
                lock (_files) _files.TryGetValue(path, out file);
                if (file == null) { Reply(ctx, 404, "", "text/plain"); return; }
                Reply(ctx, 200, file, "application/octet-stream");
                return;
            }
            using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
            using var body = JsonDocument.Parse(await reader.ReadToEndAsync());
            var root = body.RootElement;
            if (path is not ("converter" or "docbuilder")) { Reply(ctx, 404, "", "text/plain"); return; }
            if (!Authorized(ctx.Request.Headers["Authorization"], root)) { Json(ctx, new { error = -8 }); return; }
            if (path == "converter") Json(ctx, await Convert(root));
            else Json(ctx, await Build(root));
        }
        catch (Exception ex)
        {
            try { Json(ctx, new { error = -1, message = ex.Message }); } catch { }
        }
    }

    private bool Authorized(string? header, JsonElement root)
    {
        if (_secret == null) return true;
        var token = header is not null && header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..]
            : root.TryGetProperty("token", out var t) ? t.GetString() : null;
        return OnlyOfficeJwt.TryDecode(token, _secret, out _);
    }

    // ---- converter ----

    private async Task<object> Convert(JsonElement req)
    {
        // Only filetype, outputtype, url and title are read here. The real converter also honours
        // options such as async, key, codePage, delimiter and password, and this stub ignores
        // them, so every reply is already final and txt or csv input is always decoded as UTF-8.
        var from = Str(req, "filetype").ToLowerInvariant();
        var to = Str(req, "outputtype").ToLowerInvariant();
        var source = await _http.GetByteArrayAsync(Str(req, "url"));
        var lines = ReadText(from, source);
        byte[]? output = lines == null ? null : to switch
        {
            "pdf" => Pdf(lines),
            "txt" => Encoding.UTF8.GetBytes(string.Join("\n", lines)),
            "docx" => Docx(lines),
            _ => null,
        };
        if (output == null) return new { error = -3 };
        var name = (string.IsNullOrWhiteSpace(Str(req, "title")) ? "output" : Path.GetFileNameWithoutExtension(Str(req, "title"))) + "." + to;
        var url = Put($"files/{Guid.NewGuid():N}/{Uri.EscapeDataString(name)}", output);
        return new { endConvert = true, fileUrl = url, fileType = to, percent = 100 };
    }

    private static List<string>? ReadText(string ext, byte[] data)
    {
        switch (ext)
        {
            case "txt" or "csv":
                return Encoding.UTF8.GetString(data).Replace("\r\n", "\n").Split('\n').ToList();
            case "htm" or "html":
                var html = Regex.Replace(Encoding.UTF8.GetString(data), @"<(br|/p|/div|/tr|/h\d)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
                return WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", "")).Replace("\r", "").Split('\n').ToList();
            case "docx":
                return Zip(data, "word/document.xml", x => x.Descendants(W + "p").Select(ParagraphText).ToList());
            case "odt":
                XNamespace text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
                return Zip(data, "content.xml", x => x.Descendants().Where(e => e.Name == text + "p" || e.Name == text + "h").Select(e => e.Value).ToList());
            case "pptx":
                XNamespace a = "http://schemas.openxmlformats.org/drawingml/2006/main";
                using (var zip = new ZipArchive(new MemoryStream(data)))
                    return zip.Entries.Where(e => Regex.IsMatch(e.FullName, @"^ppt/slides/slide\d+\.xml$"))
                        .OrderBy(e => int.Parse(Regex.Match(e.FullName, @"\d+").Value))
                        .SelectMany(e => Load(e).Descendants(a + "p").Select(p => string.Concat(p.Descendants(a + "t").Select(t => t.Value))))
                        .ToList();
            case "xlsx":
                return Sheets(data);
            default:
                return null;
        }
    }

    private static string ParagraphText(XElement p) => string.Concat(p.Descendants().Select(e =>
        e.Name == W + "t" ? e.Value : e.Name == W + "tab" ? "\t" : e.Name == W + "br" ? "\n" : ""));

    private static List<string> Sheets(byte[] data)
    {
        XNamespace s = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        using var zip = new ZipArchive(new MemoryStream(data));
        var shared = zip.GetEntry("xl/sharedStrings.xml") is { } ss
            ? Load(ss).Root!.Elements(s + "si").Select(si => string.Concat(si.Descendants(s + "t").Select(t => t.Value))).ToList()
            : new List<string>();
        var lines = new List<string>();
        foreach (var sheet in zip.Entries.Where(e => Regex.IsMatch(e.FullName, @"^xl/worksheets/sheet\d+\.xml$"))
                     .OrderBy(e => int.Parse(Regex.Match(e.FullName, @"\d+").Value)))
        {
            foreach (var row in Load(sheet).Descendants(s + "row"))
                lines.Add(string.Join("\t", row.Elements(s + "c").Select(c =>
                {
                    var v = c.Element(s + "v")?.Value ?? "";
                    return (string?)c.Attribute("t") switch
                    {
                        "s" => int.TryParse(v, out var i) && i < shared.Count ? shared[i] : "",
                        "inlineStr" => string.Concat(c.Descendants(s + "t").Select(t => t.Value)),
                        _ => v,
                    };
                })));
            lines.Add("");
        }
        return lines;
    }

    private static List<string> Zip(byte[] data, string entry, Func<XDocument, List<string>> read)
    {
        using var zip = new ZipArchive(new MemoryStream(data));
        var e = zip.GetEntry(entry) ?? throw new InvalidDataException("missing " + entry);
        return read(Load(e));
    }

    private static XDocument Load(ZipArchiveEntry e)
    {
        using var st = e.Open();
        return XDocument.Load(st);
    }

    /// <summary>A4 pages of wrapped text.</summary>
    private static byte[] Pdf(List<string> lines)
    {
        const float width = 595, height = 842, margin = 50, lineHeight = 14;
        using var stream = new MemoryStream();
        using (var doc = SKDocument.CreatePdf(stream))
        using (var font = new SKFont(Syrilio.Printing.PrintFonts.Regular, 10))
        using (var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true })
        {
            SKCanvas? canvas = null;
            float y = 0;
            void Line(string text)
            {
                if (canvas == null || y > height - margin)
                {
                    if (canvas != null) doc.EndPage();
                    canvas = doc.BeginPage(width, height);
                    y = margin;
                }
                canvas.DrawText(text, margin, y, SKTextAlign.Left, font, paint);
                y += lineHeight;
            }
            foreach (var source in lines.DefaultIfEmpty(""))
            {
                var current = "";
                foreach (var word in source.Replace('\t', ' ').Split(' '))
                {
                    var test = current.Length == 0 ? word : current + " " + word;
                    if (current.Length > 0 && font.MeasureText(test) > width - 2 * margin) { Line(current); current = word; }
                    else current = test;
                }
                Line(current);
            }
            doc.EndPage();
            doc.Close();
        }
        return stream.ToArray();
    }

    /// <summary>A minimal Word document, one paragraph a line.</summary>
    private static byte[] Docx(List<string> lines)
    {
        var body = new XElement(W + "body", lines.Select(l => new XElement(W + "p",
            new XElement(W + "r", new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), l)))));
        var document = new XDocument(new XElement(W + "document", new XAttribute(XNamespace.Xmlns + "w", W), body));
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            void Add(string name, string content)
            {
                using var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
                w.Write(content);
            }
            Add("[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
            Add("_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
            Add("word/document.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + document.ToString(SaveOptions.DisableFormatting));
        }
        return ms.ToArray();
    }

    // ---- docbuilder ----

    private async Task<object> Build(JsonElement req)
    {
        var script = await _http.GetStringAsync(Str(req, "url"));
        var run = new BuilderRun(_http);
        var engine = new Engine(o => o.TimeoutInterval(TimeSpan.FromSeconds(30)));
        engine.SetValue("builder", run);
        engine.SetValue("Api", new BuilderApi(run));
        // The script sees only the public members of BuilderRun, BuilderApi and BuilderDocument.
        // Any other builder or Api call throws inside Jint, and Handle then answers {"error":-1}
        // with the exception message. The real docbuilder offers the full document API.
        engine.Execute(script);
        var urls = run.Saved.ToDictionary(kv => kv.Key,
            kv => Put($"files/{Guid.NewGuid():N}/{Uri.EscapeDataString(kv.Key)}", kv.Value));
        return new { error = 0, end = true, urls };
    }

    /// <summary>The script's <c>builder</c>: the open document's parts and the saved outputs.</summary>
    public sealed class BuilderRun(HttpClient http)
    {
        internal Dictionary<string, XDocument> Parts { get; } = new(StringComparer.Ordinal);
        internal byte[]? Source { get; private set; }
        internal Dictionary<string, byte[]> Saved { get; } = new(StringComparer.Ordinal);

        public void OpenFile(string url)
        {
            Source = http.GetByteArrayAsync(url).GetAwaiter().GetResult();
            Parts.Clear();
            using var zip = new ZipArchive(new MemoryStream(Source));
            foreach (var e in zip.Entries.Where(e => Regex.IsMatch(e.FullName, @"^word/(document|header\d*|footer\d*)\.xml$")))
                Parts[e.FullName] = Load(e);
        }

        public void SaveFile(string type, string name)
        {
            if (Source == null) throw new InvalidOperationException("no open file");
            using var ms = new MemoryStream();
            ms.Write(Source);
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Update, true))
                foreach (var (entry, xml) in Parts)
                {
                    zip.GetEntry(entry)!.Delete();
                    using var w = zip.CreateEntry(entry).Open();
                    xml.Save(w, SaveOptions.DisableFormatting);
                }
            Saved[name] = ms.ToArray();
        }

        public void CloseFile() { Source = null; Parts.Clear(); }
    }

    /// <summary>The script's <c>Api</c>.</summary>
    public sealed class BuilderApi(BuilderRun run)
    {
        public BuilderDocument GetDocument() => new(run);
    }

    public sealed class BuilderDocument(BuilderRun run)
    {
        /// <summary>Replaces the text in every paragraph of the body, headers and footers; a match that
        /// spans runs is joined into the paragraph's first text run.</summary>
        public void SearchAndReplace(JsValue options)
        {
            var o = options.AsObject();
            var search = o.Get("searchString").AsString();
            var replace = o.Get("replaceString").IsUndefined() ? "" : o.Get("replaceString").AsString();
            var cmp = o.Get("matchCase").IsBoolean() && !o.Get("matchCase").AsBoolean()
                ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            if (search.Length == 0) return;
            foreach (var p in run.Parts.Values.SelectMany(x => x.Descendants(W + "p")).ToList())
            {
                var texts = p.Descendants(W + "t").ToList();
                var all = string.Concat(texts.Select(t => t.Value));
                if (texts.Count == 0 || all.IndexOf(search, cmp) < 0) continue;
                var replaced = Regex.Replace(all, Regex.Escape(search), replace.Replace("$", "$$"),
                    cmp == StringComparison.Ordinal ? RegexOptions.None : RegexOptions.IgnoreCase);
                foreach (var t in texts.Skip(1)) t.Value = "";
                var first = texts[0];
                var pieces = replaced.Split('\u000B');
                first.Value = pieces[0];
                first.SetAttributeValue(XNamespace.Xml + "space", "preserve");
                var after = (XNode)first;
                foreach (var piece in pieces.Skip(1))
                {
                    var br = new XElement(W + "br");
                    var t = new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), piece);
                    after.AddAfterSelf(br, t);
                    after = t;
                }
            }
        }
    }

    // ---- replies ----

    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static void Json(HttpListenerContext ctx, object body) =>
        Reply(ctx, 200, JsonSerializer.Serialize(body), "application/json");

    private static void Reply(HttpListenerContext ctx, int status, string body, string type) =>
        Reply(ctx, status, Encoding.UTF8.GetBytes(body), type);

    private static void Reply(HttpListenerContext ctx, int status, byte[] body, string type)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = body.Length;
        ctx.Response.OutputStream.Write(body);
        ctx.Response.Close();
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
        _http.Dispose();
    }
}
