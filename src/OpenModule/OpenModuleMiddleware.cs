using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Syrilio.Auth;
using Syrilio.User;

namespace Syrilio.OpenModule
{
    /// <summary>Handles the OPEN_MODULE launch URL at the host root before the static
    /// serve + SPA fallback (which would otherwise answer the bare URL with index.html).
    /// The request is resolved by <see cref="OpenModuleService"/>; on a redirect outcome
    /// the session user may be set and the browser is sent to the SPA route.</summary>
    public sealed class OpenModuleMiddleware(RequestDelegate next)
    {
        private readonly RequestDelegate _next=next;

        public async Task InvokeAsync(HttpContext ctx, OpenModuleService service, WebAccessLog accessLog)
        {
            if (HttpMethods.IsGet(ctx.Request.Method) && IsRoot(ctx.Request.Path))
                {
                // Any other CMD value, or none, falls through to the next middleware unchanged.
                switch (ctx.Request.Query["CMD"].ToString())
                {
                    case "OPEN_MODULE":
                        {
                            // CMD is passed again although already matched, so the service sees
                            // the raw value; missing parameters arrive as empty strings.
                            var result = service.Resolve(
                                ctx.Request.Query["CMD"].ToString(),
                                ctx.Request.Query["KORDAPP"].ToString(),
                                ctx.Request.Query["MAIN_ID"].ToString(),
                                ctx.Request.Query["AUTH"].ToString(),
                                CurrentUser.SessionUser(ctx));

                            // A non-redirect outcome breaks out and lets the rest of the pipeline
                            // answer the request.
                            if (result is OpenModuleOutcome.Redirect redirect)
                            {
                                // Only the one-shot launch (re)assigns the session user.
                                if (redirect.SetUser is not null)
                                {
                                    // The session write precedes the log record, so a logged
                                    // launch always has its user already stored.
                                    ctx.Session.SetObject("utente", redirect.SetUser);
                                    accessLog.Record("O", redirect.SetUser.CodUtente, ctx.Connection.RemoteIpAddress);
                                }
                                // Under a subpath, prepend the forwarded prefix and the path base
                                // so the redirect targets the real deployment address.
                                var prefix = ForwardedPrefix(ctx.Request);
                                // With prefix "/app", PathBase "/erp" and SpaPath "/clienti", the
                                // browser goes to "/app/erp/clienti".
                                ctx.Response.Redirect($"{prefix}{ctx.Request.PathBase}{redirect.SpaPath}");
                                return;
                            }
                        }
                        break;
                    default:
                        break;
                }
                }
            await _next(ctx);
        }

        // Host root: no path or "/".
        private static bool IsRoot(PathString path) =>
            !path.HasValue || path == "/";

        // Forwarded prefix without trailing slash; only a local absolute path ("/seg/...") is used.
        private static string ForwardedPrefix(HttpRequest request)
        {
            // Trimming first makes "/" collapse to empty, avoiding a doubled slash before
            // PathBase.
            var prefix = request.Headers["X-Forwarded-Prefix"].ToString().TrimEnd('/');
            if (prefix.Length == 0)
            {
                return prefix;
            }
            // A leading "//" would form a protocol-relative URL pointing to another host, so it is
            // rejected.
            if (prefix[0] != '/' || (prefix.Length > 1 && prefix[1] == '/'))
            {
                return string.Empty;
            }
            foreach (var c in prefix)
            {
                // Backslashes, control and whitespace characters reject the whole prefix rather
                // than being stripped.
                if (c == '\\' || char.IsControl(c) || char.IsWhiteSpace(c))
                {
                    return string.Empty;
                }
            }
            return prefix;
        }
    }
}
