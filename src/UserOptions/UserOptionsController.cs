/*
 * Exposes the signed-in user's settings endpoints under api/user-options: refresh settings,
 * personal and company signatures, mail options, mail connection tests and password change. Every
 * action first resolves the caller through Me(), and admin-only actions go through Admin(), which
 * adds the repository's admin check. Reads and writes are passed to the repositories or services
 * keyed by the caller's id. The company signature is read-only here, and password changes share
 * the limiter policy named login.
 */
namespace Syrilio.UserOptions;
using Auth;
using Microsoft.AspNetCore.RateLimiting;
using Opzioni;
using Syrilio.Common;

[Microsoft.AspNetCore.Mvc.ApiController,  Microsoft.AspNetCore.Mvc.Route("api/user-options")] public sealed class UserOptionsController(CurrentUser current, UserOptionsRepository repo, PasswordService passwords, MailOptionsRepository mail, MailConnectionTester tester): Microsoft.AspNetCore.Mvc.ControllerBase{
 /// <summary>
 /// Admin() returns the caller's id after the check, so admin-only actions can use it as the owner
 /// of what they save.
 /// </summary>
 private int Me()=>current.RequireUser().Id; private int Admin(){int a=Me(); if(!repo.IsAdmin(a)) throw ApiException.Forbidden("Funzione riservata all'amministratore."); return a;}
 [Microsoft.AspNetCore.Mvc.HttpGet("capabilities")] public object Capabilities()=>new{admin=repo.IsAdmin(Me())};
 [Microsoft.AspNetCore.Mvc.HttpGet("refresh")] public RefreshSettings Refresh()=>repo.Refresh(Me());
 [Microsoft.AspNetCore.Mvc.HttpPut("refresh")] public RefreshSettings SaveRefresh(RefreshSettings input)=>repo.SaveRefresh(Me(),input);
 [Microsoft.AspNetCore.Mvc.HttpGet("signature")] public SignatureSettings Signature()=>repo.Signature(Me(),false);
 [Microsoft.AspNetCore.Mvc.HttpPut("signature")] public SignatureSettings SaveSignature(SignatureInput input)=>repo.SaveSignature(Me(),input);
 [Microsoft.AspNetCore.Mvc.HttpGet("company-signature")] public SignatureSettings CompanySignature()=>repo.CompanySignaturePreview(Me());
 /// <summary>
 /// The caller is resolved before the refusal, so the same user check runs as on other endpoints,
 /// and this write is then always rejected.
 /// </summary>
 [Microsoft.AspNetCore.Mvc.HttpPut("company-signature")] public SignatureSettings SaveCompanySignature(SignatureInput input){Me(); throw ApiException.Forbidden("Firma aziendale disponibile solo in consultazione nelle impostazioni personali.");}
 [Microsoft.AspNetCore.Mvc.HttpGet("email")] public MailOptions Email()=>mail.Load(Me());
 /// <summary>
 /// Mail options are saved under the administrator's own id.
 /// </summary>
 [Microsoft.AspNetCore.Mvc.HttpPut("email")] public Microsoft.AspNetCore.Mvc.IActionResult SaveEmail(MailOptionsForm input){mail.Save(Admin(),input); return NoContent();}
 [Microsoft.AspNetCore.Mvc.HttpGet("email/defaults")] public MailOptions Defaults(){Admin(); return mail.LoadCompany();}
 /// <summary>
 /// Only a plain mail test with no custom settings is open to every user. Another kind, or any
 /// supplied settings, needs admin rights.
 /// </summary>
 [Microsoft.AspNetCore.Mvc.HttpPost("email/test/{kind}")] public async Task<MailTestOutcome> Test(string kind, MailTestRequest input, CancellationToken ct){int a=Me(); if((kind != "mail" || input.Settings != null) && !repo.IsAdmin(a)) throw ApiException.Forbidden("Test riservato all'amministratore."); string b=kind; return MailOptionsController.Outcome(b,await tester.Test(a,kind,input.Recipient,input.Settings,ct));}
 /// <summary>
 /// enabled reports whether this user may change the password.
 /// </summary>
 [Microsoft.AspNetCore.Mvc.HttpGet("password")] public object PasswordPolicy(){var user=current.RequireUser(); var policy=passwords.LoadPolicy(); return new{enabled=passwords.CanChange(user.CodUtente),complex=policy.Complex,minimum=policy.Minimum};}
 [Microsoft.AspNetCore.Mvc.HttpPost("password"),EnableRateLimiting("login")] public Microsoft.AspNetCore.Mvc.IActionResult Password(PasswordInput input){passwords.Change(current.RequireUser(),input.OldPassword,input.NewPassword,input.Confirmation);return NoContent();}
 public sealed record PasswordInput(string OldPassword,string NewPassword,string Confirmation);
}
