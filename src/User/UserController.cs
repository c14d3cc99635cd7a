/*
 * Serves a user's avatar to any authenticated caller. It loads the photo of the linked employee
 * record through the repository and tries to turn it into a 128-pixel square PNG; if that
 * conversion yields null, it sends the stored bytes unchanged.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Common;

namespace Syrilio.User;

/// <summary>
/// API generiche sull'utente (avatar).
/// </summary>
[ApiController]
[Route("api/users")]
public sealed class UserController : ControllerBase
{
    private readonly UtenteRepository _utenti;
    private readonly CurrentUser _current;

    public UserController(UtenteRepository utenti, CurrentUser current)
    { _utenti = utenti; _current = current; }

    /// <summary>Foto del dipendente dell'utente, in versione quadrata.</summary>
    [HttpGet("{id:int}/avatar")]
    public IActionResult Avatar(int id)
    {
        // Serve un utente autenticato.
        _current.RequireUser();
        // The id is the user id (ID_UTENTE), not the employee id.
        var foto = _utenti.FindAvatar(id);
        // An empty byte array gets the same not-found response as a missing photo.
        if (foto is null || foto.Length == 0)
            return ImageResponse.NotFound(this);
        // Versione quadrata; se non riesce, invia i byte originali.
        var sq = ImageThumbnail.Square(foto, 128);
        // The fallback passes a null content type because the format of the stored bytes is not
        // known.
        return sq is null
            ? ImageResponse.Send(this, foto, null)                // fallback: byte originali
            : ImageResponse.Send(this, sq, "image/png");
    }
}
