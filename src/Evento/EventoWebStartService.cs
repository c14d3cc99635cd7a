using Syrilio.Common;

namespace Syrilio.Evento;

public sealed class EventoWebStartService {
  private readonly EventoCreationLookupsRepository _lookups;
  private readonly UrlTokenService _tokens;
  public EventoWebStartService(EventoCreationLookupsRepository lookups, UrlTokenService tokens) { _lookups = lookups; _tokens = tokens; }

  // Resolve the model's web-start URL: scope is enforced first, so a model
  // outside the session's visibility never reveals whether it is web-startable.
  public string UrlFor(int userId, bool admin, int modelloId, string baseUrl) {
    // Looking the model up inside the session's own lookup list means an out-of-scope id gets the
    // same not-found answer as a non-web-startable one.
    var model = _lookups.Find(userId, admin, null)
                        .Modelli.FirstOrDefault(m => m.Id == modelloId);
    if (model is null || !model.AvviaDaWeb) throw ApiException.NotFound("Questo modello non si avvia da un link.");
    // A visible, web-startable model whose token has no wizard URL still answers not-found, with
    // its own message.
    return _tokens.GetForModello(modelloId, baseUrl).WizardUrl
           ?? throw ApiException.NotFound("Il link di questo modello non è stato configurato.");
  }
}
