/*
 * Checks how a template resolves its record references. Candidates are grouped by app kind: a kind
 * with one candidate is taken as it is, and a kind with several needs a choice by candidate id.
 * The template queries select the HTML note columns only when the schema reports them.
 */
using Syrilio.Documenti;
using Xunit;

namespace Syrilio.Tests.Documenti;

public class ModelloRefSelectionTests
{
    private static readonly ModelloRefCandidate Cliente1 = new(1, 5, 100, 7, "Cliente", "Rossi Srl");
    private static readonly ModelloRefCandidate Cliente2 = new(2, 5, 200, null, "Cliente", "Bianchi Spa");
    private static readonly ModelloRefCandidate Progetto = new(3, 38, 55, null, "Progetto", "P01 - Sede");

    [Fact]
    public void A_single_candidate_is_taken_and_a_kind_with_several_asks_for_a_choice()
    {
        var groups = ModelloRefSelection.ChoiceGroups([Cliente1, Cliente2, Progetto]);
        var group = Assert.Single(groups);
        Assert.Equal(5, group.KordApp);
        Assert.Equal(2, group.Options.Count);

        // The two clients share kind 5 and no choice is given; in the next call id 3 belongs to
        // the project, so it is not one of the kind-5 candidates.
        Assert.Throws<ArgumentException>(() => ModelloRefSelection.Resolve([Cliente1, Cliente2, Progetto], new Dictionary<int, int>()));
        Assert.Throws<ArgumentException>(() => ModelloRefSelection.Resolve([Cliente1, Cliente2], new Dictionary<int, int> { [5] = 3 }));

        // Choosing client 1 gives account 100 and contact 7, the lone project gives 55, and no
        // employee candidate leaves 0.
        var chosen = ModelloRefSelection.Resolve([Cliente1, Cliente2, Progetto], new Dictionary<int, int> { [5] = 1 });
        Assert.Equal((100, 7, 55, 0), (chosen.IdConto, chosen.IdContatto, chosen.IdProgetto, chosen.IdDipendente));
    }

    [Fact]
    public void The_template_queries_take_the_html_notes_when_the_column_is_there()
    {
        Assert.Contains("GA.NOTE_HTML", ModelloTagDataLoader.CliforMainSql(ModelloNoteSchema.All));
        Assert.DoesNotContain("NOTE_HTML", ModelloTagDataLoader.CliforMainSql(ModelloNoteSchema.None));
        Assert.Contains("ETE.DESCR_EVENTO_HTML", ModelloTagDataLoader.EventoMainSql(ModelloNoteSchema.All));
    }
}
