/*
 * Implements the Applications Manager part of OpzioniRepository: listing and saving users' login
 * flags, checking and deleting menu folders and QApps, creating users with their SQL Server
 * logins, resetting passwords and database users, deleting users and copying per-user rows from
 * one user to others. Each NGT_UTENTI row is paired with a server login and database user of the
 * same code, created through dynamic SQL quoted with QUOTENAME. Writes that touch several tables
 * open a connection, begin one transaction and hand it to every helper, so their row changes
 * commit together or not at all. The database owner's login and the database name, read by
 * AdminAndPrefix, feed the administrator protection and the code checks.
 */
using System.Data;
using System.Security.Cryptography;
using Dapper;
using Syrilio.Common;

namespace Syrilio.Opzioni;

/// <summary>
/// Applications Manager: users and their logins, shared access, menu folders, QApps and user
/// duplication. NGT_UTENTI is the user table; each user signs in with a SQL Server login of the
/// same code, mapped to a database user.
/// </summary>
public sealed partial class OpzioniRepository
{
    /// <summary>The administrator is the database owner's login; the login prefix is the database name.</summary>
    private const string AdminAndPrefixSql = "SELECT SUSER_SNAME(owner_sid) AdminUserName, DB_NAME() Prefix FROM sys.databases WHERE name=DB_NAME()";

    /// <summary>
    /// Reads the owner's login and the database name as one row; a null name becomes an empty
    /// prefix, while a null owner stays null for the protection checks.
    /// </summary>
    private static (string? Admin, string Prefix) AdminAndPrefix(IDbConnection c, IDbTransaction? tx = null)
    {
        var r = c.QuerySingle(AdminAndPrefixSql, null, tx);
        return ((string?)r.AdminUserName, (string?)r.Prefix ?? "");
    }

    private static string NewPassword()
    {
        // The alphabet leaves out I, O, l, 0 and 1, characters that read alike.
        const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789";
        // The fixed "A1" start means every password is 14 characters and holds an uppercase letter
        // and a digit whatever the 12 random draws give; RandomNumberGenerator supplies the draws.
        return "A1" + new string(Enumerable.Range(0, 12).Select(_ => chars[RandomNumberGenerator.GetInt32(chars.Length)]).ToArray());
    }

    /// <summary>Creates (or re-creates) the login and the database user of a code, with the given password.</summary>
    private static void CreateLogin(IDbConnection c, IDbTransaction? tx, string code, string password)
        => c.Execute("""
            DECLARE @sql nvarchar(max);
            IF SUSER_ID(@code) IS NULL
              SET @sql = N'CREATE LOGIN ' + QUOTENAME(@code) + N' WITH PASSWORD = ' + QUOTENAME(@pwd, '''') + N', CHECK_POLICY = OFF'
            ELSE
              SET @sql = N'ALTER LOGIN ' + QUOTENAME(@code) + N' WITH PASSWORD = ' + QUOTENAME(@pwd, '''');
            EXEC (@sql);
            IF DATABASE_PRINCIPAL_ID(@code) IS NOT NULL
            BEGIN SET @sql = N'DROP USER ' + QUOTENAME(@code); EXEC (@sql); END
            SET @sql = N'CREATE USER ' + QUOTENAME(@code) + N' FOR LOGIN ' + QUOTENAME(@code);
            EXEC (@sql);
            """, new { code, pwd = password }, tx);

    /// <summary>
    /// Opens its own connection and refuses, as Forbidden, a username that IsProtectedAppManUser
    /// matches against the owner login.
    /// </summary>
    public void RequireUnprotectedAppManUser(string? username)
    {
        using var c = _db.Create();
        if (IsProtectedAppManUser(username, AdminAndPrefix(c).Admin))
            throw ApiException.Forbidden("L'utente amministratore non può essere usato qui");
    }

    /// <summary>
    /// A read-only view of the applications section, limited to the applications for which
    /// NGT_PRIVILEGI holds a row of the given user.
    /// </summary>
    public OpzioniData LoadAppManApplicationOverview(string sectionKey, int userId)
        => Load(Section("appman", "applicazioni") with
        {
            FilterSql = "EXISTS(SELECT 1 FROM NGT_PRIVILEGI P WHERE P.ID_APPLICAZIONE=T.ID_APPLICAZIONE AND P.ID_UTENTE=@userId)",
            CanInsert = false, CanUpdate = false, CanDelete = false
        }, new { userId });

