using Microsoft.AspNetCore.DataProtection;

namespace Syrilio.Opzioni;

/// <summary>
/// Reversible protection of the stored mail passwords (SMTP_PASSWORD, IMAP_PASSWORD): the server
/// must read them back to log in to the mail hosts. Uses this machine's data-protection keys, so a
/// value stored by another program does not decrypt and surfaces as the callers' validation error.
/// </summary>
public static class LegacyMailCrypt
{
    private static readonly IDataProtector Protector =
        DataProtectionProvider.Create("Syrilio").CreateProtector("Syrilio.Opzioni.MailPassword");

    public static string Encrypt(string plain) => Protector.Protect(plain);

    public static string Decrypt(string stored) => Protector.Unprotect(stored);
}
