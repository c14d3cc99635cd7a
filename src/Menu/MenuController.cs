/*
 * Serves the signed-in user's left menu tree and the stored icon of one web application. Both
 * actions first resolve the current user through RequireUser.
 */
namespace Syrilio.Menu;

using Syrilio.Auth;
using Microsoft.AspNetCore.Mvc;

/// <summary>Left navigation tree.</summary>
[ApiController]
[Route("api/menu")]
public sealed class MenuController : ControllerBase
{
    private readonly CurrentUser _current;
    private readonly MenuRepository _repository;

    public MenuController(CurrentUser current, MenuRepository repository)
    { _current = current; _repository = repository; }

    [HttpGet]
    public IReadOnlyList<MenuNode> Menu()
    {
        var user = _current.RequireUser();
        // Retired modules are dropped first, and the light filter then sees only the remaining
        // rows; the tree is built from whatever survives both.
        var rows = RetiredModuleFilter.Apply(_repository.ForUser(user.Id));
        // A null light list keeps every row; otherwise a row stays if it has a WebUrl or a KordApp
        // contained in the list.
        rows = LightMenuFilter.Apply(rows, user.LightKords);
        return MenuTreeBuilder.Build(rows);
    }

    /// <summary>Own QAPPWEB icon (NGT_APPLICAZIONI.QAPP_MENU_ICON). HTTP 404 when the column does
    /// not exist (DB not migrated) or no own icon is populated.</summary>
    [HttpGet("qapp-icon/{idApplicazione:int}")]
    public IActionResult QappIcon(int idApplicazione)
    {
        var user = _current.RequireUser();
        var data = _repository.QappMenuIcon(user.Id, idApplicazione);
        // A zero-length array counts as no icon, the same as null.
        if (data is not { Length: > 0 })
            return Common.ImageResponse.NotFound(this);
        // nosniff stops the browser from guessing a type, so it keeps the content type derived
        // from the bytes below.
        Response.Headers["X-Content-Type-Options"] = "nosniff";
        return Common.ImageResponse.Send(this, data, QappCommands.Domain.QappIcon.ContentTypeOf(data));
    }
}
