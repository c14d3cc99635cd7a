using System.Globalization;
using Microsoft.AspNetCore.Mvc.Filters;
using Syrilio.Common;

namespace Syrilio.Auth;

// Applies RecordOpenGate to every route addressing one record by id (RecordOpenScope maps the
// template to its module; a {module} segment is read from the route values). Stands down for
// routes of other shapes and for anonymous callers.
public sealed class RecordOpenFilter : IActionFilter
{
    private readonly RecordOpenGate _gate;

    public RecordOpenFilter(RecordOpenGate gate) => _gate = gate;

    public void OnActionExecuting(ActionExecutingContext context)
    {
        var kord = RecordOpenScope.KordFor(context.ActionDescriptor.AttributeRouteInfo?.Template?.Replace("{module}",
            Convert.ToString(context.RouteData.Values.GetValueOrDefault("module"), CultureInfo.InvariantCulture)));
        if (kord is null) return;
        if (CurrentUser.SessionUser(context.HttpContext) is null) return;
        if (!context.RouteData.Values.TryGetValue("id", out var raw) || raw is null) return;
        // A non-numeric id gets the module's not-found, as a record that may not be opened.
        if (!int.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var id))
            throw ApiException.NotFound(RecordOpenGate.NotFoundMessage(kord.Value));
        _gate.EnsureCanOpen(kord.Value, id);
    }

    public void OnActionExecuted(ActionExecutedContext context) { }
}
