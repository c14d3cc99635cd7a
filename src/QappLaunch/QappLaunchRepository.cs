using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Syrilio.Common;

namespace Syrilio.QappLaunch;

public class QappLaunchRepository
{
    /// <summary>
    /// A new connection is created per call, and it is disposed at the end of each method.
    /// </summary>
    private readonly Syrilio.Config.IDbConnectionFactory _db;
    public QappLaunchRepository(Syrilio.Config.IDbConnectionFactory db) { _db = db; }

    // riga risolta dal client per il lancio di un'app. Tutti i flag sono
    // normalizzati a bool. PrivExecute può essere null (LEFT JOIN
    // NGT_PRIVILEGI: nessuna riga per l'utente).
    // Solo NGT_APPLICAZIONI ⨝ NGT_PRIVILEGI (id_utente) per l'applicazione richiesta.
    // Mint del token di lancio: INSERT in NGT_TOKENS (ID_UTENTE, VALUE=GUID uppercase,
    // TIME_STAMP=GETDATE(), CONSUMED='N').
    private const string SqlResolve = @"
        SELECT NA.WEBURL                        AS WebUrl,
               NA.IS_QAPPWEB                    AS IsQappWeb,
               NA.SHOW_IN_SYRILIO_MENU         AS ShowInMenu,
               NA.PRIVILEGE_TO_SEE_QAPP_IN_MENU AS PrivilegeToSee,
               NP.PRIV_EXECUTE                  AS PrivExecute,
               NP.PRIV_PERS1 AS Pers1, NP.PRIV_PERS2 AS Pers2, NP.PRIV_PERS3 AS Pers3,
               NP.PRIV_PERS4 AS Pers4, NP.PRIV_PERS5 AS Pers5
        FROM NGT_APPLICAZIONI NA
          LEFT JOIN NGT_PRIVILEGI NP
                 ON NP.ID_APPLICAZIONE = NA.ID_APPLICAZIONE AND NP.ID_UTENTE = @idUtente
        WHERE NA.ID_APPLICAZIONE = @id";

    /// <summary>
    /// CONSUMED starts at 'N'. Nothing here reads or marks the token; that is left to the app that
    /// receives it.
    /// </summary>
    private const string SqlMint = @"
        INSERT INTO NGT_TOKENS (ID_UTENTE, VALUE, TIME_STAMP, CONSUMED)
        VALUES (@userId, @value, GETDATE(), 'N')";

    /// <summary>Risolve la riga launchable dell'utente per l'app; null se non esiste.</summary>
    public virtual QappLaunchRow? Resolve(int userId, int idApplicazione)
    {
        using var c = _db.Create();
        // The filter is on the app id alone, so at most one app row comes back. The LEFT JOIN
        // keeps that row even when the user has no privileges.
        dynamic? r = c.Query(SqlResolve, new { idUtente = userId, id = idApplicazione }).FirstOrDefault();
        // A null result means the app id does not exist. A missing privilege row does not count as
        // not found.
        if (r == null) return null;
        // Column names here must match the SQL aliases. Note that ShowInMenu maps to
        // ShowInSyrilioMenu.
        var row = Syrilio.Config.DapperExtensions.AsDict((IDictionary<string, object>)r);
        return new QappLaunchRow(
            WebUrl: Cols.Str(row, "WebUrl"),
            IsQappWeb: Cols.IsY(row, "IsQappWeb"),
            ShowInSyrilioMenu: Cols.IsY(row, "ShowInMenu"),
            PrivilegeToSee: Cols.Str(row, "PrivilegeToSee"),
            PrivExecute: Cols.IsY(row, "PrivExecute"),
            Pers1: Cols.IsY(row, "Pers1"), Pers2: Cols.IsY(row, "Pers2"), Pers3: Cols.IsY(row, "Pers3"),
            Pers4: Cols.IsY(row, "Pers4"), Pers5: Cols.IsY(row, "Pers5"));
    }

    /// <summary>Mint del token di lancio per l'utente: INSERT row in NGT_TOKENS
    /// (GUID uppercase, TIME_STAMP=GETDATE(), CONSUMED='N').</summary>
    public virtual string MintToken(int userId)
    {
        // The GUID is turned to uppercase with invariant culture, so the stored value is the same
        // under any locale.
        var token = Guid.NewGuid().ToString().ToUpperInvariant();
        using var c = _db.Create();
        c.Execute(SqlMint, new { userId, value = token });
        return token;
    }
}
