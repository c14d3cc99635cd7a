/*
 * Checks how an import file name is cut into code, revision and description by character
 * positions, and how name and extension are split.
 */
using Syrilio.Documenti.Import;
using Xunit;

namespace Syrilio.Tests.Documenti;

public class DocImportParserTests
{
    [Fact]
    public void Parse_slices_code_description_and_revision_from_the_file_name()
    {
        // Positions are one-based and inclusive: 1–6 give "AB-123" and 7 gives revision 2;
        // character 8 is the space, which the description does not keep.
        var o = new DocImportOptions(IdTipoDefault: 1, IniziaDescrizioneAlCarattere: 8,
            ImportaCodice: true, InizioCodice: 1, FineCodice: 6,
            ImportaRevisione: true, InizioRevisione: 7, FineRevisione: 7);

        var p = DocImportParser.Parse("AB-1232 Verbale riunione.docx", o);

        Assert.Equal("AB-123", p.Codice);
        Assert.Equal(2, p.NroRevisione);
        Assert.False(p.RevisioneParseError);
        Assert.Equal("Verbale riunione", p.Descrizione);
        Assert.Equal(".docx", p.Extension);
    }

    [Fact]
    public void Parse_flags_an_unreadable_revision_and_keeps_revision_zero()
    {
        // Characters 1–2 read "XY", which is no number, so the error flag is set, the revision
        // stays 0 and no code is read.
        var o = new DocImportOptions(IdTipoDefault: 1, ImportaRevisione: true, InizioRevisione: 1, FineRevisione: 2);

        var p = DocImportParser.Parse("XY nota.pdf", o);

        Assert.True(p.RevisioneParseError);
        Assert.Equal(0, p.NroRevisione);
        Assert.Null(p.Codice);
    }

    [Fact]
    public void SplitName_keeps_a_dotfile_whole_and_a_description_past_the_end_falls_back_to_the_name()
    {
        // A name made of a leading dot and text is all extension, with an empty name part.
        Assert.Equal((string.Empty, ".gitignore"), DocImportParser.SplitName(".gitignore"));
        // A description start past the end of "abc" falls back to the whole name without its
        // extension.
        var p = DocImportParser.Parse("abc.txt", new DocImportOptions(IdTipoDefault: 1, IniziaDescrizioneAlCarattere: 50));
        Assert.Equal("abc", p.Descrizione);
    }
}
