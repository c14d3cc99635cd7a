namespace Syrilio.Evento.Domain;

/// <summary>
/// What an <b>esito</b> (EVA_RESULTS_TESTATA) and its <b>compilazione</b>
/// (EVA_RESULTS_COMPILA) may reference, and the order their answers are checked in.
/// </summary>
public static class ChecklistEsitoRule
{
    /// <summary>
    /// The field every client-supplied esito choice is named by in a rule-violation's
    /// <c>FieldErrors</c>.
    /// </summary>
    public const string Field = "idResultType";

    // Alias of the template row joined by the hidden-modello probe.
    private const string TemplateAlias = "CKL_TPL";

    /// <summary>Boolean SQL fragment: the ERT row's parent modello is hidden (not visible).
    /// <paramref name="resultTypeAlias"/> names the ERT row's alias (caller-controlled,
    /// never user input).</summary>
    public static string ModelloHiddenSql(string resultTypeAlias)
    {
        // The alias is concatenated into SQL, so anything but a plain identifier throws.
        HiddenClass.CheckedAlias(resultTypeAlias);
        return "EXISTS (SELECT 1 FROM EVA_TEMPL_TESTATA " + TemplateAlias +
               " WHERE " + TemplateAlias + ".ID_TEMPLATE_EVENTO = " + resultTypeAlias + ".ID_TEMPLATE_EVENTO" +
               " AND NOT (" + HiddenClass.RowVisible(TemplateAlias) + "))";
    }

    /// <summary>
    /// Whether a submitted esito is refused: a positive choice that differs from the stored one
    /// is refused when it is among the <paramref name="unavailable"/> ids (see
    /// <see cref="UnavailableAmongSql"/>). Confirming the stored esito is always allowed.
    /// </summary>
    public static bool Refuses(
        int? chosen,
        int? stored,
        // ReSharper disable once ParameterTypeCanBeEnumerable.Global — a testing-set operand only
        IReadOnlySet<int> unavailable)
    {
        // A null or non-positive choice, or one equal to the stored esito, is never refused, even
        // when its modello is hidden.
        if (chosen is > 0 && chosen != stored)
            return unavailable.Contains(chosen.Value);
        return false;
    }

    /// <summary>
    /// The positions (0..n, in submission order) of every submitted answer <see cref="Refuses"/>
    /// refuses. <paramref name="answers"/> is (question, chosen esito) in submission order and
    /// <paramref name="stored"/> the event's stored esito per question; a question without a
    /// stored esito counts as having none.
    /// </summary>
    public static List<int> RefusedPositions(
        IEnumerable<(int IdDomanda, int? IdEsito)> answers,
        IReadOnlyDictionary<int, int?> stored,
        // ReSharper disable once ParameterTypeCanBeEnumerable.Global — a testing-set operand only
        IReadOnlySet<int> unavailable)
    {
        var refused = new List<int>();
        var position = 0;
        foreach (var (question, chosen) in answers)
        {
            // A question missing from the stored map is treated as having no stored esito, so any
            // positive unavailable choice is refused.
            var eff = stored.TryGetValue(question, out var s) ? s : null;
            if (Refuses(chosen, eff, unavailable)) refused.Add(position);
            // The position advances for every answer, refused or not, so positions index the
            // submission order.
            position++;
        }
        return refused;
    }

    /// <summary>The question ids of the refused answers, in submission order.</summary>
    public static List<int> RefusedDomande(
        IEnumerable<(int IdDomanda, int? IdEsito)> answers,
        IReadOnlyDictionary<int, int?> stored,
        IReadOnlySet<int> unavailable)
    {
        // Materialised once, since the positions index back into the same sequence.
        var list = answers.ToList();
        return RefusedPositions(list, stored, unavailable)
            .Select(position => list[position].IdDomanda)
            .ToList();
    }

    /// <summary>The esiti of the id set (<c>@ids</c>) whose modello is hidden.</summary>
    public static readonly string UnavailableAmongSql =
        "SELECT ERT.ID_EVA_RESULTS_TYPE FROM EVA_RESULTS_TYPE ERT WHERE ERT.ID_EVA_RESULTS_TYPE IN @ids AND "
        + ModelloHiddenSql("ERT");
}
