/*
 * Written for AltreAnagraficheAccess: reads the access state of one asset record (CES_ANAGRAFICA,
 * CES_PERMESSI) for the calling user. The other members its callers name (Detail, LoadFoto,
 * Interventi) are not written yet.
 */
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.AltreAnagrafiche;

public class AltreAnagraficheRepository
{
    private const string AccessStateSql = """

        SELECT CA.ID_CESPITE_PADRE, CA.ISLOCKED,
               CASE WHEN CA.ID_TEMPLATE IS NULL THEN 0 ELSE 1 END AS IS_TEMPLATE,
               CASE WHEN ISNULL(CP.O,'N') = 'Y' THEN 1 ELSE 0 END AS CAN_O,
               CASE WHEN ISNULL(CP.M,'N') = 'Y' THEN 1 ELSE 0 END AS CAN_M,
               CASE WHEN CA.ID_REFERENTE = @idUtente THEN 1 ELSE 0 END AS IS_REFERENTE,
               CASE WHEN EXISTS (SELECT 1 FROM V_UTENTI_DIPENDENTI VUD
                                 WHERE VUD.ID_DIPENDENTE = CA.ID_RESPONSABILE AND VUD.ID_UTENTE = @idUtente)
                    THEN 1 ELSE 0 END AS IS_RESPONSABILE
        FROM CES_ANAGRAFICA CA
          LEFT JOIN CES_PERMESSI CP ON CP.ID_CESPITE = CA.ID_CESPITE AND CP.ID_UTENTE = @idUtente
        WHERE CA.ID_CESPITE = @id AND CA.PROF_ID = 0
        """;

    private readonly IDbConnectionFactory _db;

    public AltreAnagraficheRepository(IDbConnectionFactory db) { _db = db; }

    /// <summary>Null when the record does not exist.</summary>
    public virtual CespiteAccessState? AccessState(int id, int idUtente, bool pers1)
    {
        using var conn = _db.Create();
        var row = conn.Query(AccessStateSql, new { id, idUtente }).FirstOrDefault();
        if (row is null) return null;
        var r = DapperExtensions.AsDict((IDictionary<string, object>)row);
        var referente = Cols.IntOr(r, "IS_REFERENTE", 0) == 1;
        var responsabile = Cols.IntOr(r, "IS_RESPONSABILE", 0) == 1;
        var m = Cols.IntOr(r, "CAN_M", 0) == 1;
        return new CespiteAccessState(
            id,
            AltreAnagrafichePolicy.CanOpen(pers1, Cols.IntOr(r, "CAN_O", 0) == 1, referente, responsabile),
            pers1 || m,
            Cols.IsY(r, "ISLOCKED") && Cols.Integer(r, "ID_CESPITE_PADRE") is null,
            Cols.IntOr(r, "IS_TEMPLATE", 0) == 1);
    }
}
