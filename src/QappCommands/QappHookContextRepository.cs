using System.Text.Json;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.QappCommands;

/// <summary>Una disposizione con il suo evento e se questo è chiuso.</summary>
public sealed record QappHookDisposizione(int IdEvento, bool Closed);

/// <summary>Un'attività e il dipendente a cui è assegnata.</summary>
public sealed record QappHookAttivita(long Id, bool Programmata, int? Owner);

/// <summary>
/// Gli stati su cui l'involucro basa la propria decisione: lo stato di un
/// evento, di un intervento, di un'attività, l'approvazione di un documento
/// e la disposizione legata a una risposta.
/// </summary>
public class QappHookContextRepository(IDbConnectionFactory db)
{
    /// <summary>La disposizione, col suo evento e se questo è chiuso.</summary>
    public virtual QappHookDisposizione? Disposizione(int disposizioneId)
    {
        using var cn = db.Create();
        dynamic? row = cn.QueryFirstOrDefault(
            "SELECT ID_EVENTO, CASE WHEN DATA_EFFETTIVA IS NULL THEN 'N' ELSE 'Y' END AS CLOSED\r\n" +
            "FROM EVA_ATTIVITA WHERE ID_ATTIVITA = @disposizioneId",
            new { disposizioneId });
        // No row for the id yields null rather than a record, so callers must tell a missing
        // disposition from an open one.
        if (row == null) return null;

        // Closed is derived in SQL as 'Y' when DATA_EFFETTIVA is set, so an activity with an
        // actual date counts as closed; IsY reads that flag.
        var r = ((IDictionary<string, object>)row).AsDict();
        return new QappHookDisposizione(r.IntOr("ID_EVENTO", 0), r.IsY("CLOSED"));
    }

    /// <summary>Se l'evento è chiuso.</summary>
    public virtual bool IsEventoClosed(int idEvento)
    {
        using var cn = db.Create();
        // An event counts as closed only when its state is 9; a missing event gives a count of 0
        // and so reads as not closed.
        return cn.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO = @idEvento AND ID_STATO_EVENTO = 9",
            new { idEvento }) > 0;
    }

    /// <summary>Se l'intervento è chiuso.</summary>
    public virtual bool IsInterventoClosed(int idTestataOp)
    {
        using var cn = db.Create();
        // Only state 'C' counts as closed; an unknown id returns false, not an error.
        return cn.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM MAN_TESTATA_OPERAZIONI WHERE ID_TESTATA_OP = @idTestataOp AND STATO = 'C'",
            new { idTestataOp }) > 0;
    }

    /// <summary>Se una revisione del documento è stata approvata.</summary>
    public virtual bool IsDocumentoApproved(int idDocumento)
    {
        using var cn = db.Create();
        // One approved revision is enough: any row with DATA_APPROVAZIONE set makes the document
        // approved, regardless of later revisions.
        return cn.ExecuteScalar<int>(
            "SELECT CASE WHEN EXISTS (\r\n    SELECT 1 FROM DOC_REVISIONI WHERE ID_DOCUMENTO = @idDocumento AND DATA_APPROVAZIONE IS NOT NULL)\r\nTHEN 1 ELSE 0 END",
            new { idDocumento }) == 1;
    }

    /// <summary>Le attività, col proprietario se c'è.</summary>
    public virtual IReadOnlyList<QappHookAttivita> Attivita(IReadOnlyList<long> ids)
    {
        // An empty list returns early without opening a connection, so no query with an empty IN
        // list is ever sent.
        if (ids.Count == 0) return [];

        using var cn = db.Create();
        // Dapper expands @ids into one parameter per element, so a very large list becomes a very
        // long IN clause. The LEFT JOIN keeps activities with no matching employee, whose OWNER
        // comes back null.
        return cn.Query(
                "SELECT PA.ID_ATTIVITA, PA.PROGRAMMATA, VUD.ID_UTENTE AS OWNER\r\n" +
                "FROM PRG_ATTIVITA PA\r\n" +
                "LEFT JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = PA.ID_DIPENDENTE\r\n" +
                "WHERE PA.ID_ATTIVITA IN @ids",
                new { ids },
                buffered: true)
            .Select(row =>
            {
                var r = ((IDictionary<string, object>)row).AsDict();
                // The id is read with IntOr although the record holds a long, so ids are taken as
                // int-sized; OWNER stays null when the join found no user.
                return new QappHookAttivita(r.IntOr("ID_ATTIVITA", 0), r.IsY("PROGRAMMATA"), r.Integer("OWNER"));
            })
            .ToList();
    }
}
