using System.Text;
using System.Xml;

namespace Syrilio.Api.Documenti.OnlyOffice;

// Word-XML → plain text, for the OnlyOffice/Word placeholder scans. The XML is
// parsed for <w:t> text (decoded entities), tabs and line breaks.
//
// The parse is streaming, forward-only and non-validating: the reader never resolves
// external entities (XmlResolver = null) and prohibits DTDs, so a crafted Word document
// can neither expand entities nor read files or network paths (billion-laughs / XXE
// hardening). Malformed XML degrades to whatever text was read before the error.
internal static class OoxmlText
{
    /// <summary>
    /// The WordprocessingML namespace; elements in any other namespace are ignored.
    /// </summary>
    private const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    public static string Flatten(string? xml)
    {
        if (string.IsNullOrEmpty(xml))
            return "";
        // The capacity is a guess: visible text is usually a small part of the markup.
        StringBuilder sb = new(xml.Length / 4);

        // `w` is the only prefix a Word document needs; predeclared so fragments
        // that don't carry xmlns:w on their own still parse their w:t elements.
        XmlNamespaceManager ns = new(new NameTable());
        // If a document declares its own xmlns:w, that declaration takes over within its scope.
        ns.AddNamespace("w", W);

        XmlReaderSettings settings = new()
        {
            // fragments and degenerate input must still yield text, not throw.
            ConformanceLevel = ConformanceLevel.Fragment,
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
        };

        try
        {
            using XmlReader r = XmlReader.Create(new StringReader(xml), settings,
                new XmlParserContext(null, ns, null, XmlSpace.None));
            // A counter rather than a flag, so nested or repeated <w:t> are tracked correctly.
            int textDepth = 0; // inside one or more <w:t>
            while (r.Read())
            {
                switch (r.NodeType)
                {
                    case XmlNodeType.Element:
                        if (r.NamespaceURI != W)
                            break;
                        switch (r.LocalName)
                        {
                            case "t":
                                // A self-closing <w:t/> gets no EndElement, so it must not raise
                                // the depth.
                                if (!r.IsEmptyElement)
                                    textDepth++;
                                break;
                            // tabs and line breaks must be real characters in the
                            // flattened text
                            case "tab": sb.Append('\t'); break;
                            case "br":
                            case "cr":
                                sb.Append('\n');
                                break;
                        }
                        break;
                    case XmlNodeType.EndElement:
                        if (r.NamespaceURI == W)
                        {
                            // Guarded against underflow when the input has an unmatched </w:t>.
                            if (r.LocalName == "t" && textDepth > 0)
                                textDepth--;
                            // a paragraph is a visual line in Word
                            else if (r.LocalName == "p")
                                sb.Append('\n');
                        }
                        break;
                    case XmlNodeType.Text:
                    case XmlNodeType.CDATA:
                    case XmlNodeType.Whitespace:
                    case XmlNodeType.SignificantWhitespace:
                        // whitespace counts toward the text only inside <w:t>; at the
                        // document level it is layout noise (indentation) that would
                        // otherwise swallow a placeholder sharing the line with it
                        if (textDepth > 0 || (r.Depth == 0 && r.NodeType is XmlNodeType.Text or XmlNodeType.CDATA))
                            sb.Append(r.Value);
                        break;
                }
            }
        }
        catch (XmlException)
        {
            // Truncated / malformed Word XML — keep whatever was flattened before the error.
        }
        // Empty or null input gives "", never null.
        return sb.ToString();
    }
}
