using Syrilio.Common;

namespace Syrilio.Evento;

/// <summary>
/// Eventi reopen gate: PARAMETRI.IMPEDISCI_RIAPERTURA = 'Y' forbids
/// reopening a closed event.
/// </summary>
public static class EventoReopenRule
{
    public const string ReopenForbiddenMessage =
        "La riapertura degli eventi non è consentita.";

    /// <summary>
    /// ISNULL turns a missing flag into 'N' and RTRIM drops padding; IsForbidden trims again, so
    /// padding on either side is tolerated.
    /// </summary>
    public const string ImpedisciRiaperturaSql =
        "SELECT TOP 1 RTRIM(ISNULL(IMPEDISCI_RIAPERTURA,'N')) "
        + "FROM EVA_PARAMETRI";

    /// <summary>True only when the flag, trimmed, is 'Y' (case-insensitive).</summary>
    public static bool IsForbidden(string? flag) =>
        string.Equals(flag?.Trim(), "Y", StringComparison.OrdinalIgnoreCase);
}
