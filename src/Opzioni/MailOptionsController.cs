/*
 * Exposes HTTP endpoints that load, save and test mail settings, either for one user account or
 * for the whole company. Each action first calls CurrentUser.Require on the caller's privileges
 * from PrivsForKordApp: app 1 for user endpoints and app 3 for company endpoints. Reading needs
 * Execute, while saving and testing need Update. Tests go to MailConnectionTester, and Outcome
 * turns its message into the response.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;

namespace Syrilio.Opzioni;

/// <summary>
/// Richiesta di test della configurazione mail
/// </summary>
public sealed record MailTestRequest(string Recipient, MailOptionsForm Settings = null);

/// <summary>
/// Esito di un test della configurazione mail
/// </summary>
public sealed record MailTestOutcome(string Message, bool Skipped = false);

[ApiController]
[Route("api/opzioni/email")]
public sealed class MailOptionsController : ControllerBase {
    public MailOptionsController(
        CurrentUser current, MailOptionsRepository repo, MailConnectionTester tester) {
        _current = current;
        _repo = repo;
        _tester = tester;
    }

    private readonly CurrentUser _current;
    private readonly MailOptionsRepository _repo;
    private readonly MailConnectionTester _tester;

    #region "Account utente"

    [HttpGet("user/{userId:int}")]
    public MailOptions LoadUser(int userId) {
        CurrentUser.Require(_current.PrivsForKordApp(1), Perm.Execute);
        return _repo.Load(userId);
    }

    [HttpPut("user/{userId:int}")]
    public IActionResult SaveUser(int userId, [FromBody] MailOptionsForm form) {
        CurrentUser.Require(_current.PrivsForKordApp(1), Perm.Update);
        _repo.Save(userId, form);
        return NoContent();
    }

    /// <summary>
    /// Testing needs Update rather than Execute.
    /// </summary>
    [HttpPost("user/{userId:int}/test/{kind}")]
    public async Task<MailTestOutcome> TestUser(
        int userId, string kind, [FromBody] MailTestRequest request,
        CancellationToken cancellationToken) {
        CurrentUser.Require(_current.PrivsForKordApp(1), Perm.Update);
        // The body may be empty, so the null-conditional accesses pass a null recipient and null
        // settings instead of throwing.
        var message = await _tester.Test(
            userId, kind, request?.Recipient, request?.Settings, cancellationToken);
        return Outcome(kind, message);
    }

    #endregion

    #region "Azienda"

    [HttpGet("company")]
    public MailOptions LoadCompany() {
        CurrentUser.Require(_current.PrivsForKordApp(3), Perm.Execute);
        return _repo.LoadCompany();
    }

    [HttpPut("company")]
    public IActionResult SaveCompany([FromBody] MailOptionsForm form) {
        CurrentUser.Require(_current.PrivsForKordApp(3), Perm.Update);
        _repo.SaveCompany(form);
        return NoContent();
    }

    [HttpPost("company/test/{kind}")]
    public async Task<MailTestOutcome> TestCompany(
        string kind, [FromBody] MailTestRequest request, CancellationToken cancellationToken) {
        CurrentUser.Require(_current.PrivsForKordApp(3), Perm.Update);
        // Passes null in place of a user id, which is the only difference from TestUser.
        var message = await _tester.Test(
            null, kind, request?.Recipient, request?.Settings, cancellationToken);
        return Outcome(kind, message);
    }

    #endregion

    /// <summary>
    /// A non-null message is returned as-is with Skipped false. A null message gives Skipped true
    /// with fixed text chosen by kind, ignoring case: "IMAP" gives the IMAP text, "Mail" says no
    /// test mail was sent, and any other value, such as "smtp", gives the generic SMTP text.
    /// </summary>
    internal static MailTestOutcome Outcome(string kind, string message)
        => message is not null
            ? new MailTestOutcome(message)
            : new MailTestOutcome(kind.ToLowerInvariant() switch {
                "imap" => "Configurazione IMAP non presente: nessun test eseguito",
                "mail" => "Configurazione SMTP non presente: mail di test non inviata",
                _      => "Configurazione SMTP non presente: nessun test eseguito",
            }, Skipped: true);
}
