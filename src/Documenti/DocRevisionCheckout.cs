using System;

namespace Syrilio.Documenti;

/// <summary>LOCK_COMPUTER per il lock OnlyOffice: 'web' e 'web-dl' sono entrambi valori interni
/// WEB_LOCK della vista di editing (il secondo nasce da un download esplicito dalla griglia),
/// mai mostrati all'utente.</summary>
public static class DocRevisionCheckout
{
    /// <summary>
    /// Only "web" counts for IsOnlyOfficeEdit. "web-dl" holds the lock but is not treated as an
    /// OnlyOffice edit.
    /// </summary>
    public const string Web = "web";
    public const string WebDownload = "web-dl";
    /// <summary>
    /// This SQL list must stay in step with Web and WebDownload.
    /// </summary>
    public const string WebLocksInSql = "('web','web-dl')";

    /// <summary>True se il lock è quello web e l'estensione è modificabile in OnlyOffice.</summary>
    public static bool IsOnlyOfficeEdit(string computerName, string extension)
        => OnlyOfficeFormats.IsEditable(extension)
           && string.Equals(computerName?.Trim(), Web, StringComparison.OrdinalIgnoreCase);
}
