using System.Text;

namespace Syrilio.Documenti;

/// <summary>
/// Width and height go unchanged to Api.CreateImage as EMU, 914400 per inch, so 2.54 cm wide is
/// 914400.
/// </summary>
public sealed record DocImageTag(string TagText, byte[] Bytes, string Ext, long WidthEmu, long HeightEmu);

/// <summary>
/// Script ONLYOFFICE Document Builder: apre il template, sostituisce ogni tag &lt;NOME&gt; con
/// il suo valore, inserisce le immagini nei paragrafi che contengono il rispettivo tag
/// (corpo, intestazioni, pie' di pagina e celle di tabella) e salva il risultato in "output.docx".
/// </summary>
public static class DocSubstitutionScript
{
    private const char SoftBreak = '\u000B';

    /// <summary>
    /// Each key becomes the case-sensitive search text "&lt;KEY&gt;". Replacements run in
    /// dictionary order, so a value holding another tag's text may be replaced again by a later
    /// tag.
    /// </summary>
    public static string Build(string templateUrl, System.Collections.Generic.IReadOnlyDictionary<string, string> tags,
        System.Collections.Generic.IReadOnlyList<DocImageTag>? images)
    {
        var sb = new StringBuilder();
        sb.Append("builder.OpenFile(").Append(Js(templateUrl)).Append(");\n");
        sb.Append("var oDocument = Api.GetDocument();\n");

        foreach (var kv in tags)
            sb.Append("oDocument.SearchAndReplace({\"searchString\": ").Append(Js("<" + kv.Key + ">"))
              .Append(", \"replaceString\": ").Append(Js(Multiline(kv.Value))).Append(", \"matchCase\": true});\n");

        // Il tag d'immagine e' testo dentro un paragrafo, nel corpo, nelle intestazioni o nei pie' di pagina:
        // l'immagine si aggiunge al paragrafo che lo contiene, poi il testo del tag viene rimosso.
        if (images is { Count: > 0 })
        {
            // Only the final section's headers and footers are searched; passing false to
            // GetHeader and GetFooter avoids creating missing ones. An error keeps whatever was
            // collected before it.
            sb.Append("function _contents() {\n");                 // tutti i contenitori di testo del documento
            sb.Append("  var list = [oDocument];\n");
            sb.Append("  try {\n");
            sb.Append("    var sec = oDocument.GetFinalSection();\n");
            sb.Append("    if (sec) { var kinds = [\"default\", \"even\", \"title\"];\n");
            sb.Append("      for (var k = 0; k < kinds.length; k++) {\n");
            sb.Append("        var hh = sec.GetHeader(kinds[k], false); if (hh) list.push(hh);\n");
            sb.Append("        var ff = sec.GetFooter(kinds[k], false); if (ff) list.push(ff);\n");
            sb.Append("      } }\n");
            sb.Append("  } catch (e) {}\n");
            sb.Append("  return list;\n");
            sb.Append("}\n");
            // Recurses through cell contents, so tables nested in cells are searched too.
            sb.Append("function _walk(c, tag, place) {\n");          // paragrafi del contenitore e delle celle di tabella
            sb.Append("  var n = c.GetElementsCount();\n");
            sb.Append("  for (var i = 0; i < n; i++) {\n");
            sb.Append("    var el = c.GetElement(i); var ct = el.GetClassType ? el.GetClassType() : \"\";\n");
            // Matches only when the whole tag lies in one paragraph's text; the drawing is
            // appended to that paragraph.
            sb.Append("    if (ct === \"paragraph\") { if (el.GetText().indexOf(tag) !== -1) place(el); }\n");
            sb.Append("    else if (ct === \"table\") {\n");
            sb.Append("      var rc = el.GetRowsCount ? el.GetRowsCount() : 0;\n");
            sb.Append("      for (var r = 0; r < rc; r++) { var row = el.GetRow(r); if (!row) continue;\n");
            sb.Append("        var cc = row.GetCellsCount ? row.GetCellsCount() : 0;\n");
            sb.Append("        for (var cj = 0; cj < cc; cj++) { var cell = row.GetCell(cj); if (!cell) continue;\n");
            sb.Append("          var cont = cell.GetContent ? cell.GetContent() : null; if (cont) _walk(cont, tag, place); } }\n");
            sb.Append("    }\n");
            sb.Append("  }\n");
            sb.Append("}\n");
            sb.Append("function _insertImg(tag, uri, w, h) {\n");    // inserisce, poi rimuove il testo del tag
            sb.Append("  var place = function(el) { el.AddDrawing(Api.CreateImage(uri, w, h)); };\n");
            sb.Append("  var cs = _contents();\n");
            // An error in one container is swallowed so the other containers still get the image.
            sb.Append("  for (var ci = 0; ci < cs.length; ci++) { try { _walk(cs[ci], tag, place); } catch (e) {} }\n");
            // Removes the tag text everywhere, even when no paragraph matched.
            sb.Append("  oDocument.SearchAndReplace({\"searchString\": tag, \"replaceString\": \"\", \"matchCase\": true});\n");
            sb.Append("}\n");
            foreach (var im in images)
            {
                var bytes = im.Bytes;
                // With no bytes the image is skipped and its tag text stays in the document.
                if (bytes is not null && bytes.Length > 0)
                {
                    // Unknown extensions are labelled as PNG.
                    var uri = "data:" + Mime(im.Ext) + ";base64," + System.Convert.ToBase64String(im.Bytes);
                    sb.Append("_insertImg(").Append(Js(im.TagText)).Append(", ").Append(Js(uri))
                      .Append(", ").Append(im.WidthEmu).Append(", ").Append(im.HeightEmu).Append(");\n");
                }
            }
        }

        sb.Append("builder.SaveFile(\"docx\", \"output.docx\");\n");
        sb.Append("builder.CloseFile();\n");
        return sb.ToString();
    }

    // I valori multiriga vanno a capo con un'interruzione di riga, non con un paragrafo nuovo.
    private static string Multiline(string? v) => (v ?? "")
        .Replace("\r\n", "\n")
        .Replace('\r', '\n')
        .Replace('\n', SoftBreak);

    private static string Js(string s)
    {
        var sb = new StringBuilder(s.Length + 2);
        sb.Append('"');
        foreach (var ch in s)
        {
            switch (ch)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (ch < 0x20 || ch == '\u2028' || ch == '\u2029') sb.Append("\\u").Append(((int)ch).ToString("x4"));
                    else sb.Append(ch);
                    break;
            }
        }
        sb.Append('"');
        return sb.ToString();
    }

    /// <summary>
    /// Leading dots and letter case are ignored, so ".JPG" gives image/jpeg.
    /// </summary>
    private static string Mime(string? ext) => (ext ?? "").TrimStart('.').ToLowerInvariant() switch
    {
        "png" => "image/png",
        "jpg" or "jpeg" => "image/jpeg",
        "gif" => "image/gif",
        "bmp" => "image/bmp",
        _ => "image/png",
    };
}