    /// <summary>
    /// The upgrade progress table shown as a section with no key columns and every write disabled.
    /// </summary>
    public OpzioniData LoadAppManChangeLog()
        => Load(new OpzioniCatalog.Section("log-modifiche", "Log modifiche", "NGT_ONE_WAY_UPGRADER_PROGRESS", [], CanInsert: false, CanDelete: false, CanUpdate: false));

    public AppManSharedAccessData LoadAppManSharedAccess()
    {
        using var c = _db.Create();
        // Only active users are listed; the Y/N login flags come back as bits and nulls as 0 or
        // empty text.
        var users = c.Query<AppManSharedUser>(sql: """
            SELECT ID_UTENTE UserId, ISNULL(PROF_ID,0) ProfId, ISNULL(COD_UTENTE,'') Code, ISNULL(DESCR_UTENTE,'') Description,
            CAST(CASE WHEN CAN_LOGIN='Y' THEN 1 ELSE 0 END AS bit) CanLogin, CAST(CASE WHEN LIGHT_LOGIN='Y' THEN 1 ELSE 0 END AS bit) LightLogin
            FROM NGT_UTENTI WHERE ATTIVO='Y' ORDER BY DESCR_UTENTE
            """).ToList();
        // Users are grouped by PROF_ID (null read as 0) into companies captioned with the id in
        // invariant text; each company reports whether any user can log in, how many can, and how
        // many users it has.
        var companies = users.GroupBy(u => u.ProfId).Select(g => new AppManSharedCompany(g.Key, g.Key.ToString(System.Globalization.CultureInfo.InvariantCulture),
            true, g.Any(u => u.CanLogin), g.Count(u => u.CanLogin), g.Count())).ToList();
        // The two totals split login-enabled users into full and light, e.g. five users who can
        // log in, two of them light, give 3 and 2.
        return new AppManSharedAccessData(companies, users, users.Count(u => u.CanLogin && !u.LightLogin), users.Count(u => u.CanLogin && u.LightLogin));
    }

    public void SaveAppManSharedAccess(AppManSharedAccessWrite write)
    {
        using var c = _db.Create();
        c.Open();
        using var tx = c.BeginTransaction();
        // Dapper runs the UPDATE once for each element of the sequence inside the transaction; a
        // null Users list updates nothing, and users absent from the list keep their flags.
        c.Execute(sql: "UPDATE NGT_UTENTI SET CAN_LOGIN=@canLogin, LIGHT_LOGIN=@light WHERE ID_UTENTE=@id",
            param: (write.Users ?? []).Select(u => new { id = u.UserId, canLogin = u.CanLogin ? "Y" : "N", light = u.LightLogin ? "Y" : "N" }), tx);
        tx.Commit();
    }

    public void ValidateAppManSharedExternal(IReadOnlyDictionary<string, System.Text.Json.JsonElement> values, IReadOnlyDictionary<string, System.Text.Json.JsonElement>? key)
    {
        // Any field whose name contains DESCR, in any case, must not be blank; the first blank one
        // is refused with the standard missing-value message.
        foreach (var kv in Clr(values))
            if (kv.Key.Contains("DESCR", StringComparison.OrdinalIgnoreCase) && OpzioniLegacyRules.Blank(kv.Value))
                throw ApiException.Validation(kv.Key, OpzioniRequiredRule.MissingMessage(kv.Key));
    }

    public void DeleteAppManSharedExternal(OpzioniCatalog.Section section, OpzioniWrite write) => Delete(section, write);

    /// <summary>A menu folder is deleted only when no menu item or application is still in it.</summary>
    public void DeleteAppManMenuFolder(OpzioniCatalog.Section section, OpzioniWrite write)
    {
        // The folder id comes from the key when one is sent, otherwise from the values, under the
        // section's first key column.
        var id = Clr(write.Key ?? write.Values)[section.KeyColumns[0]];
        using var c = _db.Create();
        // A single menu item in the folder blocks the delete with a validation error on the
        // delete-usage field.
        if (c.ExecuteScalar<int>(sql: "SELECT COUNT(*) FROM NGT_MENUITEMS WHERE ID_FOLDER=@id", param: new { id }) > 0)
            throw ApiException.Validation(OpzioniDeleteUsage.Field, "La cartella contiene elementi di menu");
        Delete(section, write);
    }

