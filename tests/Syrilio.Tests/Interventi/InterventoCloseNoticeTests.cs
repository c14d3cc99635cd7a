/*
 * Checks InterventoCloseNotice.Plan. The responsible and executor users get messages unless either
 * is the closer, and a responsible of 0 gets nothing. A trimmed extra address receives mail only
 * when no executor user is given.
 */
using Syrilio.Interventi;
using Xunit;

namespace Syrilio.Tests.Interventi;

public class InterventoCloseNoticeTests
{
    [Theory]
    [InlineData(3, 4, null, "msg:3:Responsabile;msg:4:Esecutore")]
    [InlineData(3, 1, null, "msg:3:Responsabile")]                       // the closer is not notified
    [InlineData(null, null, " ext@azienda.it ", "mail:ext@azienda.it:Esecutore")]
    [InlineData(0, 4, "ext@azienda.it", "msg:4:Esecutore")]              // a user wins over the address
    public void Plan_notifies_responsible_and_executor_but_not_the_closer(int? responsible, int? executor, string? email,
        string expected)
    {
        var details = new InterventoCloseDetails(7, "C1 - Caldaia", null, "Titolo", null, null, null, null,
            true, true, responsible, executor, email);

        // Each notice is flattened to its kind, target and role, so a whole plan compares as one
        // string.
        var plan = InterventoCloseNotice.Plan(details, closerUserId: 1).Select(n => n switch
        {
            InterventoCloseNotice.Message m => $"msg:{m.UserId}:{m.Role}",
            InterventoCloseNotice.ExtraEmail e => $"mail:{e.Address}:{e.Role}",
            _ => "?",
        });

        Assert.Equal(expected, string.Join(";", plan));
    }
}
