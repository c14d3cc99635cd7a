/*
 * Handles SQL Server login passwords for application users: whether a user may change one, whether
 * a change is required, and applying a change. Change runs CanChange, then LoadPolicy with
 * UserOptionsRules.ValidatePassword, then SqlAuthService.Authenticate with the old password, and
 * only after all pass alters the login and stamps NGT_UTENTI. Each public method opens and
 * disposes its own connection from the factory. IsSa shuts out blank user codes and the sa login
 * before any query.
 */
using Dapper;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.User;
using Syrilio.UserOptions;

namespace Syrilio.Auth;

public class PasswordService
{
    private readonly IDbConnectionFactory _db;
    private readonly SqlAuthService _auth;

    public PasswordService(IDbConnectionFactory db, SqlAuthService auth)
    {
        _db = db; _auth = auth;
    }

    /// <summary>
    /// Returns Force, an Expired flag and whether the user code is a SQL login. Expired is 'Y' only
    /// when expiry is on and more days have passed than PWD_EXPIRATION_DAYS, with null counting as
    /// 0: with 90 days configured, a change 91 days ago gives 'Y' and one 90 days ago gives 'N'.
    /// </summary>
    internal const string RequiredChangeSql = @"
        SELECT U.FORCE_CHANGE_PASSWORD Force,
               CASE WHEN P.PWD_EXPIRATION='Y'
                         AND DATEDIFF(day,U.PASSWORD_CHANGE_DATETIME,GETDATE()) > ISNULL(P.PWD_EXPIRATION_DAYS,0)
                    THEN 'Y' ELSE 'N' END Expired,
               CASE WHEN EXISTS (SELECT 1 FROM sys.sql_logins L WHERE L.name=@code) THEN 'Y' ELSE 'N' END SqlLogin
        FROM NGT_UTENTI U
        CROSS JOIN (SELECT TOP (1) PWD_EXPIRATION, PWD_EXPIRATION_DAYS FROM TAB_PARAMETRI_1) P
        WHERE U.ID_UTENTE=@id";

    internal const string PolicySql =
        "SELECT TOP (1) LUN_PWD_OBBL Complex, CAST(ISNULL(LUN_PWD,0) AS int) Minimum FROM TAB_PARAMETRI_1";

    /// <summary>
    /// The login's password is set through dynamic SQL built from parameters, then the forced
    /// change flag is cleared and the change date stamped.
    /// </summary>
    internal const string ChangeSql = @"
        DECLARE @sql nvarchar(max) = N'ALTER LOGIN ' + QUOTENAME(@code) + N' WITH PASSWORD = ' + QUOTENAME(@pwd, '''');
        EXEC (@sql);
        UPDATE NGT_UTENTI SET FORCE_CHANGE_PASSWORD='N', PASSWORD_CHANGE_DATETIME=GETDATE() WHERE ID_UTENTE=@id";

    /// <summary>
    /// Checks, in order: the user may change it here, UserOptionsRules.ValidatePassword holds with
    /// the loaded policy, the current password signs in. Each failure is an ApiException; nothing
    /// is written before.
    /// </summary>
    public virtual void Change(Utente user, string? oldPassword, string? newPassword, string? confirmation)
    {
        if (!CanChange(user.CodUtente)) throw ApiException.Forbidden("Cambio password non consentito per questo utente");
        var policy = LoadPolicy();
        // Null inputs become empty strings, so the validation rules see them as blank values.
        UserOptionsRules.ValidatePassword(user.CodUtente!, oldPassword ?? "", newPassword ?? "", confirmation ?? "", policy.Complex, policy.Minimum);
        if (!_auth.Authenticate(user.CodUtente!, oldPassword ?? "")) throw ApiException.Validation("oldPassword", "Password attuale errata");
        using var c = _db.Create();
        c.Execute(ChangeSql, new { code = user.CodUtente, pwd = newPassword, id = user.Id });
    }

    public virtual bool CanChange(string? userCode)
    {
        if (IsSa(userCode)) return false;
        using var c = _db.Create();
        // Allowed only when exactly one row in sys.sql_logins matches the code, so users without a
        // SQL login cannot change it here.
        return HasSqlLogin(c, userCode!);
    }

    public virtual PasswordPolicy LoadPolicy()
    {
        using var c = _db.Create();
        return LoadPolicy(c);
    }

    public virtual string? RequiredChange(Utente user)
    {
        if (IsSa(user.CodUtente)) return null;
        using var c = _db.Create();
        // A missing user row yields the default tuple with null fields, so SqlLogin is not 'Y' and
        // the method returns null, just as it does for non-SQL logins.
        var row = c.QuerySingleOrDefault<(string Force, string Expired, string SqlLogin)>(
            RequiredChangeSql, new { id = user.Id, code = user.CodUtente });
        return row.SqlLogin == "Y"
            ? PasswordChange.ReasonOf(row.Force == "Y", row.Expired == "Y")
            : null;
    }

    private static bool IsSa(string? userCode) =>
        string.IsNullOrWhiteSpace(userCode) || string.Equals(userCode, "sa", StringComparison.OrdinalIgnoreCase);

    private static bool HasSqlLogin(System.Data.IDbConnection c, string userCode) =>
        c.ExecuteScalar<int>("SELECT COUNT(*) FROM sys.sql_logins WHERE name=@name", new { name = userCode }) == 1;

    private static PasswordPolicy LoadPolicy(System.Data.IDbConnection c)
    {
        // QuerySingle throws when the parameter table is empty, and TOP (1) stops extra rows from
        // making it fail. Complex is true only for 'Y'.
        var row = c.QuerySingle<(string Complex, int Minimum)>(PolicySql);
        return new PasswordPolicy(Complex: row.Complex == "Y", Minimum: row.Minimum);
    }
}