    /// <summary>The folder a QApp or menu item is assigned to must exist.</summary>
    public void ValidateAppManFolderAssignment(string sectionKey, OpzioniWrite write)
    {
        var values = Clr(write.Values);
        // A write without ID_FOLDER, or with an empty id, passes unchecked; only a filled id must
        // match a row of NGT_MENUFOLDERS.
        if (!values.TryGetValue("ID_FOLDER", out var folder) || !OpzioniLegacyRules.FilledId(folder)) return;
        using var c = _db.Create();
        if (c.ExecuteScalar<int>(sql: "SELECT COUNT(*) FROM NGT_MENUFOLDERS WHERE ID_FOLDER=@folder", param: new { folder }) == 0)
            throw ApiException.Validation("ID_FOLDER", OpzioniReferenceRule.UnknownMessage("Cartella", folder!));
    }

    public AppManQAppDeleteInfo? FindAppManQApp(int id)
    {
        using var c = _db.Create();
        // Null both when the id does not exist and when the application is not a web QApp, so
        // ordinary applications are never returned here.
        return c.QuerySingleOrDefault<AppManQAppDeleteInfo>(sql: """
            SELECT ID_APPLICAZIONE Id, ISNULL(COD_APPLICAZIONE,'') Name, ISNULL(DESCR_APPLICAZIONE,'') Description, ISNULL(WEBURL,'') WebUrl
            FROM NGT_APPLICAZIONI WHERE ID_APPLICAZIONE=@id AND ISNULL(IS_QAPPWEB,'N')='Y'
            """, param: new { id });
    }

    /// <summary>
    /// The key is parsed with the invariant culture; an id that FindAppManQApp does not return
    /// becomes NotFound.
    /// </summary>
    public AppManQAppDeleteInfo PrepareAppManQAppDelete(OpzioniCatalog.Section section, OpzioniWrite write)
        => FindAppManQApp(Convert.ToInt32(Clr(write.Key ?? write.Values)[section.KeyColumns[0]], System.Globalization.CultureInfo.InvariantCulture))
           ?? throw ApiException.NotFound("QApp non disponibile");

    /// <summary>Removes a QApp from local data: its commands, data, privileges and the application row.</summary>
    public void CascadeDeleteAppManQApp(int id, string description)
    {
        using var c = _db.Create();
        c.Open();
        using var tx = c.BeginTransaction();
        // Commands, data and privileges go before the NGT_APPLICAZIONI row; an exception before
        // Commit leaves the transaction uncommitted, so the four deletes stand or fall together.
        c.Execute(sql: """
            DELETE FROM NGT_QAPPS_COMMANDS WHERE ID_APPLICAZIONE=@id;
            DELETE FROM NGT_QAPPS_DATA WHERE ID_APPLICAZIONE=@id;
            DELETE FROM NGT_PRIVILEGI WHERE ID_APPLICAZIONE=@id;
            DELETE FROM NGT_APPLICAZIONI WHERE ID_APPLICAZIONE=@id;
            """, param: new { id }, tx);
        tx.Commit();
    }

    public AppManQAppFilterChoices LoadAppManQAppFilterChoices()
    {
        using var c = _db.Create();
        // Class 0 is left out; classes follow SEQUENZA and then description, each selectable, with
        // HIDDEN='Y' passed on as a flag.
        var classes = c.Query<AppManQAppFilterChoice>(sql: """
            SELECT ID_CLASSE Id, ISNULL(DESCR_CLASSE,'') Descr, CAST(1 AS bit) Selectable, CAST(CASE WHEN HIDDEN='Y' THEN 1 ELSE 0 END AS bit) Hidden
            FROM EVA_CLASSI_EVENTO WHERE ID_CLASSE<>0 ORDER BY SEQUENZA, DESCR_CLASSE
            """).ToList();
        // The fixed all-events choice is placed ahead of the database classes.
        return new AppManQAppFilterChoices([AppManQAppCommandFilters.TuttiGliEventi, .. classes], AppManQAppCommandFilters.TipiBase);
    }

    private static List<AppManNamedOption> Departments(IDbConnection c)
        => c.Query<AppManNamedOption>(sql: "SELECT ID_REPARTO Id, ISNULL(DESCR_REPARTO,'') Description FROM NGT_REPARTI ORDER BY DESCR_REPARTO").ToList();

