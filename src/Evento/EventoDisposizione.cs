/*
 * Builds an immutable EventoDisposizione record from one row given as a dictionary keyed by column
 * name. FromRow reads columns through the Cols helpers and computes the displayed Esito from
 * several columns at once with DisposizioneEsito.Display. Every other field reads a single column,
 * except Version, which FromRow leaves at its null default.
 */
using System.Collections.Generic;
using Syrilio.Common;

namespace Syrilio.Evento;

/// <summary>
/// A positional record, so equality compares every value. Version is the only optional parameter,
/// and no column maps to it.
/// </summary>
public sealed record EventoDisposizione(
    int Id,
    int NroRiga,
    string? Tipo,
    string? Descr,
    string? Esecutore,
    string? StatoCkl,
    string? Esito,
    int? IdStep,
    bool Multiple,
    System.DateTime? DataPrevista,
    System.DateTime? DataEffettiva,
    string? NoteChiusura,
    string? ChiusoDa,
    int IdTipoAttivita,
    int IdRespAttivita,
    bool IsFunction,
    bool ChklistMandatory,
    double Ore,
    double? OraPrevista,
    double? OrarioFine,
    bool Notifica,
    string? InsertUtenteDate,
    string? ModificaUtenteDate,
    bool NotifyResponsible,
    bool NotifyExecutor,
    bool NotifyInsUser,
    bool NotifyPerReference,
    bool NotifyCliforReference,
    string? NotifyOthers,
    bool NotifyInAdvance,
    int? NotifyAdvanceDays,
    bool NotifyDelays,
    int? NotifyDelaysDays,
    bool NotifyDelaysContinue,
    int? NotifyDelaysContinueDays,
    bool NotifyOnClose,
    bool NotifyOnExecution,
    string? Version = null)
{
    /// <summary>
    /// Id, NroRiga, IdTipoAttivita and IdRespAttivita use IntOr with 0 as the fallback, and Ore
    /// becomes 0 when Dbl returns null. The other nullable fields keep null when their column
    /// yields none.
    /// </summary>
    public static EventoDisposizione FromRow(System.Collections.Generic.IDictionary<string, object?> r)
    {
        // Read once up front because it is used twice: as the Multiple field and as an input to
        // the Esito computation.
        var multiple = Cols.IsY(r, "MULTIPLE");
        // Also used twice. Display receives only whether this date exists, not the date itself, so
        // a null DATA_EFFETTIVA passes false.
        var effettiva = Cols.Dt(r, "DATA_EFFETTIVA");

        // Named arguments tie each column read to its parameter by name, so reordering these lines
        // cannot shift a value into the wrong field.
        return new EventoDisposizione(
            Id: Cols.IntOr(r, "ID_ATTIVITA", 0),
            NroRiga: Cols.IntOr(r, "NRO_RIGA", 0),
            Tipo: Cols.Str(r, "TIPO"),
            Descr: Cols.Str(r, "DESCR_ATTIVITA"),
            Esecutore: Cols.Str(r, "ESECUTORE"),
            StatoCkl: Cols.Str(r, "STATO_CKL"),
            Esito: DisposizioneEsito.Display(
                Cols.Str(r, "WORKFLOW_TYPE"), multiple, effettiva is not null,
                Cols.Str(r, "ESITO_WKF"), Cols.Str(r, "ESITO_RAW")),
            IdStep: Cols.Integer(r, "ID_STEP"),
            Multiple: multiple,
            DataPrevista: Cols.Dt(r, "DATA_PREVISTA"),
            DataEffettiva: effettiva,
            NoteChiusura: Cols.Str(r, "NOTE_CHIUSURA"),
            ChiusoDa: Cols.Str(r, "CHIUSO_DA"),
            IdTipoAttivita: Cols.IntOr(r, "ID_TIPO_ATTIVITA", 0),
            IdRespAttivita: Cols.IntOr(r, "ID_RESP_ATTIVITA", 0),
            IsFunction: Cols.IsY(r, "IS_FUNCTION"),
            ChklistMandatory: Cols.IsY(r, "CHKLIST_MANDATORY"),
            Ore: Cols.Dbl(r, "ORE") ?? 0,
            OraPrevista: Cols.Dbl(r, "ORA_PREVISTA"),
            OrarioFine: Cols.Dbl(r, "ORARIO_FINE"),
            Notifica: Cols.IsY(r, "NOTIFICA"),
            InsertUtenteDate: Cols.Str(r, "INSERT_UTENTE_DATE"),
            ModificaUtenteDate: Cols.Str(r, "MODIFICA_UTENTE_DATE"),
            NotifyResponsible: Cols.IsY(r, "NOTIFY_RESPONSIBLE"),
            NotifyExecutor: Cols.IsY(r, "NOTIFY_EXECUTOR"),
            NotifyInsUser: Cols.IsY(r, "NOTIFY_INS_USER"),
            NotifyPerReference: Cols.IsY(r, "NOTIFY_PER_REFERENCE"),
            NotifyCliforReference: Cols.IsY(r, "NOTIFY_CLIFOR_REFERENCE"),
            NotifyOthers: Cols.Str(r, "NOTIFY_OTHERS"),
            NotifyInAdvance: Cols.IsY(r, "NOTIFY_INADVANCE"),
            NotifyAdvanceDays: Cols.Integer(r, "NOTIFY_ADVANCE_DAYS"),
            NotifyDelays: Cols.IsY(r, "NOTIFY_DELAYS"),
            NotifyDelaysDays: Cols.Integer(r, "NOTIFY_DELAYS_DAYS"),
            NotifyDelaysContinue: Cols.IsY(r, "NOTIFY_DELAYS_CONTINUE"),
            NotifyDelaysContinueDays: Cols.Integer(r, "NOTIFY_DELAYS_CONTINUE_DAYS"),
            NotifyOnClose: Cols.IsY(r, "NOTIFY_ONCLOSE"),
            NotifyOnExecution: Cols.IsY(r, "NOTIFY_ONEXECUTION"));
    }
}
