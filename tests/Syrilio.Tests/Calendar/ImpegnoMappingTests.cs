/*
 * Exercises static helpers that place calendar items under users, build event captions and preview
 * text, list memo recipients and adjust recurring all-day ends.
 */
using Syrilio.Calendar;
using Xunit;

namespace Syrilio.Tests.Calendar;

public class ImpegnoMappingTests
{
    /// <summary>
    /// The item goes to executor 7, and with copia also to responsible 9. With no executor it goes
    /// to 9. A visible list holding only 9 keeps 9 alone, while an empty visible list restricts
    /// nothing.
    /// </summary>
    [Theory]
    [InlineData(7, 9, false, new int[0], new[] { 7 })]
    [InlineData(7, 9, true, new int[0], new[] { 7, 9 })]
    [InlineData(null, 9, false, new int[0], new[] { 9 })]
    [InlineData(7, 9, true, new[] { 9 }, new[] { 9 })]
    public void Item_goes_under_executor_and_with_copy_the_responsible(int? executor, int responsible, bool copia,
        int[] visible, int[] expected)
        => Assert.Equal(expected.Select(i => (int?)i),
            ExecutorResources.Resolve(executor, responsible, copia, visible));

    [Fact]
    public void Nobody_gets_the_unscoped_sentinel_and_nothing_when_scoped()
    {
        // With neither user and no scope the result is a single null. With scope [8] and only
        // executor 7 it is empty.
        Assert.Equal([null], ExecutorResources.Resolve(null, null, true, []));
        Assert.Empty(ExecutorResources.Resolve(7, null, false, [8]));
    }

    /// <summary>
    /// A single reference goes before the description and several go after it. A blank description
    /// leaves just the references, and no references leave just the description.
    /// </summary>
    [Theory]
    [InlineData("Visita", "Rossi", 1, "Rossi - Visita")]
    [InlineData("Visita", "Rossi,Bianchi", 2, "Visita - Rossi,Bianchi")]
    [InlineData(" ", "Rossi", 1, "Rossi")]
    [InlineData("Visita", null, 0, "Visita")]
    public void Event_caption_puts_a_single_reference_first(string? descr, string? refs, int count, string caption)
        => Assert.Equal(caption, EventoPreviewText.Caption(descr, refs, count));

    [Fact]
    public void Preview_info_lists_contacts_and_skips_missing_ones()
    {
        // The title is trimmed. ACME yields contact, address with city, phone and email lines,
        // while Beta adds only its heading. The lines are joined with \n.
        var info = EventoPreviewText.Info(" Guasto ", [
            new PreviewContact("Cliente", "ACME", "Verdi", "Anna", true, true, "Via Roma 1", "Bari", "080", "", "a@x.it"),
            new PreviewContact("Cliente", "Beta", "", "", true, false, "Via X", "", "1", "", ""),
        ]);
        Assert.Equal("Titolo: Guasto\nCliente: ACME (Contatto: Verdi Anna)\nIndirizzo: Via Roma 1 - Bari\n"
            + "Telefono: 080\nEmail: a@x.it\nCliente: Beta", info);
        // No title and no contacts give null, not an empty string.
        Assert.Null(EventoPreviewText.Info(null, []));
    }

    [Fact]
    public void Memo_recipient_names_are_trimmed_and_limited_to_visible_users()
    {
        // Names are grouped by memo id. VisibleNames trims and drops blanks. A null filter keeps
        // every name, while {8, 9} keeps only Bianchi because 9's name is blank.
        var names = MemosSource.NamesByMemo([(1, 7, " Rossi "), (1, 8, "Bianchi"), (1, 9, " "), (2, 7, "Rossi")]);
        Assert.Equal(["Rossi", "Bianchi"], MemosSource.VisibleNames(names[1], null));
        Assert.Equal(["Bianchi"], MemosSource.VisibleNames(names[1], new HashSet<int> { 8, 9 }));
    }

    [Fact]
    public void Recurring_all_day_end_moves_back_one_tick()
    {
        var start = new DateTime(2026, 12, 1);
        // For an all-day recurring item, an end at midnight on 2 December moves back one tick.
        // Without a rule the end stays as given.
        Assert.Equal(new DateTime(2026, 12, 2).AddTicks(-1),
            Impegno.NormalizeRecurringAllDayEnd(start, new DateTime(2026, 12, 2), true, "FREQ=DAILY"));
        Assert.Equal(new DateTime(2026, 12, 2), Impegno.NormalizeRecurringAllDayEnd(start, new DateTime(2026, 12, 2), true, null));
    }
}
