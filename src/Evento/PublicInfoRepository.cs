/*
 * Finds the single public info row for a GUID, joining its event and the event's template and
 * reading the status description.
 */
namespace Syrilio.Evento;

using Dapper;
using Syrilio.Config;
using Syrilio.Evento.Domain;

// ricerca per GUID sulle informazioni pubbliche, con join a EVA_PUBLIC_STATUSES per la
// descrizione dello stato
public sealed class PublicInfoRepository : IPublicInfoRepository
{
    private readonly IDbConnectionFactory _db;
    public PublicInfoRepository(IDbConnectionFactory db) { _db = db; }

    /// <summary>
    /// Rows match only when the template has SUPPORT_PUBLIC_INFO = 'Y' and the event passes
    /// HiddenClass.RowVisible; the LEFT JOIN keeps rows with no status, giving a null
    /// StatusDescription.
    /// </summary>
    internal static readonly string ByGuidSql =
        @"SELECT EV.NRO_EVENTO AS NroEvento, EPS.STATUS_DESCRIPTION AS StatusDescription, EPI.NOTES AS Notes
              FROM EVA_PUBLIC_INFO EPI
                JOIN EVA_TESTATA_EVENTO EV ON EV.ID_EVENTO = EPI.ID_EVENTO
                JOIN EVA_TEMPL_TESTATA TT ON TT.ID_TEMPLATE_EVENTO = EV.ID_TEMPLATE_EVENTO
                LEFT JOIN EVA_PUBLIC_STATUSES EPS ON EPS.ID_EVA_PUBLIC_STATUS = EPI.ID_EVA_PUBLIC_STATUS
              WHERE EPI.GUID = @guid AND TT.SUPPORT_PUBLIC_INFO = 'Y'
                AND " + HiddenClass.RowVisible("EV");

    public PublicInfoRow? FindByGuid(string guid)
    {
        using var conn = _db.Create();
        // The column aliases map onto PublicInfoRow; no match gives null.
        return conn.QueryFirstOrDefault<PublicInfoRow>(ByGuidSql, new { guid });
    }
}
