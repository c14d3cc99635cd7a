/*
 * Maps database rows, given as dictionaries of column name to value, into immutable records: event
 * classes, activity template rows, template questions and notification settings. Each record's
 * static FromRow reads fixed column names through the Cols helpers, so callers run a query first
 * and then call FromRow on each row. NotifyFlags also has two computed checks that report whether
 * any recipient or any notification type is set.
 */
#pragma warning disable CS1591

using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json.Serialization;
using Dapper;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using MimeKit;
using Syrilio.Common;

namespace Syrilio.Evento
{
    public sealed record ClasseEvento(
        int Id,
        string Descr,
        bool CanOpenModelli = false)
    {
        /// <summary>
        /// CanOpenModelli is always false when built from a row, because no column feeds it.
        /// </summary>
        public static ClasseEvento FromRow(IDictionary<string, object> r)
            => new ClasseEvento(
                Id: Cols.IntOr(r, "ID_CLASSE"),
                Descr: Cols.Str(r, "DESCR_CLASSE"),
                CanOpenModelli: false);
    }

    public sealed record Disposizione(
        int Id,
        int NroRiga,
        string Tipo,
        string StatoCkl,
        int GgDaInsEvento,
        string Esecutore,
        string Descr)
    {
        /// <summary>
        /// Reads the template activity columns, such as ID_TEMPL_ATTIVITA and DESCR_ATTIVITA, into
        /// the record's properties.
        /// </summary>
        public static Disposizione FromRow(IDictionary<string, object> r)
            => new Disposizione(
                Id: Cols.IntOr(r, "ID_TEMPL_ATTIVITA"),
                NroRiga: Cols.IntOr(r, "NRO_RIGA"),
                Tipo: Cols.Str(r, "TIPO"),
                StatoCkl: Cols.Str(r, "STATO_CKL"),
                GgDaInsEvento: Cols.IntOr(r, "GG_DA_INS_EVENTO"),
                Esecutore: Cols.Str(r, "ESECUTORE"),
                Descr: Cols.Str(r, "DESCR_ATTIVITA"));
    }

    public sealed record DisposizioneDomanda(
        string Descr,
        string Riferimenti,
        bool Mandatory,
        string Note)
    {
        /// <summary>
        /// Mandatory comes from the MANDATORY column through Cols.IsY. The text fields come from
        /// Cols.Str.
        /// </summary>
        public static DisposizioneDomanda FromRow(IDictionary<string, object> r)
            => new DisposizioneDomanda(
                Descr: Cols.Str(r, "DESCR_DOMANDA"),
                Riferimenti: Cols.Str(r, "RIFERIMENTI"),
                Mandatory: Cols.IsY(r, "MANDATORY"),
                Note: Cols.Str(r, "NOTE"));
    }

    public sealed record NotifyFlags(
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
        bool NotifyOnExecution)
    {
        /// <summary>
        /// The flags come from Cols.IsY. NotifyOthers comes from Cols.Str. The three day counts
        /// come from Cols.Integer, whose result fills nullable int parameters.
        /// </summary>
        public static NotifyFlags FromRow(IDictionary<string, object> r)
            => new NotifyFlags(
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

        /// <summary>
        /// True when any of the five recipient flags is set, or when NotifyOthers has text that,
        /// once trimmed, is neither empty nor "N". For example, null, "   " and " N " all give
        /// false, while "ops" gives true.
        /// </summary>
        public bool AnyRecipient =>
            NotifyResponsible
         || NotifyExecutor
         || NotifyInsUser
         || NotifyPerReference
         || NotifyCliforReference
         || (NotifyOthers is { Length: > 0 } o && o.Trim() is not ("" or "N"));
        /// <summary>
        /// Checks only the five type flags and ignores the day counts. A row with NotifyAdvanceDays
        /// set to 3 but NotifyInAdvance false gives false.
        /// </summary>
        public bool AnyType =>
            NotifyInAdvance || NotifyDelays || NotifyDelaysContinue
         || NotifyOnClose || NotifyOnExecution;
    }

}
