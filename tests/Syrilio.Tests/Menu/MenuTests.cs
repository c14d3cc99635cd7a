/*
 * Tests the menu: the controller reads the user's rows through MenuRepository and drops a retired
 * module, and MenuTreeBuilder orders folders, their leaves and root leaves into a tree.
 * LightMenuFilter narrows rows to a light user's modules.
 */
using Syrilio.Menu;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.Menu;

public class MenuTests
{
    /// <summary>
    /// A leaf's application id is 100 + menuSeq. For example, menuSeq 1 with a null kord gives the
    /// node id "qapp-101".
    /// </summary>
    private static MenuRow Row(int folder, int folderSeq, int menuSeq, string name, int? kord, int? sub = null,
        bool root = false, string? url = null, bool startGroup = false) =>
        new(folder, "F" + folder, folderSeq, 1, startGroup, kord, sub, 100 + menuSeq, name, null, menuSeq, root, 2, url, null, null, false);

    [Fact]
    public void Menu_answers_the_tree_of_the_user_rows_without_retired_modules()
    {
        var cols = "ID_FOLDER,FOLDER_DESCR,FOLDER_SEQ,START_GROUP,KORD_APP,ID_APPLICAZIONE,MODULE_NAME,MENU_SEQ,IS_ROOT_FOLDER";
        // Module 25, "Vecchio", is the retired one and must vanish. Home's root leaf at folder
        // sequence 0 comes before folder 1.
        var db = new FakeDb().Then(0, 0, 0, 0, FakeDb.Rows(cols,
            [1, "Anagrafiche", 1, "Y", 5, 10, "Clienti", 1, "N"],
            [1, "Anagrafiche", 1, "Y", 25, 11, "Vecchio", 2, "N"],
            [2, "Home", 0, "N", 14, 12, "Eventi", 0, "Y"]));
        var ctx = Http.Context(Http.Rossi);
        var tree = new MenuController(Http.Current(ctx), new MenuRepository(db)).Menu();
        Assert.Equal(["mod-14", "folder-1"], tree.Select(n => n.Id));
        // The folder keeps only Clienti, mod-5, and takes its START_GROUP "Y" as BeginGroup.
        Assert.Equal("mod-5", Assert.Single(tree[1].Items).Id);
        Assert.True(tree[1].BeginGroup);
        // The row query is bound to the signed-in user's id 5.
        Assert.Equal(5, db.Log[^1].Args["idUtente"]);
    }

    [Fact]
    public void Folders_sort_their_leaves_by_sequence_then_name_and_come_before_root_leaves_of_their_sequence()
    {
        // Folder 2 at sequence 1 comes first. Folder 1 at sequence 3 precedes the root leaf Radice
        // of the same sequence.
        var tree = MenuTreeBuilder.Build([
            Row(7, 3, 0, "Radice", 14, root: true, startGroup: true),
            Row(1, 3, 2, "beta", 5, startGroup: true),
            Row(1, 3, 2, "Alpha", 7, 1),
            Row(1, 3, 1, "Zeta", null),
            Row(2, 1, 0, "Primo", 4)]);
        Assert.Equal(["folder-2", "folder-1", "mod-14"], tree.Select(n => n.Id));
        // Zeta at sequence 1 comes first. Alpha and beta share sequence 2 and sort by name. Alpha
        // has sub 1, which gives "mod-7-1".
        Assert.Equal(["qapp-101", "mod-7-1", "mod-5"], tree[1].Items.Select(n => n.Id));
        // A leaf's startGroup does not become BeginGroup on items inside a folder; only top-level
        // nodes carry it.
        Assert.All(tree[1].Items, n => Assert.False(n.BeginGroup));
        Assert.True(tree[2].BeginGroup && tree[2].IsRoot);
    }

    /// <summary>
    /// The row has kord 5, so a light list {5} keeps it and {7} drops it unless the row has a url.
    /// </summary>
    [Theory]
    [InlineData(null, null, true)]        // no light list: all kept
    [InlineData(new[] { 5 }, null, true)]
    [InlineData(new[] { 7 }, null, false)]
    [InlineData(new[] { 7 }, "https://q", true)]  // a web app always stays
    public void Light_users_see_only_their_modules(int[]? light, string? url, bool kept) =>
        Assert.Equal(kept, LightMenuFilter.Apply([Row(1, 1, 1, "Clienti", 5, url: url)], light).Count == 1);
}
