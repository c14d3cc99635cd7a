/*
 * Reads the licence figures (TAB_PARAMETRI_1) and the users who count against them (NGT_UTENTI),
 * and takes the login away from users the administrator picks. A user counts when ATTIVO and
 * CAN_LOGIN are both 'Y'; LIGHT_LOGIN 'Y' makes them a light user instead of a full one.
 */
using System.Data;
using Dapper;

namespace Syrilio.Licenza;

/// <summary>Un utente abilitato all'accesso, come lo vede chi deve togliere i login.</summary>
public sealed record LicenceSeatUser(int Id, string CodUtente, string DescrUtente, bool Light, bool Nes);

public static class LicenceSeatsRepository
{
    private const string Enabled = "u.ATTIVO = 'Y' AND u.CAN_LOGIN = 'Y'";

    public static LicenceSeats Load(IDbConnection db, IDbTransaction? transaction)
    {
        var row = db.QuerySingle(@"
            SELECT (SELECT TOP 1 NUMBER_LICENSE FROM TAB_PARAMETRI_1) AS NUMBER_LICENSE,
                   (SELECT TOP 1 CONCURRENT_LICENSE FROM TAB_PARAMETRI_1) AS CONCURRENT_LICENSE,
                   (SELECT TOP 1 NUMBER_LIGHT_LICENSE FROM TAB_PARAMETRI_1) AS NUMBER_LIGHT_LICENSE,
                   (SELECT COUNT(*) FROM NGT_UTENTI u WHERE " + Enabled + @" AND ISNULL(u.LIGHT_LOGIN, 'N') <> 'Y') AS LOGIN_USERS,
                   (SELECT COUNT(*) FROM NGT_UTENTI u WHERE " + Enabled + @" AND u.LIGHT_LOGIN = 'Y') AS LIGHT_USERS,
                   (SELECT COUNT(*) FROM NGT_UTENTI u WHERE u.IS_NES_UTENTE = 'Y') AS NES_USERS",
            transaction: transaction);
        var r = (IDictionary<string, object?>)row;
        return new LicenceSeats(
            Convert.ToInt32(r["NUMBER_LICENSE"] ?? 0), Equals(r["CONCURRENT_LICENSE"], "Y"),
            Convert.ToInt32(r["LOGIN_USERS"]), Convert.ToInt32(r["NUMBER_LIGHT_LICENSE"] ?? 0),
            Convert.ToInt32(r["LIGHT_USERS"]), Convert.ToInt32(r["NES_USERS"]));
    }

    public static IReadOnlyList<LicenceSeatUser> Users(IDbConnection db) =>
        db.Query(@"
            SELECT u.ID_UTENTE, u.COD_UTENTE, u.DESCR_UTENTE, u.LIGHT_LOGIN, u.IS_NES_UTENTE
            FROM NGT_UTENTI u WHERE " + Enabled + " ORDER BY u.COD_UTENTE")
          .Select(row => (IDictionary<string, object?>)row)
          .Select(r => new LicenceSeatUser(Convert.ToInt32(r["ID_UTENTE"]), r["COD_UTENTE"] as string ?? "",
              r["DESCR_UTENTE"] as string ?? "", Equals(r["LIGHT_LOGIN"], "Y"), Equals(r["IS_NES_UTENTE"], "Y")))
          .ToList();

    /// <summary>Toglie il login (CAN_LOGIN = 'N') agli utenti scelti; chi esegue non lo toglie a sé stesso.</summary>
    public static void RemoveLogins(IDbConnection db, IDbTransaction transaction, int byUserId,
        IReadOnlyList<int> removeLogin, IReadOnlyList<int> removeLight)
    {
        if (removeLogin.Count > 0)
            db.Execute("UPDATE NGT_UTENTI SET CAN_LOGIN = 'N' WHERE ID_UTENTE IN @ids AND ID_UTENTE <> @byUserId AND ISNULL(LIGHT_LOGIN, 'N') <> 'Y'",
                new { ids = removeLogin.ToArray(), byUserId }, transaction);
        if (removeLight.Count > 0)
            db.Execute("UPDATE NGT_UTENTI SET CAN_LOGIN = 'N' WHERE ID_UTENTE IN @ids AND ID_UTENTE <> @byUserId AND LIGHT_LOGIN = 'Y'",
                new { ids = removeLight.ToArray(), byUserId }, transaction);
    }
}
