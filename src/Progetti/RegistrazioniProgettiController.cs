/*
 * Serves the api/registrazioni-progetti endpoints for day-based project registrations (activities,
 * costs and reminders), plus lookup lists, a project picker and phase management. Each action
 * first checks the RegProgetti permission for its verb: Execute for reads, and Insert, Update or
 * Delete for writes. Most actions then check per-project access through ProgettiAccess or a
 * repository check, and pass the current user's id to a repository or write service. The Pers1,
 * Pers2 and Pers3 flags from CurrentUser are tied to activities, reminders and costs respectively,
 * and are passed down as a scope flag or inside RegistrationWriteAccess. Phase actions accept only
 * phases that appear in the user's own GestioneFasi list.
 */
using System.Globalization;
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Privilegi;
using Syrilio.Promemoria;

namespace Syrilio.Progetti;

[ApiController]
[Route("api/registrazioni-progetti")]
public sealed class RegistrazioniProgettiController : ControllerBase
{
    const int ProfId = 0;

    /// <summary>
    /// The injected services are the only fields; the controller keeps no mutable state of its own
    /// between calls.
    /// </summary>
    readonly RegistrazioniProgettiRepository _repo;
    readonly ProgettiRepository _progetti;
    readonly ProgettiAccess _access;
    readonly CurrentUser _current;
    readonly AttivitaWriteService _attivita;
    readonly RegistrazioniAttivitaMassService _mass;
    readonly CostiWriteService _costi;
    readonly PromemoriaRepository _promemoria;
    readonly PromemoriaWriteService _promWrite;

    public RegistrazioniProgettiController(
        RegistrazioniProgettiRepository repo,
        ProgettiRepository progetti,
        ProgettiAccess access,
        CurrentUser current,
        AttivitaWriteService attivita,
        RegistrazioniAttivitaMassService mass,
        CostiWriteService costi,
        PromemoriaRepository promemoria,
        PromemoriaWriteService promWrite)
    {
        _repo = repo;
        _progetti = progetti;
        _access = access;
        _current = current;
        _attivita = attivita;
        _mass = mass;
        _costi = costi;
        _promemoria = promemoria;
        _promWrite = promWrite;
    }

    /// <summary>
    /// TryParseExact with the invariant culture and no styles accepts only four-digit year,
    /// two-digit month and two-digit day separated by hyphens. One-digit parts, a time suffix,
    /// surrounding spaces or null all return false and become a validation error on the field
    /// "data". A successful parse yields midnight of that day.
    /// </summary>
    static DateTime ParseDay(string data)
        => DateTime.TryParseExact(data, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var d) ? d : throw ApiException.Validation("data", "Data non valida (formato atteso yyyy-MM-dd)");

    // ---------------- attività ----------------

    [HttpGet("attivita")]
    public List<RegProgettoAttivita> Attivita([FromQuery] string data)
    {
        // Pers1 goes to the repository next to the user id, and AttivitaForDay decides what it
        // changes in the result.
        _current.RequireRegProgetti(Perm.Execute);
        var pers1 = _current.RegProgettiPersFlags().Pers1;
        return _repo.AttivitaForDay(ParseDay(data), _current.RequireUser().Id, pers1);
    }

    [HttpPost("attivita")]
    public IActionResult CreateAttivita([FromBody] RegAttivitaCreate body)
    {
        _current.RequireRegProgetti(Perm.Insert);
        // New activities are gated by the registration rule for the form's phase and date, not by
        // ProgettiAccess.EnsureCanOpen.
        EnsureCanRegisterOn(body.IdProgetto, body.Form.IdFase, body.Form.Data, RegPickerVariant.Attivita);
        var id = _attivita.Create(body.IdProgetto, body.Form, _current.RequireUser().Id);
        return Ok(new { id });
    }

