/*
 * Checks three pure archive rules: the upload extension filter, folder-name normalization, and the
 * top-level folder added to the company tree.
 */
using Syrilio.Common;
using Syrilio.Documenti;
using Syrilio.Documenti.Archivio;
using Xunit;

namespace Syrilio.Tests.Documenti;

public class DocArchivioRulesTests
{
    /// <summary>
    /// Matching ignores case and the directory part, and a name without an extension is reported
    /// with an empty extension.
    /// </summary>
    [Theory]
    [InlineData("verbale.PDF", null)]
    [InlineData("cartella/setup.exe", "exe")]
    [InlineData("LEGGIMI", "")]
    public void Upload_type_is_checked_against_the_allowed_extensions(string fileName, string? refused)
    {
        var allowed = new List<string> { "pdf", "docx" };
        var unmanaged = DocFileTypes.Unmanaged(allowed, [fileName]);
        if (refused is null)
        {
            Assert.Empty(unmanaged);
            // Ensure must not throw when nothing is unmanaged.
            DocFileTypes.Ensure(allowed, [fileName]);
            return;
        }
        Assert.Equal([refused], unmanaged);
        var ex = Assert.Throws<ApiException>(() => DocFileTypes.Ensure(allowed, [fileName]));
        // The refusal points at the file field.
        Assert.Equal("file", ex.Field);
    }

    [Theory]
    [InlineData("  Qualità  ", "Qualità")]
    [InlineData("   ", null)]
    [InlineData("xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx", null)]
    public void A_folder_name_is_trimmed_required_and_at_most_80_characters(string descr, string? expected)
    {
        // Surrounding spaces are trimmed; blank input and the over-long name are both refused.
        if (expected is null) Assert.Throws<ApiException>(() => DocFolderName.Normalize(descr));
        else Assert.Equal(expected, DocFolderName.Normalize(descr));
    }

    [Fact]
    public void The_company_tree_gets_the_top_level_folder_once_and_only_administrators_can_use_it()
    {
        // Even with no folders, the company tree gets the top-level folder, id -1, read-only and
        // closed to inserts for a non-administrator.
        var tree = DocArchivioRepository.WithLivelloPrincipale([], DocArchiveSource.Company, isAdmin: false);
        Assert.Equal(-1, Assert.Single(tree).Id);
        Assert.True(tree[0].OnlyRead);
        Assert.False(tree[0].CanInsert);
        // A tree that already holds it does not get a second one.
        Assert.Single(DocArchivioRepository.WithLivelloPrincipale(tree, DocArchiveSource.Company, isAdmin: true));
        // The template source gets no top-level folder.
        Assert.Empty(DocArchivioRepository.WithLivelloPrincipale([], DocArchiveSource.Template, isAdmin: true));
        Assert.True(DocArchivioRepository.RootFolder(true).CanInsertNewDocument);
    }
}
