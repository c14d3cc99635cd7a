/*
 * Tests `OpzioniLegacyRules.ValidateRow` on the EVA_RESULTS_TYPE section, and checks which tables
 * `CustomDataDeleteCascade` treats as having delete impact.
 */
using Syrilio.Opzioni;
using Xunit;

namespace Syrilio.Tests.Opzioni;

public class OpzioniRulesTests
{
    static readonly OpzioniCatalog.Section ResultTypes =
        OpzioniCatalog.Areas.SelectMany(a => a.Sections).First(s => s.Table == "EVA_RESULTS_TYPE");

    /// <summary>
    /// Template and reference must be given together or both left out. When only one is given, the
    /// missing one is named. A blank description is reported on its own column.
    /// </summary>
    [Theory]
    [InlineData("Esito", null, null, null)]
    [InlineData("Esito", 4, 7, null)]
    [InlineData("Esito", null, 7, "ID_TEMPLATE_EVENTO")]
    [InlineData("Esito", 4, null, "ID_EVA_REFERENCE_TYPES")]
    [InlineData(" ", null, null, "DESCR_EVA_RESULTS_TYPE")]
    public void Checklist_result_needs_template_and_reference_together(string descr, int? template, int? reference, string? column)
    {
        var issue = OpzioniLegacyRules.ValidateRow(ResultTypes, new Dictionary<string, object?>
        {
            ["DESCR_EVA_RESULTS_TYPE"] = descr, ["ID_TEMPLATE_EVENTO"] = template, ["ID_EVA_REFERENCE_TYPES"] = reference,
        });
        Assert.Equal(column, issue?.Field);
    }

    /// <summary>
    /// Custom-data definition tables report an impact to weigh before delete, and an unrelated
    /// table does not.
    /// </summary>
    [Theory]
    [InlineData("cdata_fields", true)]
    [InlineData("EVA_REFERENCE_CDATA", true)]
    [InlineData("GCF_TIPI_CONTO", false)]
    public void Custom_data_definitions_are_weighed_before_delete(string table, bool impact)
        => Assert.Equal(impact, CustomDataDeleteCascade.HasImpact(table));
}
