/*
 * Tests for consultation descriptors, which ConsultazioneSqlBuilder turns into SQL with bound
 * parameters. They cover the documents descriptor, relative date defaults resolved from a fixed
 * day, and a tab's own visibility condition with the optional user-visibility join. They also
 * check that the reminder tabs bind every parameter they name, and that the controller keeps
 * reference custom fields and the employee pick inside the rights they need.
 */
using System.Text.Json;
using Syrilio.Common.Visibility;
using Syrilio.Consultazioni;
using Xunit;

namespace Syrilio.Tests.Consultazioni;

public class ConsultazioneDescriptorTests
{
    /// <summary>
    /// A visibility context for user 7 with every flag false.
    /// </summary>
    static readonly VisibilityContext Vis = new(7, 70, false, false, false, false, false, false, false);

    /// <summary>
    /// Builds a request for one tab from a JSON object of criteria, with an empty list and a null
    /// last argument.
    /// </summary>
    static ConsultazioneRequest Request(string tab, string json)
        => new(tab, JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json)!, [], null!);

    [Fact]
    public void The_documents_descriptor_builds_through_the_sql_builder()
    {
        var built = ConsultazioneSqlBuilder.Build(DocumentiConsultazione.Descriptor,
            Request("generale", """{"docCollegati":true}"""), [], [], visibility: Vis);

        // The projection switch picks the optional column and adds no condition of its own.
        Assert.Contains("STUFF((SELECT", built.Sql);
        Assert.Contains("DD.ID_TEMPLATE IS NULL", built.Sql);
        // The user id 7 from the visibility context is bound as idUtente.
        Assert.Equal(7, built.Parameters["idUtente"]);
        Assert.EndsWith("ORDER BY DESCR_DOCUMENTO", built.Sql);
    }

    [Theory]
    [InlineData(CriterionDefaultValue.CurrentYearStart, "2026-01-01")]
    [InlineData(CriterionDefaultValue.CurrentYearEnd, "2026-12-31")]
    [InlineData(CriterionDefaultValue.RelativeMonthFirstDay, "2026-05-01")]
    [InlineData(CriterionDefaultValue.Min, null)]
    [InlineData(CriterionDefaultValue.None, null)]
    public void Relative_date_defaults_follow_today(CriterionDefaultValue value, string? expected)
        => Assert.Equal(expected, value.Resolve(new DateTime(2026, 5, 17))?.ToString("yyyy-MM-dd"));

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, false)]
    public void A_tab_including_the_user_visibility_keeps_the_module_visibility(bool include, bool expected)
    {
        // The tab has its own visibility condition and switches the user-visibility join on or
        // off. The descriptor names module 22 and the alias CA.
        var tab = new ConsultazioneTab("t", "T", "SELECT CA.ID_CESPITE FROM CES_CESPITI CA", "CA.ID_CESPITE", [],
            false, false, VisibilityWhere: "1 = @cesPers1", IncludeUserVisibility: include);
        var descriptor = new ConsultazioneDescriptor("altre", 22, [tab], VisibilityAlias: "CA");

        var built = ConsultazioneSqlBuilder.Build(descriptor, Request("t", "{}"), [], [], visibility: Vis);

        // The tab's condition is always added, wrapped in parentheses.
        Assert.Contains("AND (1 = @cesPers1)", built.Sql);
        // The join on the user's assets appears only when the tab includes user visibility.
        Assert.Equal(expected, built.Sql.Contains("CP.ID_CESPITE = CA.ID_CESPITE"));
    }

    [Theory]
    [InlineData("clienti")]
    [InlineData("personale")]
    [InlineData("eventi")]
    public void The_promemoria_tab_binds_every_parameter_it_names(string module)
    {
        var descriptor = new[] { CliforConsultazione.Descriptor, PersonaleConsultazione.Descriptor, EventiConsultazione.Descriptor }
            .Single(d => d.Module == module);
        // The 7 passed here is bound as userId.
        var built = ConsultazioneSqlBuilder.Build(descriptor, Request("promemoria", "{}"), [], [], 7, visibility: Vis);

        // The lookbehind skips an @ that follows @ or a word character, so @@ server variables are
        // not taken as parameters.
        var named = System.Text.RegularExpressions.Regex.Matches(built.Sql, @"(?<![@\w])@(\w+)").Select(m => m.Groups[1].Value);
        Assert.All(named, n => Assert.True(built.Parameters.ContainsKey(n), "@" + n));
        Assert.Equal(7, built.Parameters["userId"]);
    }

    [Fact]
    public void Reference_custom_fields_are_given_for_the_module_own_reference_types_only()
    {
        // Type 12 belongs to the items registry (it links items to suppliers); type 30 to another one.
        var types = Support.FakeDb.Rows("ID_EVA_REFERENCE_TYPES,REF_NAME", [12, "Fornitore"]);
        // The third answer repeats the type list for the second call, which asks about type 30.
        var db = new Support.FakeDb().Then(types, Support.FakeDb.Rows("ID_EVA_REF_CDATA,EVA_REF_CDATA_NAME,EVA_REF_CDATA_TYPE", [3, "Note", 5]), types);
        // The null dependencies are not reached by RefCdata.
        var controller = new ConsultazioniController(null!, new ConsultazioneMetadataRepository(db), null!, Signed.As(4, "E"));

        Assert.Equal("Note", Assert.Single(controller.RefCdata("articoli", 12)).Name);
        // Type 30 is not among the module's types, so the request is refused on tipoId.
        Assert.Equal("tipoId", Signed.Fails(() => controller.RefCdata("articoli", 30)).Field);
    }

    [Theory]
    [InlineData(23, "sql")]
    [InlineData(7, "403")]   // the staff right alone does not open it
    public void The_employee_pick_of_a_work_order_opens_under_the_work_order_right(int kord, string outcome)
    {
        // With kord 23 the call gets as far as the database; with kord 7 it stops at 403.
        var controller = new ConsultazioniController(null!, new ConsultazioneMetadataRepository(new Support.FakeDb()), null!, Signed.As(kord, "E"));

        Signed.Outcome(outcome, () => controller.Metadata("personale", null, "dipendenteIntervento"));
    }

    [Fact]
    public void A_search_naming_only_its_tab_passes_model_validation_and_builds()
    {
        // Only tabId is set; every other property is left to the web serializer defaults.
        var request = JsonSerializer.Deserialize<ConsultazioneRequest>("""{"tabId":"generale"}""", JsonSerializerOptions.Web)!;

        // No field is refused by model validation, and the request still builds a SELECT.
        Assert.Empty(Support.Http.RefusedFields(request));
        Assert.StartsWith("SELECT", ConsultazioneSqlBuilder.Build(DocumentiConsultazione.Descriptor, request, [], [], visibility: Vis).Sql.TrimStart());
    }
}
