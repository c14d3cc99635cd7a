/*
 * Upgrade converters: diagram XML to positions, detecting RTF, and turning RTF into an HTML body.
 */
namespace Syrilio.Upgrade;

public interface IDiagramXmlMigrator
{
    DiagramPositions Parse(string xml);
}

public interface IRtfToHtmlConverter
{
    string ToHtmlBody(string rtf);

    bool LooksLikeRtf(string s);
}
