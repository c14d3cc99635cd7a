using System.Data;
using Dapper;
using Syrilio.Common;

namespace Syrilio.Progetti;

/// <summary>
/// Controllo di possesso di una registrazione (costo/attività) prima di modificarla o
/// eliminarla: le registrazioni di altri utenti sono in sola lettura. Esegue con UPDLOCK/HOLDLOCK:
/// la verifica di possesso è valida solo se la riga non cambia proprietario prima
/// dell'UPDATE/DELETE, e il lock la tiene fino al commit.
/// </summary>
public sealed record RegistrationWriteAccess(int UserId, bool All)
{
    public void Ensure(IDbConnection conn, IDbTransaction tx, bool cost, int projectId, int id)
    {
        // The interpolated SQL can only ever name these two tables and keys.
        var table = cost ? "PRG_COSTI" : "PRG_ATTIVITA";
        var key = cost ? "ID_COSTO" : "ID_ATTIVITA";
        // Counts rows of projectId that the user may write: All set, inserted by the user, or
        // whose employee maps to the user.
        var n = conn.ExecuteScalar<int>($"""
            SELECT COUNT(*) FROM {table} R WITH (UPDLOCK, HOLDLOCK)
            WHERE R.{key} = @id AND R.ID_PROGETTO = @projectId
              AND (@All = 1 OR R.ID_UTENTE_INS = @UserId OR EXISTS (
                  SELECT 1 FROM V_UTENTI_DIPENDENTI VUD
                  WHERE VUD.ID_DIPENDENTE = R.ID_DIPENDENTE AND VUD.ID_UTENTE = @UserId))
            """, new { id, projectId = projectId, this.UserId, All }, tx);
        // A missing row and another user's row raise the same NotFound.
        if (n == 0)
        {
            throw ApiException.NotFound("Registrazione non trovata.");
        }
    }
}
