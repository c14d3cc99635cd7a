using System.Data;
using Dapper;

namespace Syrilio.Common;

/// <summary>
/// Scope-based user visibility (TAB_PARAMETRI_1.ENABLE_SCOPE_BASED_USER_VISIBILITY = 'Y'): a user is
/// visible when it holds a role in a scope (EVA_RUOLI_AMBITO) the caller may view.
/// </summary>
public static class ScopeVisibilityFlag
{
    /// <summary>Whether the parameter is on.</summary>
    public static bool Read(IDbConnection conn, IDbTransaction? tx)
        => string.Equals(conn.ExecuteScalar<string>(
            "SELECT TOP 1 ENABLE_SCOPE_BASED_USER_VISIBILITY FROM TAB_PARAMETRI_1", transaction: tx)?.Trim(), "Y",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>SQL condition: the user in <paramref name="userColumn"/> holds a role in a scope that
    /// the caller (parameter @userId) may view.</summary>
    public static string UserInVisibleAmbito(string userColumn) => $"""
        {userColumn} IN (SELECT ER.ID_UTENTE FROM EVA_RUOLI_AMBITO ER
                  WHERE ER.ID_AMBITO IN (SELECT ERA.ID_AMBITO FROM EVA_RUOLI_AMBITO ERA
                                         WHERE ERA.ID_UTENTE = @userId AND ERA.VISUALIZZA = 'Y'))
        """;
}
