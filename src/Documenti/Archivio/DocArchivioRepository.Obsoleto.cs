using System.Data;
using Dapper;

namespace Syrilio.Documenti.Archivio;

/// <summary>
/// Members the archive and OnlyOffice controllers and the import call: the approver-role parameter,
/// the obsolete state of a document (DOC_DOCUMENTI.STATO = 'O', as in the read filters) and the file
/// of a revision whose access was already settled by the caller (distributed copies).
/// </summary>
public sealed partial class DocArchivioRepository
{
    /// <summary>DOC_PARAMETRI.RUOLO_APPROVA_RICHIESTO = 'Y'.</summary>
    public static bool ApproveRoleRequiredToImport(IDbConnection conn, IDbTransaction? tx)
        => conn.ExecuteScalar<string>("SELECT TOP 1 RUOLO_APPROVA_RICHIESTO FROM DOC_PARAMETRI", transaction: tx) == "Y";

    public bool ApproveRoleRequiredToImport()
    {
        using var conn = _db.Create();
        return ApproveRoleRequiredToImport(conn, null);
    }

    public bool IsDocumentoObsoleto(int idDocumento)
    {
        using var conn = _db.Create();
        return conn.ExecuteScalar<int>(
            "SELECT COUNT(1) FROM DOC_DOCUMENTI WHERE ID_DOCUMENTO = @idDocumento AND STATO = 'O'",
            new { idDocumento }) > 0;
    }

    public bool IsRevisioneDocumentoObsoleto(int idRevisione)
    {
        using var conn = _db.Create();
        return conn.ExecuteScalar<int>(
            "SELECT COUNT(1) FROM DOC_REVISIONI R JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO = R.ID_DOCUMENTO " +
            "WHERE R.ID_REVISIONE = @idRevisione AND DD.STATO = 'O'",
            new { idRevisione }) > 0;
    }

    /// <summary>The revision's file, without the archive permission checks: the caller has already
    /// granted access and checks the obsolete state itself.</summary>
    public DocFileBlob? DownloadGrantedRevisioneFile(int idRevisione)
        => DownloadRevisioneFile(idRevisione, 0, isAdmin: true, canOpenObsolete: true);

    public Syrilio.Documenti.OnlyOffice.OnlyOfficeFileInfo? ResolveOnlyOfficeFileForGrantedRevision(int idRevisione)
        => ResolveOnlyOfficeFileForRevision(idRevisione, 0, isAdmin: true, canOpenObsolete: true, OnlyOfficeFileKind.Good);
}