    void EnsureCanRegisterOn(
        int idProgetto,
        int? idFase,
        DateTime? data,
        RegPickerVariant variant)
    {
        // A missing date is rejected as a validation error before any flag or repository lookup.
        if (!data.HasValue)
            throw ApiException.Validation("data", "Data non valida");
        var flags = _current.RegProgettiPersFlags();
        // Each variant picks its own flag: Attivita uses Pers1, Promemoria Pers2, Costi Pers3. Any
        // other variant gets false.
        var pers1 = variant switch
        {
            RegPickerVariant.Attivita => flags.Pers1,
            RegPickerVariant.Promemoria => flags.Pers2,
            RegPickerVariant.Costi => flags.Pers3,
            _ => false,
        };
        // Passing data.Value.Date drops any time part, so two times on the same day give the same
        // answer. A false result becomes a 403-style Forbidden exception.
        if (!_repo.CanRegisterOn(
            data.Value.Date,
            _current.RequireUser().Id,
            pers1,
            profId: 0,
            variant: variant,
            idProgetto: idProgetto,
            idFase: idFase))
        {
            throw ApiException.Forbidden("Non si dispone dei diritti necessari per eseguire l'operazione richiesta");
        }
    }

    [HttpPut("attivita/{idAttivita:int}")]
    public IActionResult UpdateAttivita(int idAttivita, [FromBody] RegAttivitaUpdate body)
    {
        _current.RequireRegProgetti(Perm.Update);
        // controllo di accesso sul PROGETTO ATTUALE (origine), non su quello di destinazione
        var orig = body.OriginalIdProgetto ?? body.IdProgetto;
        // Access is checked on the current project, taken as OriginalIdProgetto when sent,
        // otherwise IdProgetto. When the two ids differ the destination is checked too, so a move
        // needs rights on both sides.
        _access.EnsureCanOpen(orig);
        // se si cambia progetto, conta in più anche l'autorizzazione sul progetto d'arrivo
        if (body.IdProgetto != orig) _access.EnsureCanOpen(body.IdProgetto);

        // Both the origin and destination ids go to the service so it can move the registration;
        // the write access carries the user id and Pers1.
        _attivita.UpdateRegistration(orig, body.IdProgetto, idAttivita, body.Form,
            _current.RequireUser().Id,
            new RegistrationWriteAccess(_current.RequireUser().Id, _current.RegProgettiPersFlags().Pers1));
        return NoContent();
    }

    [HttpDelete("attivita/{idAttivita:int}")]
    public IActionResult DeleteAttivita(int idAttivita, [FromQuery] int idProgetto)
    {
        _current.RequireRegProgetti(Perm.Delete);
        // The project id comes from the query string; access is checked on it, and the same id
        // goes with the activity id to DeleteRegistration.
        _access.EnsureCanOpen(idProgetto);
        _attivita.DeleteRegistration(idProgetto, idAttivita,
            new RegistrationWriteAccess(_current.RequireUser().Id, _current.RegProgettiPersFlags().Pers1));
        return NoContent();
    }

    // modifica massiva: richiede Pers1; l'autorizzazione è verificata per
    // ogni progetto coinvolto (sorgente) e per il target.
    [HttpPost("attivita/modifica-massiva")]
    public IActionResult ModificaMassiva([FromBody] RegAttivitaMassModify body)
    {
        _current.RequireRegProgetti(Perm.Update);
        // Bulk modify needs both the Update permission and Pers1. A null array or a single id
        // fails validation, so at least two activities are required.
        RequirePers1();
        if (body.IdAttivita is null || body.IdAttivita.Length <= 1)
            throw ApiException.Validation("idAttivita", "Selezionare almeno due attività per la modifica massiva");
        // Every project touched by the selected activities is checked, then the template's target
        // project if it has one. Any refusal throws before ModifyMany runs, so nothing is changed.
        EnsureCanOpenAffected(body.IdAttivita);
        if (body.Template.IdProgetto is int tpid) _access.EnsureCanOpen(tpid);
        _mass.ModifyMany(body.IdAttivita, body.Template, _current.RequireUser().Id);
        // The reported count is the number of ids sent, not a value returned by ModifyMany.
        return Ok(new { created = body.IdAttivita.Length });
    }

