using Dapper;

namespace Syrilio.Documenti.Archivio;

public sealed partial class DocArchivioRepository
{
    private static DocArchivioRepository.WorkflowTargetRow? ReadWorkflowTarget(System.Data.IDbConnection conn, System.Data.IDbTransaction? tx, int idRevisione, int userId, bool isAdmin)
    {
        return conn.QueryFirstOrDefault<WorkflowTargetRow>(WorkflowTargetSql,
            new { idRevisione, userId, isAdmin = isAdmin ? 1 : 0 }, tx);
    }

    /// <summary>
    /// Tipo-aware state, mirroring EOA gestVElQualitaRevisione.imposta: the
    /// TIPO_DOCUMENTO multi-verifier flag gates the verifiers-by-role requirement
    /// (AbilitatoPerRuoli); untagged types behave exactly like the legacy global
    /// count, so modes 1/2 and back-compat callers are unaffected.
    /// </summary>
    private static int DeriveWorkflowState(WorkflowTargetRow t)
    {
        // Types without the multi-verifier flag compare the total verification count with
        // NroVerifiche.
        if (!t.UseRolesMultiVer)
            return RevisioneStato.Derive(t.HasDataCreazione, t.CountVerifiche,
                t.NroVerifiche, t.HasDataApprovazione);
        // Flagged types count only verifications from the expected role verifiers.
        return RevisioneStato.DeriveWithRoles(t.HasDataCreazione, t.CountVerifiche,
            t.ExpectedVerifiers, t.CompletedExpectedVerifiers, t.HasDataApprovazione);
    }
}
