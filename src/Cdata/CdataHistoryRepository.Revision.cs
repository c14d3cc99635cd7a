using Dapper;

namespace Syrilio.Cdata;

public partial class CdataHistoryRepository
{
    /// <summary>
    /// Whether the revision is one of this record's in this app: the same ownership check
    /// DeleteRevision makes, for the controllers that show a revision.
    /// </summary>
    public virtual bool RevisionBelongsTo(int kordApp, int recordId, int histId)
    {
        using var conn = _db.Create();
        return conn.ExecuteScalar<int?>(
            "SELECT 1 FROM CDATA_HIST_LIST WHERE ID_CDATA_HIST_LIST = @histId AND KORD_APP = @kordApp AND ID_MODULE_REC_ID = @recordId",
            new { histId, kordApp, recordId }) is not null;
    }
}
