/*
 * Keeps each signed-in user's saved layout for a grid, keyed by module, form, grid and an optional
 * submodule. Every action takes the user id from RequireUser, builds a validated GridKey with
 * BuildKey, and then calls the repository's Load, Save or Delete. The server treats the state as
 * an opaque string and checks only that it is present and not too large. Get returns 204 when
 * nothing has been saved.
 */
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Common;

namespace Syrilio.GridSettings;

/// <summary>Memoria della griglia utente per griglia.</summary>
[ApiController]
[Route("api/grid-settings")]
public sealed class GridSettingsController : ControllerBase
{
    /// <summary>
    /// Form and grid names must be 1 to 50 characters drawn from letters, digits, dot, underscore
    /// or hyphen. For example, "orders.main" passes, while "a b" or a 51-character name fails.
    /// </summary>
    private static readonly Regex NameRx = new("^[A-Za-z0-9._-]{1,50}$", RegexOptions.Compiled);
    /// <summary>
    /// The limit is 65,536 UTF-8 bytes, not characters. For example, 40,000 two-byte accented
    /// characters come to 80,000 bytes and are rejected.
    /// </summary>
    private const int MaxStateBytes = 64 * 1024;

    private readonly GridSettingsRepository _repo;
    private readonly CurrentUser _current;

    public GridSettingsController(GridSettingsRepository repo, CurrentUser current)
    {
        _repo = repo;
        _current = current;
    }

    /// <summary>Stato salvato di una griglia per l'utente loggato (204 = nessuno).</summary>
    [HttpGet]
    public IActionResult Get([FromQuery] int kordApp, [FromQuery] string form, [FromQuery] string grid,
        [FromQuery] int? subModuleId)
    {
        int userId = _current.RequireUser().Id;
        GridKey key = BuildKey(kordApp, form, grid, subModuleId);
        string? state = _repo.Load(userId, key);
        return state == null ? NoContent() : Ok(new GridStateDto(state));
    }

    /// <summary>Salva (crea/aggiorna) lo stato della griglia.</summary>
    [HttpPut]
    public IActionResult Save([FromQuery] int kordApp, [FromQuery] string form, [FromQuery] string grid,
        [FromQuery] int? subModuleId, [FromBody] GridStateDto? body)
    {
        int userId = _current.RequireUser().Id;
        GridKey key = BuildKey(kordApp, form, grid, subModuleId);
        string? state = body?.State;
        // A missing body, a null State, or a state made only of whitespace all produce the same
        // validation error on "state".
        if (string.IsNullOrWhiteSpace(state)) throw ApiException.Validation("state", "Stato mancante");
        if (Encoding.UTF8.GetByteCount(state) > MaxStateBytes)
            throw ApiException.Validation("state", "Stato griglia troppo grande");

        _repo.Save(userId, key, state);
        return NoContent();
    }

    /// <summary>Riporta la griglia alla configurazione predefinita eliminando lo stato salvato.</summary>
    [HttpDelete]
    public IActionResult Reset([FromQuery] int kordApp, [FromQuery] string form, [FromQuery] string grid,
        [FromQuery] int? subModuleId)
    {
        int userId = _current.RequireUser().Id;
        _repo.Delete(userId, BuildKey(kordApp, form, grid, subModuleId));
        return NoContent();
    }

    private static GridKey BuildKey(int kordApp, string? form, string? grid, int? subModuleId)
    {
        // The module must be positive. An absent kordApp query value binds to 0, so it is rejected
        // here as well.
        if (kordApp <= 0) throw ApiException.Validation("kordApp", "Modulo non valido");
        if (string.IsNullOrEmpty(form) || !NameRx.IsMatch(form))
            throw ApiException.Validation("form", "Identificativo form non valido");
        if (string.IsNullOrEmpty(grid) || !NameRx.IsMatch(grid))
            throw ApiException.Validation("grid", "Identificativo griglia non valido");
        // subModuleId is not validated and may be null; a null value and each numeric value give
        // different keys.
        return new GridKey(kordApp, form, grid, subModuleId);
    }

    /// <param name="State">Stato serializzato dalla griglia (opaco per il server).</param>
    public sealed record GridStateDto(string State);
}