    public AppManUserDefaults LoadAppManUserDefaults()
    {
        using var c = _db.Create();
        var prefix = AppManUserRename.ValidPrefix(AdminAndPrefix(c).Prefix);
        // Companies are the distinct PROF_ID values of the users, null read as 0, captioned with
        // the number itself.
        var companies = c.Query<AppManNamedOption>(sql: "SELECT DISTINCT ISNULL(PROF_ID,0) Id, CAST(ISNULL(PROF_ID,0) AS varchar(20)) Description FROM NGT_UTENTI").ToList();
        return new AppManUserDefaults(prefix, Departments(c), companies);
    }

    private sealed record Seats(int LoginUsers, int LicenseCount, bool LightLoginEnabled);

    private static Seats LoadSeats(IDbConnection c)
    {
        // One row of three scalar subqueries: active users allowed to log in, and the licence
        // counts from the first TAB_PARAMETRI_1 row, nulls read as 0.
        var r = c.QuerySingle(sql: """
            SELECT (SELECT COUNT(*) FROM NGT_UTENTI u WHERE u.ATTIVO='Y' AND u.CAN_LOGIN='Y') LoginUsers,
            (SELECT TOP 1 ISNULL(NUMBER_LICENSE,0) FROM TAB_PARAMETRI_1) LicenseCount,
            (SELECT TOP 1 ISNULL(NUMBER_LIGHT_LICENSE,0) FROM TAB_PARAMETRI_1) LightLicenses
            """);
        // Light login counts as enabled as soon as one light licence is configured: 0 gives false,
        // 3 gives true.
        return new Seats(Convert.ToInt32(r.LoginUsers), Convert.ToInt32(r.LicenseCount), Convert.ToInt32(r.LightLicenses) > 0);
    }

    /// <summary>
    /// Mail sending is taken as available when the first parameters row has a non-blank HOST; no
    /// row yields null and so false.
    /// </summary>
    private static bool MailSenderEnabled(IDbConnection c)
        => !string.IsNullOrWhiteSpace(c.ExecuteScalar<string?>(sql: "SELECT TOP 1 HOST FROM TAB_PARAMETRI_1"));

    public AppManUserSummary LoadAppManUserSummary(int userId)
    {
        using var c = _db.Create();
        var (admin, prefix) = AdminAndPrefix(c);
        var seats = LoadSeats(c);
        // Ids of the users flagged IS_NES_UTENTE, passed through for the summary.
        var nes = c.Query<int>(sql: "SELECT ID_UTENTE FROM NGT_UTENTI WHERE IS_NES_UTENTE='Y'").ToList();
        // A null owner login is sent as an empty string.
        return new AppManUserSummary(AppManUserRename.ValidPrefix(prefix), seats.LoginUsers, seats.LicenseCount, false,
            MailSenderEnabled(c), seats.LightLoginEnabled, admin ?? "", nes);
    }

    public AppManUserWizardData LoadAppManUserWizardData(int userId)
    {
        using var c = _db.Create();
        var prefix = AppManUserRename.ValidPrefix(AdminAndPrefix(c).Prefix);
        var seats = LoadSeats(c);
        var types = c.Query<AppManPersonnelType>(sql: "SELECT ID_TIPO_ANAGR Id, ISNULL(DESCR_TIPO_ANAGR,'') Description FROM PER_TIPI_ANAGR ORDER BY DESCR_TIPO_ANAGR").ToList();
        // Candidates are personnel with no linked user (null or 0) and no termination date, by
        // surname and name. Each gets a SuggestedLogin: prefix, then first letter of the name and
        // the surname, only ASCII letters and digits, lowercased; the prefix keeps its case. With
        // prefix "XY", name "Ugo", surname "Dal Bò": 'U' + "DalB" (space and ò dropped) gives
        // "XYudalb".
        var personnel = c.Query(sql: """
            SELECT P.ID_DIPENDENTE, ISNULL(P.COGNOME,'') COGNOME, ISNULL(P.NOME,'') NOME, ISNULL(T.DESCR_TIPO_ANAGR,'') TIPO
            FROM PER_ANAGRAFICA P LEFT JOIN PER_TIPI_ANAGR T ON T.ID_TIPO_ANAGR=P.ID_TIPO_ANAGR
            WHERE ISNULL(P.ID_UTENTE,0)=0 AND P.DATA_CESSAZIONE IS NULL ORDER BY P.COGNOME, P.NOME
            """).Select(r => new AppManPersonnelCandidate(Convert.ToInt32(r.ID_DIPENDENTE), (string)r.COGNOME, (string)r.NOME, (string)r.TIPO,
                SuggestedLogin(prefix, (string)r.COGNOME, (string)r.NOME))).ToList();
        return new AppManUserWizardData(prefix, seats.LoginUsers, seats.LicenseCount, false, MailSenderEnabled(c), seats.LightLoginEnabled,
            Departments(c), types, personnel);
    }

