/*
 * Creates one child event for each checklist answer of an event that has no child yet and whose
 * result type links an event template. SpawnForChecklist first reads the parent event's ambito,
 * tipologia and responsible, then selects the pending answers with PendingSql. For each answer it
 * reads the template header, fills a missing ambito or tipologia from the parent, picks a
 * responsible, and passes an EventoCreationInput to EventoCreationService.Create. All the queries
 * share one opened connection, while creation goes through the injected service.
 */
using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Evento.Creation;
using Syrilio.Evento.Domain;

namespace Syrilio.Evento;

/// <summary>Creates child events for checklist answers whose result type links an event template</summary>
public sealed class EventoChildSpawner
{
    // not spawned yet (ID_EVENTO_CHILD=0) + result type with template + model not hidden
    internal static readonly string PendingSql =
        @"
            SELECT d.ID_DOMANDA AS DID, rt.ID_TEMPLATE_EVENTO AS TPL
            FROM EVA_DOMANDE_EVENTO d
              JOIN EVA_RESULTS_TYPE rt ON rt.ID_EVA_RESULTS_TYPE = d.ID_EVA_RESULTS_TYPE
            WHERE d.ID_ATTIVITA = @aid AND d.ID_EVENTO = @id
              AND ISNULL(rt.ID_TEMPLATE_EVENTO,0) > 0
              AND ISNULL(d.ID_EVENTO_CHILD,0) = 0
              AND NOT " + ChecklistEsitoRule.ModelloHiddenSql("rt");
    private readonly IDbConnectionFactory _db;
    private readonly EventoCreationService _creation;

    public EventoChildSpawner(IDbConnectionFactory db, EventoCreationService creation)
    {
        _db = db;
        _creation = creation;
    }

    public void SpawnForChecklist(int idEvento, int idAttivita, int userId)
    {
        using var conn = _db.Create();
        conn.Open();

        var parent = conn.QueryFirstOrDefault(
            @"
            SELECT ISNULL(ID_AMBITO,0) AS AMB, ISNULL(ID_TIPOLOGIA,0) AS TIP, ISNULL(ID_UTENTE_RESP,0) AS RESP
            FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO=@id",
            new { id = idEvento });
        // When there is no header row for idEvento, there is nothing to inherit, so the method
        // does nothing.
        if (parent is null)
        {
            return;
        }

        // ISNULL in the query turns missing values into 0, so 0 here means "not set" for the
        // fallbacks below.
        var p = ((IDictionary<string, object>)parent).AsDict();
        var pAmb = Cols.IntOr(p, "AMB");
        var pTip = Cols.IntOr(p, "TIP");
        var pResp = Cols.IntOr(p, "RESP");

        var pending =
            conn
                .Query(
                    PendingSql,
                    new { aid = idAttivita, id = idEvento }
                )
                .Select(r => ((IDictionary<string, object>)r).AsDict())
                .ToList();
        // Returns before the user lookup when no answer is pending.
        if (pending.Count == 0)
        {
            return;
        }

        var idDipendente = conn
            .ExecuteScalar<int?>(
                "SELECT ID_DIPENDENTE FROM V_UTENTI_DIPENDENTI WHERE ID_UTENTE=@u",
                new { u = userId });

        foreach (var row in pending)
        {
            var tpl = Cols.IntOr(row, "TPL");
            var did = Cols.IntOr(row, "DID");
            var tpl0 = conn.QueryFirstOrDefault(
                @"
                SELECT ISNULL(ID_AMBITO,0) AS AMB, ISNULL(ID_TIPOLOGIA,0) AS TIP
                FROM EVA_TEMPL_TESTATA WHERE ID_TEMPLATE_EVENTO=@tpl",
                new { tpl });
            // A template id with no header row is skipped, and the remaining answers are still
            // processed.
            if (tpl0 is null)
            {
                continue;
            }
            var t = ((IDictionary<string, object>)tpl0).AsDict();
            var idAmb = Cols.IntOr(t, "AMB");
            // A template value of 0 or less falls back to the parent's value, e.g. template AMB 0
            // and parent AMB 7 give idAmb 7. A value that is still 0 after the fallback is passed
            // to the input as null.
            if (idAmb <= 0)
            {
                idAmb = pAmb;
            }
            var idTip = Cols.IntOr(t, "TIP");
            if (idTip <= 0)
            {
                idTip = pTip;
            }

            // Responsible priority is the template's resolved user when it is positive, else the
            // parent's responsible, else the calling user. For example, a resolver result of null
            // or 0 with parent RESP 0 gives userId.
            var rr = _creation.ResolveResponsabile(tpl, userId);
            int idResp;
            if (rr.IdUtente is > 0)
            {
                idResp = rr.IdUtente.Value;
            }
            else if (pResp > 0)
            {
                idResp = pResp;
            }
            else
            {
                idResp = userId;
            }

            // ParentDomandaId ties the child to its answer. PendingSql only picks answers with
            // ID_EVENTO_CHILD = 0, so a repeat run skips answers already given a child, as long as
            // Create records the child on the answer.
            var input = new EventoCreationInput(
                ModelloId: tpl,
                DataEvento: DateTime.Today,
                IdAmbito: idAmb > 0 ? idAmb : null,
                IdTipologia: idTip > 0 ? idTip : null,
                IdUtenteResp: idResp,
                Titolo: "",
                ParentDomandaId: did,
                FirstDisp: null
            );
            // Each child is created by a separate call, so an exception here leaves the loop and
            // the later answers in this run get no child.
            _creation.Create(input, userId);
        }
    }
}
