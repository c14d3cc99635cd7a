using Syrilio.QappCommands.Domain;

namespace Syrilio.QappLaunch;

/// <summary>Una riga della lista launchable di un utente: la join
/// NGT_APPLICAZIONI/NGT_PRIVILEGI.
/// I flag arrivano già normalizzati a bool dal repository.</summary>
public sealed record QappLaunchRow(
    string WebUrl,
    bool IsQappWeb,
    bool ShowInSyrilioMenu,
    string PrivilegeToSee,
    bool PrivExecute,
    bool Pers1, bool Pers2, bool Pers3, bool Pers4, bool Pers5);

/// <summary>
/// The gate is pure: it only reads the row, so it can be checked apart from the database. All four
/// conditions must hold, and a missing privilege row arrives as all false, which denies.
/// </summary>
public static class QappLaunchGate
{
    /// <summary>Gate di una riga del picker:
    /// lanciabile se lo scale di visibilità permette; tra questi, solo se ha
    /// PrivExecute, IsQappWeb e ShowInSyrilioMenu.</summary>
    public static bool CanLaunch(QappLaunchRow r)
        => r.PrivExecute && r.IsQappWeb && r.ShowInSyrilioMenu && SeeScaleSatisfied(r);

    /// <summary>
    /// Only the exact strings "N" and "1" to "5" match. Lowercase, padded or empty values fall to
    /// the default and deny.
    /// </summary>
    private static bool SeeScaleSatisfied(QappLaunchRow r) => r.PrivilegeToSee switch
    {
        "N" => true, // tutto il menu
        "1" => r.Pers1,
        "2" => r.Pers2,
        "3" => r.Pers3,
        "4" => r.Pers4,
        "5" => r.Pers5,
        _ => false, // scale ignoto → fail-closed
    };
}