    /// <summary>Prefix, first letter of the name and the surname, letters and digits only.</summary>
    private static string SuggestedLogin(string prefix, string surname, string name)
        => prefix + new string((name.Trim().Take(1).Concat(surname.Trim())).Where(char.IsAsciiLetterOrDigit).ToArray()).ToLowerInvariant();

    /// <summary>The checks a user's new code passes: the code rules and no other user (than <paramref name="id"/>) with it.</summary>
    private static void CheckNewCode(IDbConnection c, IDbTransaction tx, string oldCode, string code, int id)
    {
        // Owner and prefix are read inside the caller's transaction.
        var (admin, prefix) = AdminAndPrefix(c, tx);
        // AppManUserRename.Problem judges the code against the old code, the owner login and the
        // prefix; its message becomes the COD_UTENTE error.
        if (AppManUserRename.Problem(oldCode, code, admin, prefix, false) is { } problem) throw ApiException.Validation("COD_UTENTE", problem);
        // The uniqueness count skips the row with this id, so a rename may keep the user's own
        // code; InsertUser passes 0.
        if (c.ExecuteScalar<int>(sql: "SELECT COUNT(*) FROM NGT_UTENTI WHERE COD_UTENTE=@code AND ID_UTENTE<>@id", param: new { code, id }, tx) > 0)
            throw ApiException.Validation("COD_UTENTE", AppManUserRename.DuplicateMessage);
    }

    /// <summary>
    /// A users-section write that changes COD_UTENTE: the new code passes the creation checks, the old
    /// database user is dropped as deletion drops it, and the login is created under the new code with a new password.
    /// </summary>
    private static AppManRenamedLogin? RenameLogin(IDbConnection c, IDbTransaction tx, IDictionary<string, object?> stored, IReadOnlyDictionary<string, object?> values)
    {
        var oldCode = AppManUserRename.StoredCode(stored);
        // When NewCode yields no code the write renames no login and returns null.
        if (AppManUserRename.NewCode(oldCode, values) is not { } code) return null;
        CheckNewCode(c, tx, oldCode, code, Convert.ToInt32(stored["ID_UTENTE"], System.Globalization.CultureInfo.InvariantCulture));
        // The database user of the old code is dropped when present, as deletion drops it.
        c.Execute(sql: """
            IF DATABASE_PRINCIPAL_ID(@oldCode) IS NOT NULL
            BEGIN DECLARE @sql nvarchar(max) = N'DROP USER ' + QUOTENAME(@oldCode); EXEC (@sql); END
            """, param: new { oldCode }, tx);
        // The new code gets a fresh random password, returned so the caller can hand it on.
        var password = NewPassword();
        CreateLogin(c, tx, code, password);
        return new AppManRenamedLogin(code, password);
    }

    private int InsertUser(IDbConnection c, IDbTransaction tx, string code, string description, int departmentId, int? employeeId)
    {
        CheckNewCode(c, tx, "", code, 0);
        // The id is drawn from the NGTN_UTENTI sequence inside the same transaction as the insert.
        var id = Sequences.NextId(c, tx, "NGTN_UTENTI");
        // A new user starts active, allowed to log in and forced to change the password at the
        // next sign-in.
        c.Execute(sql: """
            INSERT INTO NGT_UTENTI (ID_UTENTE, COD_UTENTE, DESCR_UTENTE, ID_REPARTO, ATTIVO, CAN_LOGIN, FORCE_CHANGE_PASSWORD)
            VALUES (@id, @code, @description, @departmentId, 'Y', 'Y', 'Y')
            """, param: new { id, code, description, departmentId }, tx);
        // When an employee is given, the personnel record is linked to the new user.
        if (employeeId is not null)
            c.Execute(sql: "UPDATE PER_ANAGRAFICA SET ID_UTENTE=@id WHERE ID_DIPENDENTE=@employeeId", param: new { id, employeeId }, tx);
        return id;
    }

