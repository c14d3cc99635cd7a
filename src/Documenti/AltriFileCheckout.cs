using System;

namespace Syrilio.Documenti;

/// <summary>LOCK_COMPUTER per il lock OnlyOffice di ATTACH_FILES (entità generica
/// documento/disegno/allegato/immagine).</summary>
public static class AltriFileCheckout
{
    /// <summary>Vista di editing web senza trasferimento file.</summary>
    public const string Web = "web";

    /// <summary>Editing in-browser OnlyOffice: lock dedicato, distinto da 'web'.</summary>
    public const string OnlyOffice = "web-oo";

    /// <summary>
    /// This list must stay in step with Web and OnlyOffice. It uses "web-oo" here, not the "web-dl"
    /// of DocRevisionCheckout.
    /// </summary>
    public const string WebLocksInSql = "('web','web-oo')";

    /// <summary>True se il LOCK_COMPUTER è quello dell'editing OnlyOffice.</summary>
    public static bool IsOnlyOffice(string computerName)
        => string.Equals(computerName?.Trim(), OnlyOffice, StringComparison.OrdinalIgnoreCase);
}
