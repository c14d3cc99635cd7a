/*
 * Checks how AltreAnagraficheRepository.DetailOf turns one stored row into the detail view: the
 * flag columns choose the tabs, the lock flag sets Locked, and the notes fall back to plain text.
 */
using Syrilio.AltreAnagrafiche;
using Xunit;

namespace Syrilio.Tests.AltreAnagrafiche;

public class AltraAnagraficaDetailTests
{
    [Fact]
    public void The_type_flags_decide_the_tabs_and_a_program_alone_shows_interventi()
    {
        var detail = AltreAnagraficheRepository.DetailOf(new Dictionary<string, object?>
        {
            ["ID_CESPITE"] = 9, ["COD_CESPITE"] = "A1", ["SHOW_DOCUMENTS"] = "Y", ["SHOW_MAINTAINANCE"] = "N",
            ["HAS_PROGRAM"] = "Y", ["HAS_COLLEGAMENTI"] = "N", ["ISLOCKED"] = "Y", ["ID_CESPITE_PADRE"] = null,
            ["NOTE_HTML"] = null, ["NOTE_TXT"] = "solo testo",
        }, false);
        // Documents shown, maintenance hidden and a program present must give exactly these three
        // tabs.
        Assert.Equal(["generale", "documenti", "interventi"], detail.VisibleTabs);
        Assert.True(detail.Locked);
        // With NOTE_HTML null, the plain text becomes the body.
        Assert.Equal("solo testo", detail.NoteBodyHtml);
    }

    [Fact]
    public void A_lock_counts_only_without_a_parent() =>
        Assert.False(AltreAnagraficheRepository.DetailOf(new Dictionary<string, object?>
            { ["ISLOCKED"] = "Y", ["ID_CESPITE_PADRE"] = 3 }, false).Locked);
}
