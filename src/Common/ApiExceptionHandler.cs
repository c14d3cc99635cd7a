using System.Net;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.Data.SqlClient;
using Syrilio.Ops;

namespace Syrilio.Common;

/// <summary>Converte le eccezioni in risposte JSON coerenti {code,message,field?,errors?}.</summary>
public sealed class ApiExceptionHandler : IExceptionHandler
{
    /// <summary>
    /// The logger is taken from the constructor, so this handler holds no per-request state.
    /// </summary>
    private readonly ILogger<ApiExceptionHandler> _log;
    public ApiExceptionHandler(ILogger<ApiExceptionHandler> log) => _log = log;

    /// <summary>
    /// Always returns true: every exception ends up as a JSON reply, so no later handler runs.
    /// </summary>
    public async ValueTask<bool> TryHandleAsync(HttpContext ctx, Exception ex, CancellationToken ct)
    {
        // Body troppo grande sollevato dal body-size limit: va risposto in JSON gestito invece di
        // seguire il percorso generico e diventare un 500.
        if (RequestTooLargeResponse.IsBodyTooLarge(ex)) ex = RequestTooLargeResponse.For(ctx);

        // ApiException carries its own status and payload shape, so it is answered as is, without
        // logging.
        if (ex is ApiException ae)
        {
            // Map is public and static so the same payload shape can be built outside this
            // handler.
            var (status, payload) = Map(ae);
            ctx.Response.StatusCode = (int)status;
            await ctx.Response.WriteAsJsonAsync(payload, ct);
            return true;
        }

        // Vincoli UNIQUE/FK: non loggarli come 500 — sono errori di validazione del chiamante.
        var sqlEx = ex as SqlException ?? (ex as Microsoft.EntityFrameworkCore.DbUpdateException)?.InnerException as SqlException;
        // Only the listed SQL error numbers count as caller errors. Any other SqlException falls
        // through to the logged 500.
        if (sqlEx is not null && IsConstraintViolation(sqlEx))
        {
            ctx.Response.StatusCode = 400;
            await ctx.Response.WriteAsJsonAsync(new Dictionary<string, object?>
            {
                ["code"] = "VALIDATION",
                ["message"] = "Valore non valido o riferimento inesistente"
            }, ct);
            return true;
        }

        // Only this path logs the exception, because the 400 replies above are expected caller
        // errors.
        _log.LogError(ex, "Unhandled exception on {Path}", ctx.Request.Path);
        // Conta gli errori non gestiti nelle metriche di utilizzo.
        (ctx.RequestServices?.GetService(typeof(UsageMetrics)) as UsageMetrics)?.RecordServerError((string)ctx.Request.Path, null);
        // The 500 body is fixed, so no exception text reaches the client.
        ctx.Response.StatusCode = 500;
        await ctx.Response.WriteAsJsonAsync(new Dictionary<string, object?>
        {
            ["code"] = "INTERNAL",
            ["message"] = "Errore interno"
        }, ct);
        return true;
    }

    /// <summary>515 = NULL in colonna NOT NULL, 547 = violazione FK/CHECK, 2601/2627/2628 = duplicato su
    /// indice/vincolo unico o dato troncato, 8152 = dato troncato.</summary>
    private static bool IsConstraintViolation(SqlException e) => e.Number is 515 or 547 or 2601 or 2627 or 2628 or 8152;

    public static (HttpStatusCode status, Dictionary<string, object?> payload) Map(ApiException e)
    {
        // code and message are always present. The optional keys are added only when set, so
        // absent ones are omitted rather than sent as null.
        var d = new Dictionary<string, object?> { ["code"] = e.Code, ["message"] = e.Message };
        if (e.Field != null) d["field"] = e.Field;
        if (e.Fields != null) d["fields"] = e.Fields;
        // An empty Errors list is treated like null and emits no "errors" key.
        if (e.Errors is { Count: > 0 }) d["errors"] = e.Errors.Select(x => new Dictionary<string, string>
        {
            ["field"] = x.Field,
            ["message"] = x.Msg
        }).ToList();
        return (e.Status, d);
    }
}
