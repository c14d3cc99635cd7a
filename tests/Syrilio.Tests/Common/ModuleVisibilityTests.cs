using Dapper;
using Syrilio.Common.Visibility;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.Common;

public class ModuleVisibilityTests
{
    public static TheoryData<int> Kords => new(ModuleVisibility.KnownKords);

    // Every rule reads only values the user scope binds (the server refuses an undeclared @name).
    [Theory]
    [MemberData(nameof(Kords))]
    public void Each_module_rule_runs_with_the_user_scope_parameters(int kord)
    {
        var ctx = new VisibilityContext(5, 12, false, false, true, false, false, false, false);
        using var conn = new FakeDb().Then(1).Create();
        Assert.Equal(1, conn.ExecuteScalar<int>("SELECT 1 FROM T X WHERE 1 = 1" + ModuleVisibility.AndWhere(kord, "X", ctx), ctx.Parameters()));
    }
}