    // massiva duplica: replica le attività per ogni giorno compreso tra DaData e AData
    [HttpPost("attivita/duplica-massiva")]
    public IActionResult DuplicaMassiva([FromBody] RegAttivitaMassDuplicate body)
    {
        _current.RequireRegProgetti(Perm.Insert);
        RequirePers1();
        // Duplication accepts a single activity; only null or an empty array is rejected.
        if (body.IdAttivita is null || body.IdAttivita.Length <= 0)
            throw ApiException.Validation("idAttivita", "Selezionare almeno una attività da duplicare");
        EnsureCanOpenAffected(body.IdAttivita);
        // Both dates are parsed before the service call, so a malformed end date fails the whole
        // request with nothing created. The created count and message come from DuplicateMany.
        var r = _mass.DuplicateMany(body.IdAttivita, ParseDay(body.DaData), ParseDay(body.AData),
            body.EscludiSab, body.EscludiDom, _current.RequireUser().Id);
        return Ok(new { created = r.Created, message = r.Message });
    }

    void RequirePers1()
    {
        if (!_current.RegProgettiPersFlags().Pers1)
            throw ApiException.Forbidden("Non si dispone dei diritti necessari per eseguire l'operazione richiesta");
    }

    void EnsureCanOpenAffected(int[] idAttivita)
    {
        // AffectedProjectIds maps activity ids to their projects, and EnsureCanOpen throws at the
        // first project the user may not open.
        foreach (var pid in _repo.AffectedProjectIds(idAttivita))
            _access.EnsureCanOpen(pid);
    }

    // ---------------- costi ----------------

    [HttpGet("costi")]
    public List<RegProgettoCosto> Costi([FromQuery] string data)
    {
        _current.RequireRegProgetti(Perm.Execute);
        // Cost reads use Pers3 in the same way activity reads use Pers1.
        var pers3 = _current.RegProgettiPersFlags().Pers3;
        return _repo.CostiForDay(ParseDay(data), _current.RequireUser().Id, pers3);
    }

    [HttpPost("costi")]
    public IActionResult CreateCosto([FromBody] RegCostoCreate body)
    {
        _current.RequireRegProgetti(Perm.Insert);
        // Cost creation checks only EnsureCanOpen on the target project; it does not call
        // CanRegisterOn with the Costi variant.
        _access.EnsureCanOpen(body.IdProgetto);
        var id = _costi.Create(body.IdProgetto, body.Form, _current.RequireUser().Id);
        return Ok(new { id });
    }

    [HttpPut("costi/{idCosto:int}")]
    public IActionResult UpdateCosto(int idCosto, [FromBody] RegCostoUpdate body)
    {
        _current.RequireRegProgetti(Perm.Update);
        var orig = body.OriginalIdProgetto ?? body.IdProgetto;
        _access.EnsureCanOpen(orig);
        if (body.IdProgetto != orig) _access.EnsureCanOpen(body.IdProgetto);
        // This follows UpdateAttivita step for step, except that the write access carries Pers3
        // instead of Pers1.
        _costi.UpdateRegistration(orig, body.IdProgetto, idCosto, body.Form,
            _current.RequireUser().Id,
            new RegistrationWriteAccess(_current.RequireUser().Id, _current.RegProgettiPersFlags().Pers3));
        return NoContent();
    }

    [HttpDelete("costi/{idCosto:int}")]
    public IActionResult DeleteCosto(int idCosto, [FromQuery] int idProgetto)
    {
        _current.RequireRegProgetti(Perm.Delete);
        _access.EnsureCanOpen(idProgetto);
        _costi.DeleteRegistration(idProgetto, idCosto,
            new RegistrationWriteAccess(_current.RequireUser().Id, _current.RegProgettiPersFlags().Pers3));
        return NoContent();
    }

    // ---------------- promemoria (Pers2) ----------------

    [HttpGet("promemoria")]
    public List<RegProgettoPromemoria> Promemoria([FromQuery] string data)
    {
        _current.RequireRegProgetti(Perm.Execute);
        var u = _current.RequireUser();
        var pers2 = _current.RegProgettiPersFlags().Pers2;
        // un utente sistema, o con Pers2-Progetti, vede i promemoria di ogni progetto; altrimenti i propri
        return _repo.PromemoriaForDay(ParseDay(data), u.Id, u.IsElevated || pers2, pers2);
    }

