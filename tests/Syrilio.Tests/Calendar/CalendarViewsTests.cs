/*
 * Covers the saved-filter dirty check, the stored JSON options, input checks on confirmation, and
 * the Gantt filter and row mapping. Every call here is static or fails before a query.
 */
using Syrilio.Calendar;
using Xunit;

namespace Syrilio.Tests.Calendar;

public class CalendarViewsTests
{
    [Theory]
    [InlineData(null, true)]          // only the applied filter id changed
    [InlineData(false, false)]        // a source switched off
    public void Saved_filter_is_dirty_only_when_a_filtered_field_differs(bool? showMemos, bool clean)
    {
        // In the clean case only FiltroId differs, so the applied filter id does not count.
        // Switching Memos.Show off makes the state dirty. A null snapshot is never dirty.
        var snapshot = CalendarOptions.DefaultFor(5);
        var live = snapshot with { FiltroId = 3 };
        if (showMemos is { } show) live = live with { Memos = live.Memos with { Show = show } };
        Assert.Equal(!clean, CalendarFilterState.IsDirty(live, snapshot));
        Assert.False(CalendarFilterState.IsDirty(live, null!));
    }

    [Fact]
    public void Stored_options_keep_defaults_for_missing_parts()
    {
        // The JSON stores only memos.show and visibleUsers. Memos.Ricorrenti and Prom.Show keep
        // their default true. A ToJson after FromJson reproduces the same text.
        var o = CalendarOptions.FromJson("""{"memos":{"show":false},"visibleUsers":[5,8]}""");
        Assert.Equal((false, true, true), (o.Memos.Show, o.Memos.Ricorrenti, o.Prom.Show));
        Assert.Equal([5, 8], o.VisibleUsers);
        Assert.Equal(o.ToJson(), CalendarOptions.FromJson(o.ToJson()).ToJson());
    }

    [Fact]
    public void Confirming_no_activity_is_refused_before_any_query()
    {
        // With a null database, an empty id list is refused on the field ids.
        var ex = Assert.Throws<Syrilio.Common.ApiException>(() =>
            new AttivitaConfermaRepository(null!).Conferma([], 5, (_, _) => true));
        Assert.Equal("ids", ex.Field);
    }

    [Fact]
    public void Gantt_filter_falls_back_to_the_caller_and_orders_the_dates()
    {
        // The empty user list falls back to caller 5. The reversed dates are put in order and the
        // end is stretched to 23:59:59. The text is trimmed and wrapped in % for a LIKE match, and
        // a blank type becomes null.
        var f = CalendarGanttFilter.Resolve([], 5, new DateOnly(2026, 12, 10), new DateOnly(2026, 12, 3), " fase ", "  ");
        Assert.Equal([5], f.UserIds);
        Assert.Equal((new DateTime(2026, 12, 3), new DateTime(2026, 12, 10, 23, 59, 59)), (f.From, f.To));
        Assert.Equal(("%fase%", null), (f.Testo, f.Tipo));
    }

    [Fact]
    public void Gantt_row_maps_to_a_fase_with_its_project()
    {
        var fase = CalendarGanttRepository.Map(new Dictionary<string, object?>
        {
            ["ID_FASE"] = 11, ["COD_FASE"] = "F1", ["SEQUENZA"] = 1, ["DESCR_FASE"] = "Analisi",
            ["ID_TIPO_FASE"] = null, ["ID_PROGETTO"] = 4, ["COD_PROGETTO"] = "P04", ["DESCR_PROGETTO"] = "Sede",
            ["DATA_INIZIO_PREV"] = new DateTime(2026, 12, 1), ["PERC_AVANZAMENTO"] = null,
            ["RESPONSABILE"] = " ", ["ID_RESP_PROGETTO"] = 9, ["RESP_PROGETTO"] = "Rossi",
        });
        // Progetto joins code and description with a space. A null PERC_AVANZAMENTO becomes 0, a
        // blank RESPONSABILE becomes null, and the absent DATA_FINE_PREV stays null.
        Assert.Equal((11, 4, "P04 Sede", 0, null, 9, "Rossi"),
            (fase.IdFase, fase.IdProgetto, fase.Progetto, fase.PercAvanzamento, fase.Responsabile,
                fase.IdResponsabileProgetto, fase.ResponsabileProgetto));
        Assert.NotNull(fase.DataInizioPrev);
        Assert.Null(fase.DataFinePrev);
    }
}
