/*
 * Validates a QApp hook request and turns it into a QappHookContext that carries the hook, module
 * kind, record id, main id and an optional filter id. Resolve first canonicalizes the hook name
 * and checks it against the kord. It then branches per hook into guards that require or forbid a
 * record, a disposition or an activity list, followed by repository checks on the target's state.
 * A target that is missing, linked to another record or in the wrong state raises the same
 * not-found error. The activity hook also checks calendar write access for the current user on
 * every listed activity.
 */
namespace Syrilio.QappCommands;

using System;
using System.Globalization;
using Syrilio.Calendar;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.QappCommands.Domain;
using System.Linq;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Data;

/// <summary>Resolves the authoritative record context for dedicated QApp hook endpoints.</summary>
public class QappHookContextResolver
{
    private readonly QappCommandRepository _commands;
    private readonly QappHookContextRepository _contexts;
    private readonly CalendarWriteAccess _calendar;
    private readonly CurrentUser _current;
    public QappHookContextResolver(QappCommandRepository commands, QappHookContextRepository contexts, CalendarWriteAccess calendar, CurrentUser current) { _commands = commands; _contexts = contexts; _calendar = calendar; _current = current; }

    public virtual QappHookContext Resolve(QappContext ctx)
    {
        string hook = QappHookRules.Canonical(ctx.Hook) ?? throw ApiException.Validation("hook", "Hook QApp non valido.");
        if (!QappHookRules.AcceptsKord(hook, ctx.Kord)) throw ApiException.Validation("kord", "Modulo non valido per l'hook QApp.");
        // A sub id is accepted only for AfterSave with the value 99999 and no disposition; every
        // other hook must send it as null.
        if (ctx.HookSubId is not null && !(hook == "AfterSave" && ctx.HookSubId == 99999 && ctx.DisposizioneId is null))
            throw ApiException.Validation("hookSubId", "Sotto-identificativo dell'hook QApp non valido.");

        switch (hook)
        {
            case "AfterLoad":
            case "BeforeLoadLinks":
                RequireRecord(ctx); RejectDisposizione(ctx); RejectAttivita(ctx);
                return RecordContext(hook, ctx);
            case "AfterSave":
                RequireRecord(ctx); RejectAttivita(ctx);
                // With a sub id, the main id combines the record id and the sub id, while the
                // filter id is still looked up from kord and record.
                if (ctx.HookSubId is int sid) return new(hook, ctx.Kord, ctx.RecordId, QappMainId.Record(ctx.RecordId, sid), _commands.FilterIdOf(ctx.Kord, ctx.RecordId));
                if (ctx.DisposizioneId is null) return RecordContext(hook, ctx);
                // Only kord 14 may carry a disposition on AfterSave.
                if (ctx.Kord != 14) throw ApiException.Validation("disposizioneId", "Solo un evento ha disposizioni.");
                // The returned entry is discarded; the call is made only for its checks, which
                // throw if the disposition id is missing or non-positive, the disposition does not
                // exist, or it belongs to another event.
                DisposizioneOfEvento(ctx);
                // The hook operation keeps the event in Id and the disposition in MainId.
                return new(hook, ctx.Kord, ctx.RecordId, QappMainId.Record(ctx.RecordId, ctx.DisposizioneId), _commands.FilterIdOf(ctx.Kord, ctx.RecordId));
            case "ChiudiDisposizoine":
                RequireRecord(ctx); RejectAttivita(ctx);
                QappHookDisposizione disposizione = DisposizioneOfEvento(ctx);
                // This hook needs the disposition already closed, while DisplayChiudiDisposizione
                // and ChiudiDisposizioneConfirmation below need it still open.
                if (!disposizione.Closed) throw NotAvailable();
                return DisposizioneContext(hook, ctx);
            case "ChiudiEvento":
                RequireRecord(ctx); RejectDisposizione(ctx); RejectAttivita(ctx);
                if (!_contexts.IsEventoClosed(ctx.RecordId)) throw NotAvailable();
                return RecordContext(hook, ctx);
            case "ChiudiIntervento":
                RequireRecord(ctx); RejectDisposizione(ctx); RejectAttivita(ctx);
                if (!_contexts.IsInterventoClosed(ctx.RecordId)) throw NotAvailable();
                // ChiudiIntervento and ApprovaDocumento build their context with a null filter id
                // instead of calling FilterIdOf.
                return new(hook, ctx.Kord, ctx.RecordId, QappMainId.Record(ctx.RecordId), null);
            case "ConfermaAttivita":
                return AttivitaContext(hook, ctx);
            case "ApprovaDocumento":
                RequireRecord(ctx); RejectDisposizione(ctx); RejectAttivita(ctx);
                if (!_contexts.IsDocumentoApproved(ctx.RecordId)) throw NotAvailable();
                return new(hook, ctx.Kord, ctx.RecordId, QappMainId.Record(ctx.RecordId), null);
            case "DisplayChiudiDisposizione":
            case "ChiudiDisposizioneConfirmation":
                RequireRecord(ctx); RejectAttivita(ctx);
                QappHookDisposizione entry = DisposizioneOfEvento(ctx);
                if (entry.Closed) throw NotAvailable();
                return DisposizioneContext(hook, ctx);
            default: throw NotSupported();
        }
    }