    /// <summary>
    /// This is used by update, close and delete to tell the write service whether the user may act
    /// on reminders beyond their own.
    /// </summary>
    bool CanManageOtherPromemoria(Syrilio.User.Utente user) => user.IsElevated || _current.RegProgettiPersFlags().Pers2;

    [HttpPost("promemoria")]
    public IActionResult CreatePromemoria([FromBody] RegPromemoriaCreate body)
    {
        _current.RequireRegProgetti(Perm.Insert);
        _access.EnsureCanOpen(body.IdProgetto);
        // Reminders live in a shared store, so each call names the Progetti module along with the
        // project id.
        var id = _promWrite.Create(PromemoriaModules.Progetti, body.IdProgetto, body.Form, _current.RequireUser().Id);
        return Ok(new { id });
    }

    [HttpPut("promemoria/{pid:int}")]
    public IActionResult UpdatePromemoria(int pid, [FromBody] RegPromemoriaUpdate body)
    {
        _current.RequireRegProgetti(Perm.Update);
        var orig = body.OriginalIdProgetto ?? body.IdProgetto;
        _access.EnsureCanOpen(orig);
        if (body.IdProgetto != orig) _access.EnsureCanOpen(body.IdProgetto);
        var u = _current.RequireUser();
        // UpdateMoving receives the origin and destination projects, which both passed the access
        // checks above.
        _promWrite.UpdateMoving(PromemoriaModules.Progetti, orig, body.IdProgetto, pid, body.Form, u.Id, CanManageOtherPromemoria(u));
        return NoContent();
    }

    [HttpPost("promemoria/{pid:int}/close")]
    public IActionResult ClosePromemoria(int pid, [FromBody] RegPromemoriaClose body)
    {
        _current.RequireRegProgetti(Perm.Update);
        // For closing, the project id comes from the request body; for deleting, from the query
        // string.
        _access.EnsureCanOpen(body.IdProgetto);
        var u = _current.RequireUser();
        _promWrite.Close(PromemoriaModules.Progetti, body.IdProgetto, pid, body.Form, u.Id, CanManageOtherPromemoria(u));
        return NoContent();
    }

    [HttpDelete("promemoria/{pid:int}")]
    public IActionResult DeletePromemoria(int pid, [FromQuery] int idProgetto)
    {
        _current.RequireRegProgetti(Perm.Delete);
        _access.EnsureCanOpen(idProgetto);
        var u = _current.RequireUser();
        _promWrite.Delete(PromemoriaModules.Progetti, idProgetto, pid, u.Id, CanManageOtherPromemoria(u));
        return NoContent();
    }

    [HttpGet("lookups")]
    public RegProgettiLookups Lookups()
    {
        _current.RequireRegProgetti(Perm.Execute);
        var flags = _current.RegProgettiPersFlags();
        var u = _current.RequireUser();
        // The Pers flags are returned with the lists so the client learns which registration kinds
        // the user holds.
        return new RegProgettiLookups(
            _progetti.TipiAttivita(),
            _progetti.Dipendenti(0, u.Id, _current.HasPersonalePers1()),
            _promemoria.Tipi(PromemoriaModules.Progetti),
            _promemoria.Stati(PromemoriaModules.Progetti),
            _promemoria.Esecutori(),
            _repo.MioDipendente(u.Id),
            new RegPersFlags(flags.Pers1, flags.Pers2, flags.Pers3));
    }

    [HttpGet("progetti-picker")]
    public List<RegProgettoPickerNode> ProgettiPicker([FromQuery] string data, [FromQuery] string? kind = null)
    {
        _current.RequireRegProgetti(Perm.Execute);
        var variant = RegPickerVariants.Parse(kind);
        var flags = _current.RegProgettiPersFlags();
        // Promemoria richiede Pers2, Costi Pers3; le altre varianti Pers1.
        var pers1 = variant switch
        {
            RegPickerVariant.Promemoria => flags.Pers2,
            RegPickerVariant.Costi => flags.Pers3,
            _ => flags.Pers1,
        };
        return _repo.ProgettiPicker(ParseDay(data), _current.RequireUser().Id, pers1, profId: 0, variant: variant);
    }

