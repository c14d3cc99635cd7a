/*
 * Checks how RevisioneStato derives a revision's state from its counts and flags, what label a
 * state gets, and the gates for verifying, approving, editing validity and cancelling an approval.
 */
using Syrilio.Documenti.Archivio;
using Xunit;

namespace Syrilio.Tests.Documenti;

public class RevisioneStatoTests
{
    [Fact]
    public void Derive_walks_the_revision_through_its_states()
    {
        // With the first flag set, the verifications done against those required decide the state:
        // 0 of 2 gives InRedazione, 1 of 2 InVerifica and 2 of 2 Verificato, while the approved
        // flag gives Approvato whatever the count.
        Assert.Equal(RevisioneStato.InRedazione, RevisioneStato.Derive(true, 0, 2, false));
        Assert.Equal(RevisioneStato.InVerifica, RevisioneStato.Derive(true, 1, 2, false));
        Assert.Equal(RevisioneStato.Verificato, RevisioneStato.Derive(true, 2, 2, false));
        Assert.Equal(RevisioneStato.Approvato, RevisioneStato.Derive(true, 0, 2, true));
        Assert.Equal("In verifica", RevisioneStato.Label(RevisioneStato.InVerifica));
    }

    [Fact]
    public void Workflow_gates_refuse_checked_out_or_wrong_state_revisions()
    {
        // A user who has already verified cannot verify again, and with file handling on, a
        // revision without a file cannot be verified.
        Assert.False(RevisioneStato.CanVerify(RevisioneStato.InVerifica, true, false, alreadyVerifiedByMe: true, false, false, false));
        Assert.False(RevisioneStato.CanVerify(RevisioneStato.InRedazione, true, true, false, false, gestioneFile: true, hasFile: false));
        Assert.False(RevisioneStato.CanApprove(RevisioneStato.Verificato, true, checkedOut: true));
        Assert.True(RevisioneStato.CanApprove(RevisioneStato.Verificato, true, false));
        Assert.False(RevisioneStato.CanEditValidity(RevisioneStato.Approvato, true));
        // With 3 as the first argument, cancelling is blocked when sending is not allowed and
        // otherwise needs the distribution confirmed.
        Assert.Equal(CancelApprovalDecision.BlockedDistributed, RevisioneStato.EvaluateCancelApprovalDistrib(3, canSend: false));
        Assert.Equal(CancelApprovalDecision.NeedsDistribConfirm, RevisioneStato.EvaluateCancelApprovalDistrib(3, canSend: true));
    }
}
