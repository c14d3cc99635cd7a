/*
 * Checks that `OpzioniRepository.Validate` applies the section rules to inserts and not to
 * deletes. The repository is built with no database, and both calls complete on the rules alone.
 */
using System.Text.Json;
using Syrilio.Common;
using Syrilio.Opzioni;
using Xunit;

namespace Syrilio.Tests.Opzioni;

public class OpzioniRepositoryValidateTests
{
    static JsonElement J(object? v) => JsonSerializer.SerializeToElement(v);

    [Fact]
    public void Validate_refuses_an_insert_the_section_rules_refuse_and_skips_deletes()
    {
        var section = OpzioniCatalog.Areas.SelectMany(a => a.Sections).First(s => s.Table == "EVA_RESULTS_TYPE");
        var repo = new OpzioniRepository(null!);
        var bad = new Dictionary<string, JsonElement> { ["DESCR_EVA_RESULTS_TYPE"] = J("Esito"), ["ID_TEMPLATE_EVENTO"] = J(7) };

        // A template without a reference type is refused, and the exception names the missing
        // column. The same values sent as a delete raise nothing.
        var ex = Assert.Throws<ApiException>(() => repo.Validate(section, new OpzioniValidationRequest([new("insert", bad)]), "admin"));
        Assert.Equal("ID_EVA_REFERENCE_TYPES", ex.Field);
        repo.Validate(section, new OpzioniValidationRequest([new("delete", bad)]), "admin");
    }
}
