using MailKit.Security;

namespace Syrilio.Email;

/// <summary>
/// Defaults and normalization helpers for the settings of the former mail component.
/// </summary>
public static class LegacyMailOptions
{
    public const SecureSocketOptions SmtpTlsDefault = SecureSocketOptions.StartTlsWhenAvailable;
    public const SecureSocketOptions ImapTlsDefault = SecureSocketOptions.None;

    /// <summary>Maps the former component's TLS selector back to the modern enum.</summary>
    public static SecureSocketOptions Tls(string? value, SecureSocketOptions componentDefault)
        => value?.Trim() switch
        {
            var v when Is(v, "NONE") => SecureSocketOptions.None,
            var v when Is(v, "IMPLICIT") => SecureSocketOptions.SslOnConnect,
            var v when Is(v, "EXPLICIT") => SecureSocketOptions.StartTls,
            var v when Is(v, "AUTOMATICO") => SecureSocketOptions.StartTlsWhenAvailable,
            _ => componentDefault
        };

    /// <summary>The old component sent credentials only for non-anonymous mail with a
    /// configured authentication method, and correspondingly none for anonymous relay.</summary>
    public static bool SmtpAuthenticates(bool anonymous, string? authType, string? user)
        => !anonymous && !string.IsNullOrWhiteSpace(user) && !string.Equals(authType?.Trim(), "satNone", StringComparison.OrdinalIgnoreCase);

    /// <summary>Every authentication type except SASL prefers a plain login.</summary>
    public static bool PrefersLogin(string? authType)
        => !string.Equals(authType?.Trim(), "satSASL", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The former dialog could force an obsolete SSL protocol. On the web the version is
    /// negotiated automatically, so only a user-level note is returned.
    /// </summary>
    public static string? SslMethodNote(string? method)
    {
        var value = method?.Trim();
        return Is(value, "sslvSSLv2") || Is(value, "sslvSSLv3") || Is(value, "sslvTLSv1") || Is(value, "sslvTLSv1_1")
            ? $"il metodo SSL \"{Label(value!)}\" è un protocollo obsoleto: sul web la versione è negoziata automaticamente (TLS 1.2 o superiore) e un server che accetta solo quello rifiuterà la connessione"
            : null;
    }

    public static IReadOnlyList<string> Notes(Settings s)
    {
        var notes = new List<string>();
        var smtpSsl = Tls(s.SmtpTls, SmtpTlsDefault) != SecureSocketOptions.None;
        if (smtpSsl && SslMethodNote(s.SmtpSslMethod) is { } smtp) notes.Add("SMTP: " + smtp);
        if (Is(s.SmtpAuthType?.Trim(), "satSASL")) notes.Add("SMTP: con SASL il web usa il metodo di accesso più sicuro offerto dal server");
        if (s.UseImap && Tls(s.ImapTls, ImapTlsDefault) != SecureSocketOptions.None
            && SslMethodNote(s.ImapSslMethod) is { } imap) notes.Add("IMAP: " + imap);
        return notes;
    }

    public static string Label(string method) => method switch
    {
        "sslvSSLv2" => "SSL 2", "sslvSSLv23" => "Automatico", "sslvSSLv3" => "SSL 3",
        "sslvTLSv1" => "TLS 1.0", "sslvTLSv1_1" => "TLS 1.1", "sslvTLSv1_2" => "TLS 1.2", _ => method
    };

    private static bool Is(string? value, string expected) => string.Equals(value, expected, StringComparison.OrdinalIgnoreCase);

    public sealed record Settings(
        string SmtpTls, string SmtpSslMethod, string SmtpAuthType,
        string ImapTls, string ImapSslMethod, string ImapAuthType, bool UseImap);
}
