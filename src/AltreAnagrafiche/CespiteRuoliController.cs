/*
 * Exposes the people responsible for one registry record over HTTP: reading them, building an
 * editor state either from the record itself or from its parent, listing assignable users, and
 * saving. Every route except Save passes through Gate, and the access flags it returns decide
 * which check each route applies. Editor reads and saves publish the data version returned by the
 * repository, and Save forwards the version the client sent back.
 */
using Microsoft.AspNetCore.Mvc;

using Syrilio.Auth;
using Syrilio.Common;

namespace Syrilio.AltreAnagrafiche;

/// <summary>I ruoli (responsabili) di un'altra anagrafica.
/// Autenticati con la permission Execute del modulo; i diritti di merito
/// dipendono anche da PERS = 1 di Altre Anagrafiche.</summary>
[ApiController]
[Route("api/altre-anagrafiche/{id:int}/ruoli")]
public sealed class CespiteRuoliController : ControllerBase
{
  private readonly CespiteRuoliRepository _repo;
  private readonly CurrentUser _current;

  public CespiteRuoliController(
    CespiteRuoliRepository repo,
    CurrentUser current)
  {
    _repo = repo;
    _current = current;
  }

  /// <summary>I ruoli dell'anagrafica.</summary>
  [HttpGet]
  public List<CespiteRuolo> Ruoli(int id)
  {
    // Seeing the roles needs only CanSee, while the editor, candidate and copy routes each demand
    // a stronger flag.
    var access = Gate(id);
    if (!access.CanSee)
      throw ApiException.Forbidden(
        "Non si dispone dei diritti necessari per vedere i ruoli");
    return _repo.Ruoli(id, _current.RequireUser().Id);
  }

  /// <summary>Il potere di assegnazione e lo stato da prefissare; senza
  /// potere, 403.</summary>
  [HttpGet("editor")]
  public CespiteRuoliEditor Editor(int id)
  {
    if (!Gate(id).CanAssegna)
      throw Denied();
    return EditorOf(id, padre: null);
  }

  /// <summary>Lo stato da prefissare con i ruoli del padre copiati qui;
  /// richiede il potere di copia dal padre.</summary>
  [HttpGet("da-padre")]
  public CespiteRuoliEditor DaPadre(int id)
  {
    var access = Gate(id);
    if (!access.CanCopia)
      throw Denied();
    // The parent id comes from the same access result that granted the copy right, and is passed
    // as the editor's starting point.
    return EditorOf(id, padre: access.ParentId.Value);
  }

  /// <summary>L'editor dell'anagrafica, eventualmente a partire dai ruoli
  /// del padre; pubblica la versione dei dati letti.</summary>
  private CespiteRuoliEditor EditorOf(int id, int? padre)
  {
    // The version comes back through an out parameter and is published only after the read
    // returns, so the client can send it on a later Save.
    var editor = _repo.Editor(
      id,
      padre,
      _current.RequireUser().Id,
      _current.AltreAnagrafichePers().Pers1,
      out var version);
    this.PublishVersion(version);
    return editor;
  }

  /// <summary>Gli utenti assegnabili come responsabili; richiede il potere
  /// di assegnazione.</summary>
  [HttpGet("candidati")]
  public List<CespiteRuoloCandidato> Candidati(int id)
  {
    var access = Gate(id);
    if (!access.CanAssegna)
      throw Denied();
    // Unlike in DaPadre, the parent id is passed as a nullable value, unread.
    return _repo.Candidati(
      id, access.ParentId, _current.RequireUser().Id);
  }

  /// <summary>Salva la lista dei ruoli, con l'opzione di copia dal padre,
  /// confrontando la versione inviata con quella corrente; pubblica la
  /// nuova versione.</summary>
  [HttpPut]
  public CespiteRuoliResult Save(int id, [FromBody] CespiteRuoliInput input)
  {
    _current.RequireAltreAnagrafiche(Perm.Execute);
    // Save does not go through Gate: besides the module permission, it hands the user id, the PERS
    // 1 flag and the client's version to the repository, which returns the new version to publish.
    var result = _repo.Save(
      id,
      input,
      _current.RequireUser().Id,
      _current.HasAltreAnagrafichePers1(),
      this.SentVersion(),
      out var version);
    this.PublishVersion(version);
    return result;
  }

  /// <summary>Gate delle rotte: permission Execute del modulo e accesso
  /// all'anagrafica; 404 se l'anagrafica non è trovata.</summary>
  private CespiteRuoliAccess Gate(int id)
  {
    _current.RequireAltreAnagrafiche(Perm.Execute);
    // The module permission is checked before this lookup, and a null access result is turned into
    // the not-found error.
    return _repo.Access(
             id, _current.RequireUser().Id, _current.HasAltreAnagrafichePers1())
           ?? throw ApiException.NotFound("Altra anagrafica non trovata");
  }

  /// <summary>
  /// Editor, DaPadre and Candidati all share this error, so the copy route also reports the message
  /// about assigning roles.
  /// </summary>
  private static ApiException Denied() => ApiException.Forbidden(
    "Non si dispone dei diritti necessari per assegnare i ruoli");
}
