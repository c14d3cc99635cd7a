using System.Data;
using Dapper;
using Syrilio.Common;

namespace Syrilio.Documenti.Archivio;

// The approval pieces the bulk import (DocImportRepository) runs inside its own per-file transaction.
public sealed partial class DocArchivioRepository
{
    /// <summary>Approval role on the folder: administrators always, others with A or M on DOC_PERMESSI.</summary>
    internal static bool CanApproveInFolder(IDbConnection conn, IDbTransaction? tx, int idCartella, int userId, bool isAdmin)
    {
        if (isAdmin) return true;
        return conn.ExecuteScalar<int>(@"
            SELECT CASE WHEN EXISTS (SELECT 1 FROM DOC_PERMESSI
                WHERE ID_CARTELLA = @idCartella AND ID_UTENTE = @userId AND (A = 'Y' OR M = 'Y')) THEN 1 ELSE 0 END",
            new { idCartella, userId }, tx) == 1;
    }

    /// <summary>The verification written with a document created already approved, as CreateDocument does.</summary>
    internal static void InsertCreationVerifica(IDbConnection conn, IDbTransaction tx, int idRevisione, int userId)
    {
        var idVer = Sequences.NextId(conn, tx, "DOCN_ID_VERIFICA");
        conn.Execute(@"
            INSERT INTO DOC_VERIFICHE (ID_VERIFICA, ID_REVISIONE, ID_VERIFICATORE, DATA_VERIFICA, NOTE)
            VALUES (@idVer, @idRevisione, @userId, GETDATE(), '')",
            new { idVer, idRevisione, userId }, tx);
    }
}