    private AppManCreatedCredential CreateForEmployee(IDbConnection c, IDbTransaction tx, int employeeId, string loginName, int departmentId)
    {
        // The description is surname and name, trimmed; a missing employee throws NotFound, which
        // also undoes earlier items of the same batch since the transaction is never committed.
        var description = c.ExecuteScalar<string?>(sql: "SELECT LTRIM(RTRIM(ISNULL(COGNOME,'') + ' ' + ISNULL(NOME,''))) FROM PER_ANAGRAFICA WHERE ID_DIPENDENTE=@employeeId",
            param: new { employeeId }, tx) ?? throw ApiException.NotFound("Dipendente non trovato");
        // The trimmed login name is used both as the user code and as the server login.
        var id = InsertUser(c, tx, loginName.Trim(), description, departmentId, employeeId);
        var password = NewPassword();
        CreateLogin(c, tx, loginName.Trim(), password);
        return new AppManCreatedCredential(id, employeeId, loginName.Trim(), password, "");
    }

    private AppManCreatedCredential CreatePersonnel(IDbConnection c, IDbTransaction tx, AppManNewPersonnelUserWrite w)
    {
        // A new personnel record is drawn from the PERN_ID_DIPENDENTE sequence and a user is then
        // created for it.
        var employeeId = Sequences.NextId(c, tx, "PERN_ID_DIPENDENTE");
        c.Execute(sql: "INSERT INTO PER_ANAGRAFICA (ID_DIPENDENTE, COGNOME, NOME, ID_TIPO_ANAGR) VALUES (@employeeId, @surname, @name, @type)",
            param: new { employeeId, surname = w.Surname?.Trim(), name = w.Name?.Trim(), type = w.PersonnelTypeId }, tx);
        return CreateForEmployee(c, tx, employeeId, w.LoginName, w.DepartmentId);
    }

    /// <summary>
    /// Runs every creation in one transaction and returns their credentials in input order.
    /// </summary>
    private IReadOnlyList<AppManCreatedCredential> InOneTransaction<T>(IEnumerable<T> items, Func<IDbConnection, IDbTransaction, T, AppManCreatedCredential> create)
    {
        using var c = _db.Create();
        c.Open();
        using var tx = c.BeginTransaction();
        // ToList forces each lazy create call to run before Commit, so they all run inside the
        // transaction; one failure leaves none of the rows committed.
        var created = items.Select(i => create(c, tx, i)).ToList();
        tx.Commit();
        return created;
    }

    /// <summary>
    /// One write is wrapped in a list and its single credential returned.
    /// </summary>
    public AppManCreatedCredential CreateAppManPersonnelUser(int currentUserId, AppManNewPersonnelUserWrite write)
        => InOneTransaction([write], CreatePersonnel)[0];

    public IReadOnlyList<AppManCreatedCredential> CreateAppManPersonnelUsers(int currentUserId, AppManNewPersonnelUsersWrite write)
        => InOneTransaction(write.Users ?? [], CreatePersonnel);

    public AppManCreatedCredential CreateAppManUserForPersonnel(int currentUserId, AppManExistingPersonnelUserWrite write)
        => InOneTransaction([write], (c, tx, w) => CreateForEmployee(c, tx, w.EmployeeId, w.LoginName, w.DepartmentId))[0];

    public IReadOnlyList<AppManCreatedCredential> CreateAppManUsersForPersonnel(int currentUserId, AppManExistingPersonnelUsersWrite write)
        => InOneTransaction(write.Users ?? [], (c, tx, w) => CreateForEmployee(c, tx, w.EmployeeId, w.LoginName, w.DepartmentId));

    public int CreateAppManUser(AppManUserCreate write)
    {
        using var c = _db.Create();
        c.Open();
        using var tx = c.BeginTransaction();
        // InsertUser applies the code checks and writes the defaults first.
        var id = InsertUser(c, tx, write.Code.Trim(), write.Description, write.DepartmentId, null);
        static string Y(bool b) => b ? "Y" : "N";
        // The update replaces the defaults, including ATTIVO and CAN_LOGIN, with the request's
        // values in the same transaction.
        c.Execute(sql: """
            UPDATE NGT_UTENTI SET TIPO_UTENTE=@UserType, ATTIVO=@active, PROF_ID=@CompanyId, CAN_LOGIN=@canLogin, LIGHT_LOGIN=@light, IS_NES_UTENTE=@nes,
            TEMPLATES=@templates, EMAIL_NOTIFICATIONS=@emailNotifications, IS_PROF_ADMIN=@companyAdmin
            WHERE ID_UTENTE=@id
            """, param: new { id, write.UserType, active = Y(write.Active), write.CompanyId, canLogin = Y(write.CanLogin), light = Y(write.LightLogin), nes = Y(write.NesUser),
                templates = Y(write.Templates), emailNotifications = Y(write.EmailNotifications), companyAdmin = Y(write.CompanyAdmin) }, tx);
        // A non-empty temporary password from the request is used as is; otherwise a random one is
        // made.
        CreateLogin(c, tx, write.Code.Trim(), string.IsNullOrEmpty(write.TemporaryPassword) ? NewPassword() : write.TemporaryPassword);
        tx.Commit();
        return id;
    }

