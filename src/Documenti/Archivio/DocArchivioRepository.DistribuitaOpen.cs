using System.Data;
using Dapper;

namespace Syrilio.Documenti.Archivio;

public sealed partial class DocArchivioRepository
{
    /// <summary>
    /// A distributed revision opens for a user it was distributed to (a distribution list row of the
    /// user's employee, as the "distribuiti" lists join it), or for one with the role to view the
    /// folder's revisions (administrators included).
    /// </summary>
    public bool CanOpenDistributedRevision(int idRevisione, int userId, bool isAdmin)
    {
        if (CanViewRevisioniByRevision(idRevisione, userId, isAdmin)) return true;
        using IDbConnection conn = _db.Create();
        return conn.ExecuteScalar<int>(@"
            SELECT CASE WHEN EXISTS (
                SELECT 1 FROM DOC_DISTRIBUZIONE DDI
                  INNER JOIN DOC_LISTE_DISTRIBUZIONE DLD ON DLD.ID_DISTRIBUZIONE = DDI.ID_DISTRIBUZIONE
                  INNER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = DLD.ID_DIPENDENTE
                WHERE DDI.ID_REVISIONE = @idRevisione AND VUD.ID_UTENTE = @userId) THEN 1 ELSE 0 END",
            new { idRevisione, userId }) == 1;
    }
}
