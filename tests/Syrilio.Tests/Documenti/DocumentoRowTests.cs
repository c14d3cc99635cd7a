/*
 * Checks how a listed row becomes a Documento for the current user: who holds its checkout,
 * whether it is that user's browser edit, and its extension without the dot.
 */
using Syrilio.Documenti;
using Xunit;

namespace Syrilio.Tests.Documenti;

public class DocumentoRowTests
{
    /// <summary>
    /// User 5 is current. web-oo held by 5 is their own browser edit, and a desktop name held by 5
    /// is theirs but no browser edit. Any other holder makes both false.
    /// </summary>
    [Theory]
    [InlineData(5, "web-oo", true, true)]     // my in-browser edit
    [InlineData(5, "PC-UFFICIO", true, false)] // my desktop checkout
    [InlineData(8, "web-oo", false, false)]   // someone else's edit
    public void A_listed_file_shows_who_holds_it_and_whether_it_is_my_browser_edit(int holder, string computer, bool mine, bool onlyOffice)
    {
        var row = new Dictionary<string, object?>
        {
            ["ID_FILE"] = 11, ["ESTENSIONE_FILE"] = ".docx", ["DESCRIZIONE"] = "Contratto", ["ID_UTENTE_ESTR"] = holder,
            ["ESTRATTO_DA"] = "Mario", ["COMPUTER_NAME"] = computer, ["ID_CREATORE"] = 9, ["FILE_SIZE"] = 2048,
        };
        // With canManageAny false, creator 9 and current user 5, modification is denied in every
        // case.
        var doc = Documento.FromRow(row, currentUserId: 5, canManageAny: false);

        Assert.Equal("docx", doc.Ext);
        Assert.True(doc.CheckedOut);
        Assert.Equal(mine, doc.CheckedOutByMe);
        Assert.Equal(onlyOffice, doc.CheckedOutOnlyOffice);
        Assert.False(doc.CanModify);   // created by another user, and this area cannot manage every row
    }
}