    private QappHookContext RecordContext(string hook, QappContext ctx) => new(hook, ctx.Kord, ctx.RecordId, QappMainId.Record(ctx.RecordId), _commands.FilterIdOf(ctx.Kord, ctx.RecordId));
    /// <summary>
    /// The main id is the disposition id while Id stays the event record. The null-forgiving access
    /// relies on every caller having run DisposizioneOfEvento first, which rejects a null id.
    /// </summary>
    private QappHookContext DisposizioneContext(string hook, QappContext ctx) => new(hook, ctx.Kord, ctx.RecordId, QappMainId.Record(ctx.DisposizioneId!.Value), _commands.FilterIdOf(ctx.Kord, ctx.RecordId));
    private QappHookDisposizione DisposizioneOfEvento(QappContext ctx)
    {
        // Null, zero and negative ids are all rejected before any lookup.
        if (ctx.DisposizioneId is null or <= 0) throw ApiException.Validation("disposizioneId", "Disposizione mancante per l'hook QApp.");
        QappHookDisposizione? entry = _contexts.Disposizione(ctx.DisposizioneId.Value);
        // A disposition of another event gets the same not-found error as a missing one.
        if (entry is null || entry.IdEvento != ctx.RecordId) throw NotAvailable();
        return entry;
    }

    private QappHookContext AttivitaContext(string hook, QappContext ctx)
    {
        // Activity hooks must send RecordId 0, and the returned context also uses 0 as its Id.
        if (ctx.RecordId != 0) throw ApiException.Validation("recordId", "L'hook QApp delle attività non riguarda un record.");
        RejectDisposizione(ctx);
        // A null result from normalization means the list is unusable; the message states the
        // accepted range of 1 to 200 entries.
        IReadOnlyList<long>? ids = QappHookRules.NormalizeAttivitaIds(ctx.AttivitaIds)
            ?? throw ApiException.Validation("attivitaIds", $"Indicare da 1 a {200.ToString(CultureInfo.InvariantCulture)} attività.");
        IReadOnlyList<QappHookAttivita> entries = _contexts.Attivita(ids);
        // The access check is built once for the current user and then called with each activity's
        // owner and 38.
        Func<int?, int, bool> can = _calendar.For(_current.RequireUser().Id);
        foreach (long id in ids)
        {
            QappHookAttivita? entry = entries.FirstOrDefault(r => r.Id == id);
            // A single id with no matching row, a programmed activity, or no access fails the
            // whole request.
            if (entry is null || entry.Programmata || !can(entry.Owner, 38)) throw NotAvailable();
        }
        // The main id lists the normalized ids as invariant-culture strings, so ids 5 and 12
        // become "5" and "12", and no filter id is set.
        return new(hook, ctx.Kord, 0, QappMainId.List(ids.Select(id => id.ToString(CultureInfo.InvariantCulture))), null);
    }

    /// <summary>
    /// Zero or negative record ids count as missing.
    /// </summary>
    private static void RequireRecord(QappContext ctx) { if (ctx.RecordId <= 0) throw ApiException.Validation("recordId", "Record mancante per l'hook QApp."); }
    private static void RejectDisposizione(QappContext ctx) { if (ctx.DisposizioneId is not null) throw ApiException.Validation("disposizioneId", "L'hook QApp non riguarda una disposizione."); }
    private static void RejectAttivita(QappContext ctx) { if (ctx.AttivitaIds is not null) throw ApiException.Validation("attivitaIds", "L'hook QApp non riguarda attività."); }
    // Hidden and hook-incompatible objects are deliberately indistinguishable.
    private static ApiException NotAvailable() => ApiException.NotFound("Comando QApp non disponibile.");
    private static ApiException NotSupported() => ApiException.Validation("hook", "Hook QApp non supportato.");
}
