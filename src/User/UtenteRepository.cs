/*
 * Reads users and avatars from SQL Server with Dapper. Each method opens its own connection from
 * the factory and disposes it on return, so nothing is cached between calls. User queries share
 * one SELECT that attaches a single employee id, taken first from a record with STATO 'A' and then
 * by lowest ID_DIPENDENTE.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.User;

public class UtenteRepository : IUtenteAttivo
{
    private readonly IDbConnectionFactory _db;
    public UtenteRepository(IDbConnectionFactory db) => _db = db;

    // CAN_LOGIN / ATTIVO con la regola legacy: solo valore 'Y' = true.
    // LIGHT_LOGIN ('Y') abilita la login light; ID_DIPENDENTE è la prima
    // anagrafica collegata, preferendo quella attiva.
    private const string SelectUtente = @"
        SELECT u.ID_UTENTE, u.COD_UTENTE, u.DESCR_UTENTE, u.ATTIVO, u.CAN_LOGIN, u.TIPO_UTENTE, u.LIGHT_LOGIN, u.IS_NES_UTENTE,
               (SELECT TOP 1 p.ID_DIPENDENTE FROM PER_ANAGRAFICA p
                  WHERE p.ID_UTENTE = u.ID_UTENTE
                  ORDER BY CASE WHEN p.STATO = 'A' THEN 0 ELSE 1 END, p.ID_DIPENDENTE) AS ID_DIPENDENTE
        FROM NGT_UTENTI u";

    /// <summary>
    /// Values are passed as Dapper parameters rather than concatenated into the SQL text.
    /// </summary>
    private const string FindByCod = SelectUtente + " WHERE u.COD_UTENTE = @codUtente";
    private const string FindByIdSql = SelectUtente + " WHERE u.ID_UTENTE = @idUtente";

    public virtual Utente? FindByCodUtente(string codUtente)
    {
        using var conn = _db.Create();
        // The query has no ORDER BY. If COD_UTENTE is duplicated, the row kept is whichever the
        // server returns first.
        var row = conn.Query(FindByCod, new { codUtente }).FirstOrDefault();
        // The dynamic Dapper row is read as a column dictionary so that FromRow can look up
        // columns by name.
        return row is null ? null : Utente.FromRow(((IDictionary<string, object?>)row).AsDict());
    }

    /// <summary>Ricarica l'utente per id.</summary>
    public Utente? FindById(int idUtente)
    {
        using var conn = _db.Create();
        var row = conn.Query(FindByIdSql, new { idUtente }).FirstOrDefault();
        return row is null ? null : Utente.FromRow(((IDictionary<string, object?>)row).AsDict());
    }

    /// <summary>L'utente è ancora attivo nel DB (letto ogni volta, senza cache).</summary>
    public bool IsAttivo(int idUtente)
    {
        using var conn = _db.Create();
        // This returns false both when the user does not exist and when ATTIVO is anything other
        // than 'Y'.
        return conn.ExecuteScalar<int>(
            "SELECT CASE WHEN EXISTS (SELECT 1 FROM NGT_UTENTI WHERE ID_UTENTE = @idUtente AND ATTIVO = 'Y') THEN 1 ELSE 0 END",
            new { idUtente }) == 1;
    }

    /// <summary>Foto del dipendente dell'utente per l'avatar:
    /// la PRIMA anagrafica con foto, preferita per record attivo
    /// (stessa scelta di ID_DIPENDENTE) e poi per id. Null se non c'è
    /// anagrafica o l'operatore non ha una foto.</summary>
    private const string FindAvatarSql = @"
        SELECT TOP 1 FOTO FROM PER_ANAGRAFICA
        WHERE ID_UTENTE = @idUtente AND FOTO IS NOT NULL
        ORDER BY CASE WHEN STATO = 'A' THEN 0 ELSE 1 END, ID_DIPENDENTE";

    public byte[]? FindAvatar(int idUtente)
    {
        using var conn = _db.Create();
        // The photo can come from a different record than ID_DIPENDENTE. This happens when the
        // preferred record has no photo, because the filter on FOTO is applied before the
        // ordering. If no row matches, the result is null.
        return conn.QueryFirstOrDefault<byte[]>(FindAvatarSql, new { idUtente });
    }
}