    public AppManPasswordResetResult ResetAppManUserPassword(int userId, string currentUserCode)
    {
        using var c = _db.Create();
        var code = c.ExecuteScalar<string?>(sql: "SELECT COD_UTENTE FROM NGT_UTENTI WHERE ID_UTENTE=@userId", param: new { userId })
            ?? throw ApiException.NotFound("Utente non trovato");
        // Neither the protected administrator nor the caller's own code, compared in any case, can
        // be reset here.
        if (IsProtectedAppManUser(code, AdminAndPrefix(c).Admin) || string.Equals(code, currentUserCode, StringComparison.OrdinalIgnoreCase))
            throw ApiException.Forbidden("La password di questo utente non può essere reimpostata qui");
        var password = NewPassword();
        // The password change and the FORCE_CHANGE_PASSWORD flag are sent as one batch, with no
        // transaction.
        c.Execute(sql: """
            DECLARE @sql nvarchar(max) = N'ALTER LOGIN ' + QUOTENAME(@code) + N' WITH PASSWORD = ' + QUOTENAME(@pwd, '''');
            EXEC (@sql);
            UPDATE NGT_UTENTI SET FORCE_CHANGE_PASSWORD='Y' WHERE ID_UTENTE=@userId
            """, param: new { code, pwd = password, userId });
        return new AppManPasswordResetResult(code, password);
    }

    public AppManDatabaseUserResetResult ResetAppManDatabaseUser(int userId)
    {
        using var c = _db.Create();
        var code = c.ExecuteScalar<string?>(sql: "SELECT COD_UTENTE FROM NGT_UTENTI WHERE ID_UTENTE=@userId", param: new { userId })
            ?? throw ApiException.NotFound("Utente non trovato");
        if (IsProtectedAppManUser(code, AdminAndPrefix(c).Admin)) throw ApiException.Forbidden("L'utente amministratore non può essere reimpostato");
        var password = NewPassword();
        // Unlike the password reset, CreateLogin also drops and re-creates the database user for
        // the login, and FORCE_CHANGE_PASSWORD is not set.
        CreateLogin(c, null, code, password);
        return new AppManDatabaseUserResetResult(code, password);
    }

    /// <summary>Deletes a user (not oneself, not the administrator), its privileges and its database user.</summary>
    public void DeleteAppManUser(OpzioniCatalog.Section section, OpzioniWrite write, int currentUserId)
    {
        var id = Convert.ToInt32(Clr(write.Key ?? write.Values)[section.KeyColumns[0]], System.Globalization.CultureInfo.InvariantCulture);
        // Deleting oneself is refused before any connection is opened.
        if (id == currentUserId) throw ApiException.Validation("ID_UTENTE", "Non è possibile eliminare l'utente collegato");
        using var c = _db.Create();
        c.Open();
        using var tx = c.BeginTransaction();
        var code = c.ExecuteScalar<string?>(sql: "SELECT COD_UTENTE FROM NGT_UTENTI WHERE ID_UTENTE=@id", param: new { id }, tx)
            ?? throw ApiException.NotFound("Utente non trovato");
        if (IsProtectedAppManUser(code, AdminAndPrefix(c, tx).Admin)) throw ApiException.Validation("ID_UTENTE", "L'utente amministratore non può essere eliminato");
        // Personnel are unlinked, the user's privileges and calendar permissions, whether given by
        // or to the user, deleted, then the user row; the database user is dropped last.
        c.Execute(sql: """
            UPDATE PER_ANAGRAFICA SET ID_UTENTE=NULL WHERE ID_UTENTE=@id;
            DELETE FROM NGT_PRIVILEGI WHERE ID_UTENTE=@id;
            DELETE FROM NGT_DISPOSIZIONI_PRIVILEGI WHERE ID_UTENTE=@id OR ID_ALTRO_UTENTE=@id;
            DELETE FROM NGT_UTENTI WHERE ID_UTENTE=@id;
            IF DATABASE_PRINCIPAL_ID(@code) IS NOT NULL
            BEGIN DECLARE @sql nvarchar(max) = N'DROP USER ' + QUOTENAME(@code); EXEC (@sql); END
            """, param: new { id, code }, tx);
        tx.Commit();
    }