    [HttpGet("gestione-fasi")]
    public List<RegGestioneFaseNode> GestioneFasi()
    {
        _current.RequireRegProgetti(Perm.Execute);
        var u = _current.RequireUser();
        var mio = _repo.MioDipendente(u.Id);
        // A user with no linked employee record is passed employee id 0.
        return _repo.GestioneFasi(u.Id, mio?.Id ?? 0, profId: 0);
    }

    [HttpGet("gestione-fasi/{idProgetto:int}/{idFase:int}")]
    public RegFaseEditorView FaseEditor(int idProgetto, int idFase)
    {
        _current.RequireRegProgetti(Perm.Execute);
        // The editor view is returned only when the phase is in the user's manageable list.
        EnsureManageableFase(idProgetto, idFase);
        return _repo.FaseEditor(idProgetto, idFase);
    }

    [HttpPost("gestione-fasi/{idProgetto:int}/{idFase:int}/open")]
    public RegFaseEditorView OpenFase(int idProgetto, int idFase)
    {
        _current.RequireRegProgetti(Perm.Update);
        var u = _current.RequireUser();
        EnsureManageableFase(idProgetto, idFase);
        var mio = _repo.MioDipendente(u.Id);
        // Opening needs a linked employee and a true result from OpenFase; either failure is
        // reported as Forbidden. On success the editor view is loaded again so the response shows
        // the new state.
        if (mio is null || !_repo.OpenFase(idProgetto, idFase, mio.Id))
            throw ApiException.Forbidden("La fase può essere aperta soltanto dal responsabile");
        return _repo.FaseEditor(idProgetto, idFase);
    }

    [HttpPut("gestione-fasi/{idProgetto:int}/{idFase:int}")]
    public IActionResult SaveFaseEditor(
        int idProgetto,
        int idFase,
        [FromBody] RegFaseEditorSaveInput input)
    {
        _current.RequireRegProgetti(Perm.Update);
        EnsureManageableFase(idProgetto, idFase);
        // Only the first ten characters are parsed, so a full timestamp still yields its day. A
        // shorter string goes through whole and must match the exact format. An empty or blank
        // value means no start date.
        var data = !string.IsNullOrWhiteSpace(input.DataInizio)
            ? ParseDay(input.DataInizio[..Math.Min(10, input.DataInizio.Length)])
            : (DateTime?)null;
        // A missing checklist is sent as an empty list, so SaveFaseEditor never receives null for
        // it.
        _repo.SaveFaseEditor(idProgetto, idFase, data, input.PercAvanzamento, input.Checklist ?? new());
        return NoContent();
    }

    [HttpPost("gestione-fasi/{idProgetto:int}/{idFase:int}/close")]
    public IActionResult CloseFase(int idProgetto, int idFase)
    {
        _current.RequireRegProgetti(Perm.Update);
        EnsureManageableFase(idProgetto, idFase);
        // Closing has no responsible-only check of its own; the guard is EnsureManageableFase.
        _repo.CloseFase(idProgetto, idFase);
        return NoContent();
    }

    void EnsureManageableFase(int idProgetto, int idFase)
    {
        var u = _current.RequireUser();
        var mio = _repo.MioDipendente(u.Id);
        // The whole manageable-phase list is loaded on every call and searched for the exact
        // project and phase pair. The list is computed the same way as the GestioneFasi endpoint,
        // so the editor and the list agree.
        var rows = _repo.GestioneFasi(u.Id, mio?.Id ?? 0, profId: 0);
        if (!rows.Any(x => x.IdProgetto == idProgetto && x.IdFase == idFase))
            throw ApiException.Forbidden("Non si dispone dei diritti necessari per gestire la fase");
    }

    [HttpGet("attivita/ultima")]
    public RegUltimaAttivita UltimaAttivita([FromQuery] string data)
    {
        _current.RequireRegProgetti(Perm.Execute);
        // The day is parsed strictly, then the repository returns its last-activity view for this
        // user and day.
        return _repo.UltimaAttivita(_current.RequireUser().Id, ParseDay(data));
    }
}
