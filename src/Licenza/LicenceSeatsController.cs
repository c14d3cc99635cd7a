using System.Data;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.User;

namespace Syrilio.Licenza;

/// <summary>Il numero di utenti rispetto alle licenze, da ripristinare qui: togliere il login ad alcuni utenti.</summary>
[Microsoft.AspNetCore.Mvc.ApiController]
[Microsoft.AspNetCore.Mvc.Route(Route)]
public sealed class LicenceSeatsController : Microsoft.AspNetCore.Mvc.ControllerBase
{
    /// <summary>
    /// The middleware keeps this route open, so a blocked user can still reach it.
    /// </summary>
    public const string Route = "/api/licenza/posti";

    private readonly LicenceSeatsGuard _guard;
    private readonly IDbConnectionFactory _db;
    private readonly CurrentUser _current;

    public LicenceSeatsController(LicenceSeatsGuard guard, IDbConnectionFactory db, CurrentUser current)
    {
        _guard = guard;
        _db = db;
        _current = current;
    }

    /// <summary>Lo stato: il numero di utenti rispetto alle licenze, per tutti, e la lista degli utenti abilitati solo
    /// all'amministratore bloccato.</summary>
    [Microsoft.AspNetCore.Mvc.HttpGet]
    public LicenceSeatsView Get()
    {
        Utente user = _current.RequireUser();
        // Fresh, not Current, so the page shows the state now rather than up to a minute old.
        return View(_guard.Fresh(), user);
    }

    /// <summary>Tolgo il login ad alcuni utenti per rientrare nelle licenze, tutto in una transazione.
    /// Solo l'amministratore.</summary>
    [Microsoft.AspNetCore.Mvc.HttpPost]
    public LicenceSeatsView Fix([Microsoft.AspNetCore.Mvc.FromBody] LicenceSeatsFix? fix)
    {
        Utente user = _current.RequireUser();

        // The role is checked before any reread, so a non-administrator gets Forbidden without
        // touching the database.
        if (!LicenceSeats.CanFix(user))
        {
            throw ApiException.Forbidden("Operazione riservata all'amministratore");
        }

        // Dalla lettura del client il numero di utenti può essere cambiato: si ricontrolla prima di togliere i login.
        if (!_guard.Fresh().Exceeded)
        {
            throw ApiException.Conflict("Le licenze non sono superate: gestire i login da AppMan");
        }

        using (IDbConnection db = _db.Create())
        {
            // Serializable isolation keeps the removals apart from concurrent changes to the same
            // rows. If RemoveLogins throws, the transaction is disposed uncommitted and rolled
            // back.
            db.Open();
            using IDbTransaction transaction = db.BeginTransaction(System.Data.IsolationLevel.Serializable);
            // A null body or a missing list removes nobody from that group.
            LicenceSeatsRepository.RemoveLogins(db, transaction, user.Id, fix?.RemoveLogin ?? [], fix?.RemoveLight ?? []);
            transaction.Commit();
        }

        // Rereading after the commit returns the new counts and refreshes the cache for the
        // middleware at once.
        return View(_guard.Fresh(), user);
    }

    private LicenceSeatsView View(LicenceSeats seats, Utente user)
    {
        bool blocked = seats.Blocks(user);
        // The user list is read only for an administrator who is actually blocked. Everyone else
        // gets null.
        bool canFix = blocked && LicenceSeats.CanFix(user);
        IReadOnlyList<LicenceSeatUser>? users = null;

        if (canFix)
        {
            using IDbConnection db = _db.Create();
            users = LicenceSeatsRepository.Users(db);
        }

        // Message is null when the user is not blocked.
        return new LicenceSeatsView(
            blocked, canFix, blocked ? seats.MessageFor(user) : null,
            seats.NumberLicense, seats.LoginLimited, seats.LoginUsers, seats.NumberLightLicense, seats.LightUsers,
            users);
    }
}

public sealed record LicenceSeatsView(
    /// <summary>L'utente è bloccato, con il motivo in Message.</summary>
    bool Blocked,
    /// <summary>Solo l'amministratore vede e toglie i login.</summary>
    bool CanFix,
    string? Message,
    int NumberLicense, bool LoginLimited, int LoginUsers,
    int NumberLightLicense, int LightUsers,
    /// <summary>Gli utenti abilitati: solo per chi può togliere i login.</summary>
    IReadOnlyList<LicenceSeatUser>? Users);

/// <summary>Gli utenti a cui togliere il login e il login Light per rientrare nelle licenze.</summary>
public sealed record LicenceSeatsFix(IReadOnlyList<int> RemoveLogin, IReadOnlyList<int> RemoveLight);
