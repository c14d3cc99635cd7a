/*
 * The access rules a user passes at sign-in once the credentials are good: the user record must
 * allow login (ATTIVO and CAN_LOGIN), the licence seats must not refuse them, and a light-login
 * user gets the list of KORD apps they may execute, which narrows the menu and the visibility.
 */
using Dapper;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Licenza;
using Syrilio.User;

namespace Syrilio.Auth;

public sealed class LoginAccessService
{
    private readonly LicenceSeatsGuard _seats;
    private readonly IDbConnectionFactory _db;

    public LoginAccessService(LicenceSeatsGuard seats, IDbConnectionFactory db)
    {
        _seats = seats;
        _db = db;
    }

    /// <summary>The user as the session will hold it; an ApiException (403) when access is refused.</summary>
    public Utente Resolve(Utente user)
    {
        if (!user.IsLoginAllowed())
            throw ApiException.Forbidden("Utente non abilitato all'accesso");
        // Fresh: a user refused a minute ago may have been let in since, and the reverse.
        var seats = _seats.Fresh();
        if (seats.RefusesLogin(user))
            throw new ApiException(System.Net.HttpStatusCode.Forbidden, LicenceSeats.Code, seats.MessageFor(user));
        return user.LightLogin ? user with { LightKords = LightKords(user.Id) } : user;
    }

    private IReadOnlyList<int> LightKords(int idUtente)
    {
        using var c = _db.Create();
        return c.Query<int>(@"
            SELECT DISTINCT A.KORD_APP
            FROM NGT_PRIVILEGI P
            JOIN NGT_APPLICAZIONI A ON A.ID_APPLICAZIONE = P.ID_APPLICAZIONE
            WHERE P.ID_UTENTE = @idUtente AND P.PRIV_EXECUTE = 'Y' AND A.KORD_APP IS NOT NULL",
            new { idUtente }).ToList();
    }
}
