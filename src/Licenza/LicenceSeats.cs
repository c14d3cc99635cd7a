using Syrilio.User;

namespace Syrilio.Licenza;

/// <summary>Il calcolo delle licenze superate: puro, senza i parametri di licenza e il database, così si prova
/// tutto sapendo quali sono gli utenti con login e quante licenze ci sono.</summary>
public sealed record LicenceSeats(
    /// <summary>Le licenze: zero significa non applicato.</summary>
    int NumberLicense,
    bool Concurrent,
    /// <summary>Gli utenti abilitati all'accesso: superano le licenze se sono di più.</summary>
    int LoginUsers,
    int NumberLightLicense, int LightUsers,
    /// <summary>Gli utenti con il NES.</summary>
    int NesCount)
{
    public const string Code = "LICENCE_SEATS_EXCEEDED";

    /// <summary>Il messaggio a chi può rimediare.</summary>
    public const string AdminMessage = "Il numero di utenti abilitati all'accesso supera le licenze: togliere il login ad alcuni utenti per continuare";

    /// <summary>Il messaggio a tutti gli altri.</summary>
    public const string UserMessage = "Il numero massimo di licenze è già stato raggiunto: contattare l'amministratore di Syrilio";

    /// <summary>Valore iniziale: non sappiamo nulla, non blocca nessuno e verrà riletto subito.</summary>
    public static readonly LicenceSeats Unknown = new(0, false, 0, 0, 0, 0);

    /// <summary>
    /// Zero or a negative value turns every check off, which is why Unknown blocks nobody.
    /// </summary>
    public bool Enforced => NumberLicense > 0;

    public bool LoginLimited => !Concurrent;

    /// <summary>
    /// With concurrent licences the login count never exceeds, so only the Light count can. For
    /// example, 12 login users on 10 licences exceed by 2.
    /// </summary>
    public bool LoginExceeded => Enforced && LoginLimited && LoginUsers > NumberLicense;

    /// <summary>
    /// The Light check ignores Concurrent but still needs Enforced.
    /// </summary>
    public bool LightExceeded => Enforced && LightUsers > NumberLightLicense;

    public bool Exceeded => LoginExceeded || LightExceeded;

    /// <summary>Quanti login togliere per rientrare.</summary>
    public int LoginToRemove => LoginExceeded ? LoginUsers - NumberLicense : 0;

    /// <summary>Quanti login light togliere per rientrare.</summary>
    public int LightToRemove => LightExceeded ? LightUsers - NumberLightLicense : 0;

    /// <summary>L'utente è bloccato: con il login, o da NES se le licenze sono concorrenti o il NES supera il limite.</summary>
    public bool Blocks(Utente user)
        => Exceeded && (!user.NesUser || Concurrent || !NesUsers.WithinLimit(NesCount));

    /// <summary>L'amministratore rimedia, gli altri no.</summary>
    public static bool CanFix(Utente user) => user.IsAdministrator;

    /// <summary>
    /// A blocked administrator is still let in, so someone can always remove the logins.
    /// </summary>
    public bool RefusesLogin(Utente user) => Blocks(user) && !CanFix(user);

    public string MessageFor(Utente user) => CanFix(user) ? AdminMessage : UserMessage;

    /// <summary>Le righe che dicono quanti login togliere per rientrare nelle licenze.</summary>
    public IReadOnlyList<string> Remaining()
    {
        // The list is empty when nothing is exceeded.
        List<string> lines = [];

        if (LoginToRemove > 0)
        {
            // The invariant culture formats the numbers the same whatever the server culture.
            lines.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "Utenti con login: {0} su {1} licenze, togliere il login ad almeno {2}", LoginUsers, NumberLicense, LoginToRemove));
        }

        if (LightToRemove > 0)
        {
            lines.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "Utenti Light: {0} su {1} licenze Light, togliere il login Light ad almeno {2}", LightUsers, NumberLightLicense, LightToRemove));
        }

        return lines;
    }
}