    public IReadOnlyList<AppManDuplicationUser> LoadAppManDuplicationUsers()
    {
        using var c = _db.Create();
        // EmployeeId is the lowest personnel id linked to the user, or 0 when none is linked.
        return c.Query<AppManDuplicationUser>(sql: """
            SELECT U.ID_UTENTE Id, ISNULL(U.DESCR_UTENTE,'') Description, ISNULL(R.DESCR_REPARTO,'') Department,
            ISNULL((SELECT TOP 1 P.ID_DIPENDENTE FROM PER_ANAGRAFICA P WHERE P.ID_UTENTE=U.ID_UTENTE ORDER BY P.ID_DIPENDENTE),0) EmployeeId,
            CAST(CASE WHEN U.ATTIVO='Y' THEN 1 ELSE 0 END AS bit) Active
            FROM NGT_UTENTI U LEFT JOIN NGT_REPARTI R ON R.ID_REPARTO=U.ID_REPARTO ORDER BY U.DESCR_UTENTE
            """).ToList();
    }

    /// <summary>Copies the source user's privileges and calendar permissions to each target.</summary>
    public AppManDuplicationResult DuplicateAppManUser(AppManDuplicationWrite write)
    {
        // Only these two category keys, in any case, are copied; any other is reported back as not
        // handled.
        var copies = new Dictionary<string, (string Caption, string Table)>(StringComparer.OrdinalIgnoreCase)
        {
            ["privilegi"] = ("Privilegi", "NGT_PRIVILEGI"),
            ["calendar-utenti"] = ("Calendar altri utenti", "NGT_DISPOSIZIONI_PRIVILEGI"),
        };
        using var c = _db.Create();
        c.Open();
        using var tx = c.BeginTransaction();
        var results = new List<AppManDuplicationCategoryResult>();
        foreach (var category in write.Categories ?? [])
        {
            if (!copies.TryGetValue(category, out var copy))
            {
                results.Add(new AppManDuplicationCategoryResult(category, category, false, "Categoria non gestita"));
                continue;
            }
            // The source is skipped among the targets, so duplicating a user onto itself deletes
            // nothing.
            foreach (var target in (write.TargetUserIds ?? []).Where(t => t != write.SourceUserId))
                CopyUserRows(c, tx, copy.Table, write.SourceUserId, target);
            // One result per requested category, in request order.
            results.Add(new AppManDuplicationCategoryResult(category, copy.Caption, true, ""));
        }
        tx.Commit();
        return new AppManDuplicationResult(results);
    }

    /// <summary>Replaces the target's rows of a per-user table with a copy of the source's.</summary>
    private static void CopyUserRows(IDbConnection c, IDbTransaction tx, string table, int source, int target)
    {
        // Columns come from Schema without identity ones; ID_UTENTE is replaced by @target in the
        // select list. For columns ID_UTENTE, ID_APPLICAZIONE, X this builds INSERT INTO [T]
        // ([ID_UTENTE],[ID_APPLICAZIONE],[X]) SELECT @target,[ID_APPLICAZIONE],[X] FROM [T] WHERE
        // ID_UTENTE=@source.
        var cols = Schema(c, table, tx).Where(x => !x.Identity).Select(x => x.Name).ToList();
        var list = string.Join(",", cols.Select(Bracket));
        var select = string.Join(",", cols.Select(x => x.Equals("ID_UTENTE", StringComparison.OrdinalIgnoreCase) ? "@target" : Bracket(x)));
        // The target's rows are deleted before the copy, so the target ends up with exactly the
        // source's rows; only rows keyed by ID_UTENTE are touched, and other columns such as
        // ID_ALTRO_UTENTE keep their values.
        c.Execute($"DELETE FROM {Bracket(table)} WHERE ID_UTENTE=@target; INSERT INTO {Bracket(table)} ({list}) SELECT {select} FROM {Bracket(table)} WHERE ID_UTENTE=@source",
            new { source, target }, tx);
    }
}
