/*
 * Writes function membership rows in MSQ_PERS_FUNZIONI. It keeps at most one priority member per
 * function: whenever a member is made priority, every other member of that function is cleared
 * inside the same transaction. Rows written here always carry PROF_ID 0, and only such rows can be
 * removed. Single-statement calls let Dapper open the connection; transactional paths open it
 * explicitly, because BeginTransaction needs an open connection.
 */
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Funzioni;

public sealed class MembriWriteRepository : IMembriWriteRepository
{
    private readonly IDbConnectionFactory _db;
    public MembriWriteRepository(IDbConnectionFactory db) => _db = db;

    public void Add(int idFunzione, int idDipendente, bool priority)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        conn.Execute("""
            INSERT INTO MSQ_PERS_FUNZIONI (ID_FUNZIONE, ID_DIPENDENTE, PROF_ID, PRIORITY_MEMBER)
            VALUES (@idFunzione, @idDipendente, 0, @prio)
            """,
            new { idFunzione, idDipendente, prio = priority ? "Y" : "N" }, transaction: tx);

        // The insert and the clearing of other members commit together. If either statement
        // throws, disposing the uncommitted transaction rolls both back.
        if (priority)
        {
            conn.Execute("""
                UPDATE MSQ_PERS_FUNZIONI SET PRIORITY_MEMBER = 'N'
                WHERE ID_FUNZIONE = @idFunzione AND ID_DIPENDENTE <> @idDipendente
                """,
                new { idFunzione, idDipendente }, transaction: tx);
        }

        tx.Commit();
    }

    public int Remove(int idFunzione, int idDipendente)
    {
        using var conn = _db.Create();
        // The PROF_ID = 0 filter leaves other membership rows untouched, so removing one of them
        // returns 0.
        return conn.Execute("""
            DELETE FROM MSQ_PERS_FUNZIONI
            WHERE ID_FUNZIONE = @idFunzione AND ID_DIPENDENTE = @idDipendente AND PROF_ID = 0
            """,
            new { idFunzione, idDipendente });
    }

    public int SetPriority(int idFunzione, int idDipendente, bool priority)
    {
        using var conn = _db.Create();
        // Clearing a flag touches a single row and needs no transaction.
        if (!priority)
        {
            return conn.Execute("""
                UPDATE MSQ_PERS_FUNZIONI SET PRIORITY_MEMBER = 'N'
                WHERE ID_FUNZIONE = @idFunzione AND ID_DIPENDENTE = @idDipendente
                """,
                new { idFunzione, idDipendente });
        }

        conn.Open();
        using var tx = conn.BeginTransaction();

        // Other members are cleared first, then the target is set, so the function never has two
        // priority members.
        conn.Execute("""
            UPDATE MSQ_PERS_FUNZIONI SET PRIORITY_MEMBER = 'N'
            WHERE ID_FUNZIONE = @idFunzione AND ID_DIPENDENTE <> @idDipendente
            """,
            new { idFunzione, idDipendente }, transaction: tx);

        var n = conn.Execute("""
            UPDATE MSQ_PERS_FUNZIONI SET PRIORITY_MEMBER = 'Y'
            WHERE ID_FUNZIONE = @idFunzione AND ID_DIPENDENTE = @idDipendente
            """,
            new { idFunzione, idDipendente }, transaction: tx);

        // If the target row does not exist, returning without Commit lets disposal roll back the
        // clearing above, so other members keep their flag.
        if (n == 0) return 0;
        tx.Commit();
        return n;
    }

    public bool IsActiveLinkedUser(int idDipendente)
    {
        using var conn = _db.Create();
        // The inner join makes employees without a linked user return false, as do employees whose
        // user is inactive.
        return conn.Query("""
            SELECT 1 FROM PER_ANAGRAFICA PA
            INNER JOIN NGT_UTENTI NU ON NU.ID_UTENTE = PA.ID_UTENTE
            WHERE PA.ID_DIPENDENTE = @id AND NU.ATTIVO = 'Y'
            """, new { id = idDipendente }).Any();
    }
}
