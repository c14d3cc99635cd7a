/*
 * Covers the password change checks, TOTP computation and replay refusal, and the login access
 * refusal for inactive or disallowed users.
 */
using Xunit;
using System.Text;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Mfa;
using Syrilio.User;

namespace Syrilio.Tests.Auth;

public class PasswordAndMfaTests
{
    /// <summary>
    /// Lets every user change and loads a policy the second case treats as complex, so only the
    /// checks under test can refuse.
    /// </summary>
    private sealed class Allowed : PasswordService
    {
        public Allowed() : base(null!, null!) { }
        public override bool CanChange(string? userCode) => true;
        public override PasswordPolicy LoadPolicy() => new(true, 6);
    }

    [Theory]
    [InlineData("abc123", "abc124", "confirmation")]
    [InlineData("abcdef1", "abcdef1", "newPassword")]   // complex: an upper case letter is missing
    public void Password_change_is_refused_before_anything_is_written(string pwd, string confirmation, string field)
    {
        var e = Assert.Throws<ApiException>(() => new Allowed().Change(new Utente(1, "u", "U", true, true, null), "old", pwd, confirmation));
        Assert.Equal(field, e.Field);
    }

    [Fact]
    public void Totp_matches_the_reference_value_and_refuses_a_replayed_step()
    {
        var secret = Encoding.ASCII.GetBytes("12345678901234567890");
        var at = DateTimeOffset.FromUnixTimeSeconds(59);
        Assert.Equal("287082", Totp.Compute(secret, Totp.StepAt(at)));
        // At 59 seconds Verify returns step 1; passing that step back refuses the same code as a
        // replay, a space inside the code is accepted, and five digits are not.
        var step = Totp.Verify(secret, "287 082", at, null);
        Assert.Equal(1, step);
        Assert.Null(Totp.Verify(secret, "287082", at, step));
        Assert.Null(Totp.Verify(secret, "28708", at, null));
    }
}

/// <summary>
/// Null dependencies show the refusal happens before seats or database are touched, since any use
/// of them would throw something other than ApiException.
/// </summary>
public class LoginAccessTests
{
    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public void A_user_who_may_not_log_in_is_refused_before_the_seats_are_read(bool attivo, bool canLogin) =>
        Assert.Throws<ApiException>(() => new LoginAccessService(null!, null!).Resolve(new Utente(1, "u", "U", attivo, canLogin, null)));
}
