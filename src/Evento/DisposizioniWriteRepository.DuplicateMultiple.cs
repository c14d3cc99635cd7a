using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Evento;

/// <summary>Write operations on attività (disposizioni) of an event. Strangler semantics and side effects of the VB DLL.</summary>
public sealed partial class DisposizioniWriteRepository
{
    /// <summary>
    /// Duplicate a disposition as a multiple (instance of the same passo): copy domande, recompute status, return the new id (0 if not duplicable).
    /// </summary>
    public int DuplicateMultiple(int idEvento, int idAttivita, int userId)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();

        var src = conn.QueryFirstOrDefault(
            @"SELECT NRO_RIGA AS Nro, ID_STEP AS Step, ID_TIPO_ATTIVITA AS Tipo, RTRIM(ISNULL(DESCR_ATTIVITA,'')) AS Descr,
                     ID_RESP_ATTIVITA AS Resp, ISNULL(IS_FUNCTION, 'N') AS IsFunc, ORE AS Ore,
                     ORA_PREVISTA AS OraPrev, ORARIO_FINE AS OrarioFine, ISNULL(NOTIFICA, 'N') AS Notifica
              FROM EVA_ATTIVITA WHERE ID_ATTIVITA = @idAttivita AND ID_EVENTO = @idEvento AND ID_STEP IS NOT NULL",
            new { idAttivita, idEvento }, tx);
        // Only rows with a step can be duplicated; anything else returns 0 with nothing written.
        if (src is null) { tx.Rollback(); return 0; }

        int curNro = (int)src.Nro, step = (int)src.Step, tipo = (int)src.Tipo;
        string descr = (string)src.Descr;
        decimal ore = (decimal)src.Ore;
        int? resp = (int?)src.Resp;
        string isFunc = (string)src.IsFunc;
        double? oraPrev = (double?)src.OraPrev, orarioFine = (double?)src.OrarioFine;
        string notifica = (string)src.Notifica;

        // Opens a gap right after the source row so the copy can take NRO_RIGA = curNro + 1
        // without colliding; e.g. rows 3,4,5 with source 3 become 3,5,6 and the copy gets 4.
        conn.Execute(
            "UPDATE EVA_ATTIVITA SET NRO_RIGA = NRO_RIGA + 1 WHERE ID_EVENTO = @idEvento AND NRO_RIGA > @curNro",
            new { idEvento, curNro }, tx);
        int newId = Sequences.NextId(conn, tx, SeqAttivita);

        // STATO_CKL starts as 'A' when the source has domande to copy, otherwise 'N';
        // DATA_PREVISTA is set to now and ORARIO_FINE falls back to 0 when null.
        conn.Execute(
            @"INSERT INTO EVA_ATTIVITA
                  (ID_ATTIVITA, ID_EVENTO, ID_STEP, ID_TIPO_ATTIVITA, NRO_RIGA, DESCR_ATTIVITA, DATA_PREVISTA, ORE,
                   STATO_CKL, ID_RESP_ATTIVITA, IS_FUNCTION, ORA_PREVISTA, ORARIO_FINE, NOTIFICA,
                   ID_UTENTE_INS, DATA_INS, ID_UTENTE_ULT_MOD, DATA_ULTIMA_MOD)
              VALUES (@newId, @idEvento, @step, @tipo, @newNro, @descr, GETDATE(), @ore,
                      CASE WHEN EXISTS (SELECT 1 FROM EVA_DOMANDE_EVENTO WHERE ID_ATTIVITA = @idAttivita) THEN 'A' ELSE 'N' END,
                      @resp, @isFunc, @oraPrev, ISNULL(@orarioFine, 0), @notifica,
                      @userId, GETDATE(), @userId, GETDATE())",
            new
            {
                newId, idEvento, step, tipo, newNro = curNro + 1, descr, ore, resp, isFunc,
                oraPrev, orarioFine, notifica, userId, idAttivita
            }, tx);

        // Uses the original id as source and the new id as target, after the new row exists.
        CopyDomande(conn, tx, idEvento, idAttivita, newId);

        // Runs after the insert and the copied domande so the event status accounts for the new
        // open instance.
        RecomputeStatus(conn, tx, idEvento);
        tx.Commit();
        return newId;
    }

    /// <summary>VB cEventoWeb.Elimina_Attivita, only for multiples: delete an instance; it's forbidden to delete the event's only open instance of the passo.</summary>
    public int DeleteMultiple(int idEvento, int idAttivita)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();

        var target = conn.QueryFirstOrDefault(
            @"SELECT ID_STEP AS Step FROM EVA_ATTIVITA
              WHERE ID_ATTIVITA = @idAttivita AND ID_EVENTO = @idEvento AND ID_STEP IS NOT NULL AND DATA_EFFETTIVA IS NULL",
            new { idAttivita, idEvento }, tx);
        // Instances already carrying DATA_EFFETTIVA are not deletable and return 0 without an
        // error.
        if (target is null) { tx.Rollback(); return 0; } // not found / not a multiple / already verified / phase passo (VB aborts silently)

        int step = (int)target.Step;
        // if this instance turns out to be the only open one of the passo → no deletion (VB)
        int openOnStep = conn.ExecuteScalar<int>(OpenOnStepSql, new { idEvento, step }, tx);
        // The count includes the target itself, so 1 means it is the step's only open instance;
        // the check and the delete share one transaction.
        if (openOnStep <= 1)
        {
            tx.Rollback();
            throw ApiException.Conflict("Non è possibile eliminare l'unica disposizione aperta del passo multiplo.");
        }

        int affected = DeleteOpenAttivita(conn, tx, idEvento, idAttivita);
        tx.Commit();
        return affected;
    }
}
