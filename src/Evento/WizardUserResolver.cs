/*
 * Decides which user a wizard request acts as and whether that user holds the protected-data
 * privilege. Resolve gets the id from ResolveUserId and then reads DatiP from the privileges that
 * PrivilegiRepository returns for that id with 14. ResolveUserId uses either the configured
 * anonymous user from the database or the session user of the current HTTP request.
 */
using System.Data;
using System.Net;
using Dapper;
using Microsoft.AspNetCore.Http;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Privilegi;

namespace Syrilio.Evento;

public sealed class WizardUserResolver : IWizardUserResolver
{
    private readonly IHttpContextAccessor _http;
    private readonly IDbConnectionFactory _db;
    private readonly PrivilegiRepository _privilegi;
    public WizardUserResolver(IHttpContextAccessor http, IDbConnectionFactory db, PrivilegiRepository privilegi)
    {
        _http = http;
        _db = db;
        _privilegi = privilegi;
    }
    public WizardUserAccess Resolve(bool anonymousAllowed)
    {
        int id = ResolveUserId(anonymousAllowed);
        bool datiProtetti = _privilegi.ForUserKordApp(id, 14).DatiP;
        return new WizardUserAccess(id, datiProtetti);
    }

    public int ResolveUserId(bool anonymousAllowed)
    {
        if (anonymousAllowed)
        {
            int? anonymous = AnonymousUserId();
            // No configured anonymous user, or a failed lookup, gives a 501 error instead of
            // falling back to the session user.
            if (!anonymous.HasValue)
                throw new ApiException(HttpStatusCode.NotImplemented, "NOT_IMPLEMENTED",
                    "La creazione con login anonimo non è configurata su questo database.");
            return anonymous.Value;
        }
        var http = _http.HttpContext;
        var user = http is null ? null : CurrentUser.SessionUser(http);
        // A missing HttpContext and a missing session user both give 401.
        if (user is null)
            throw new ApiException(HttpStatusCode.Unauthorized, "AUTH", "Accesso richiesto per creare l'evento.");
        return user.Id;
    }
    private int? AnonymousUserId()
    {
        try
        {
            using IDbConnection connection = _db.Create();
            // Only an anonymous user who exists, is active and may log in counts, and a NULL flag
            // is read as 'N'.
            const string sql = """
                SELECT TOP 1 p.ID_UTENTE_ANONYMOUS
                FROM TAB_PARAMETRI_1 p
                  JOIN NGT_UTENTI u ON u.ID_UTENTE = p.ID_UTENTE_ANONYMOUS
                WHERE ISNULL(u.ATTIVO,'N') = 'Y' AND ISNULL(u.CAN_LOGIN,'N') = 'Y'
                """;
            // No matching row yields null.
            return connection.QueryFirstOrDefault<int?>(sql);
        }
        catch
        {
            // Any database error counts as not configured, so ResolveUserId reports 501.
            return null;
        }
    }
}
