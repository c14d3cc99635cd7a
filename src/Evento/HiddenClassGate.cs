using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Evento;

// Hidden event classes are enforced server-side. Every 404 carries the same fixed
// message regardless of cause; no code path may signal "id exists but is
// hidden" differently. Per-id results are memoized in a dictionary keyed by the
// entity kind: kinds must not collide.
public sealed class HiddenClassGate {
  public const string EventoNotFound = "Evento non trovato.";
  public const string ModelloNotFound = "Modello non trovato.";
  public const string ClasseNotFound = "Classe non trovata.";

  private readonly IDbConnectionFactory _db;
  /// <summary>
  /// The kind letter is part of the key because event, model and class ids share one number space;
  /// a shared key would hand one kind's answer to another.
  /// </summary>
  private readonly Dictionary<(char Kind, int Id), bool> _cache = new();

  public HiddenClassGate(IDbConnectionFactory db) => _db = db;

  public bool IsEventoHidden(int idEvento) => Probe('E', idEvento, @"
        SELECT CASE WHEN EXISTS (SELECT 1 FROM EVA_TESTATA_EVENTO E
                                   JOIN EVA_CLASSI_EVENTO C ON C.ID_CLASSE = E.ID_CLASSE
                                 WHERE E.ID_EVENTO = @id AND C.HIDDEN = 'Y') THEN 1 ELSE 0 END");

  public bool IsModelloHidden(int idModello) => Probe('M', idModello, @"
        SELECT CASE WHEN EXISTS (SELECT 1 FROM EVA_TEMPL_TESTATA T
                                   JOIN EVA_CLASSI_EVENTO C ON C.ID_CLASSE = T.ID_CLASSE
                                 WHERE T.ID_TEMPLATE_EVENTO = @id AND C.HIDDEN = 'Y') THEN 1 ELSE 0 END");

  public bool IsClasseHidden(int idClasse) => Probe('C', idClasse, @"
        SELECT CASE WHEN EXISTS (SELECT 1 FROM EVA_CLASSI_EVENTO C
                                 WHERE C.ID_CLASSE = @id AND C.HIDDEN = 'Y') THEN 1 ELSE 0 END");

  public void EnsureEventoVisible(int idEvento) {
    if (IsEventoHidden(idEvento)) throw Syrilio.Common.ApiException.NotFound(EventoNotFound);
  }
  public void EnsureModelloVisible(int idModello) {
    if (IsModelloHidden(idModello)) throw Syrilio.Common.ApiException.NotFound(ModelloNotFound);
  }
  public void EnsureClasseVisible(int idClasse) {
    if (IsClasseHidden(idClasse)) throw Syrilio.Common.ApiException.NotFound(ClasseNotFound);
  }

  /// <summary>
  /// Only a result of exactly 1 means hidden; any other scalar counts as visible.
  /// </summary>
  private bool Probe(char kind, int id, string sql) {
    if (_cache.TryGetValue((kind, id), out var cached)) return cached;
    using var conn = _db.Create();
    // An id that matches no row returns 0, so a missing entity counts as visible here and is left
    // to the handler's own not-found.
    var hidden = conn.ExecuteScalar<int>(sql, new { id }) == 1;
    _cache[(kind, id)] = hidden;
    return hidden;
  }
}

// One filter per id-bound route family: each asserts its own scope,
// scoping by construction for every endpoint on those route shapes,
// including any registered later. Stands down for anonymous callers and for
// routes without an id.
public sealed class EventoVisibleFilter : IActionFilter {
  private readonly HiddenClassGate _gate;
  public EventoVisibleFilter(HiddenClassGate gate) => _gate = gate;
  public void OnActionExecuting(ActionExecutingContext context) {
    // Stands down for routes not shaped as api/eventi/{id}, so list and create endpoints pass
    // untouched.
    if (!HiddenClassScope.IsEventoIdRoute(context.ActionDescriptor.AttributeRouteInfo?.Template)) return;
    // Anonymous calls are not gated here; they are left to whatever handles authentication.
    if (CurrentUser.SessionUser(context.HttpContext) is null) return;
    // A route without an id leaves id null, which Require lets through.
    context.RouteData.Values.TryGetValue("id", out var id);
    HiddenClassScope.Require(id, _gate.IsEventoHidden, HiddenClassGate.EventoNotFound);
  }
  public void OnActionExecuted(ActionExecutedContext context) { }
}

public sealed class ModelloVisibleFilter : IActionFilter {
  private readonly HiddenClassGate _gate;
  public ModelloVisibleFilter(HiddenClassGate gate) => _gate = gate;
  public void OnActionExecuting(ActionExecutingContext context) {
    // Same gate as for events, for the api/modelli/{id} family, with its own cache kind and
    // message.
    if (!HiddenClassScope.IsModelloIdRoute(context.ActionDescriptor.AttributeRouteInfo?.Template)) return;
    if (CurrentUser.SessionUser(context.HttpContext) is null) return;
    context.RouteData.Values.TryGetValue("id", out var id);
    HiddenClassScope.Require(id, _gate.IsModelloHidden, HiddenClassGate.ModelloNotFound);
  }
  public void OnActionExecuted(ActionExecutedContext context) { }
}
