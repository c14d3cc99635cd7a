/*
 * Declares the approval-cancel decision and the archive a document comes from, both with explicit
 * integer values.
 */
namespace Syrilio.Documenti.Archivio;

/// <summary>
/// Esito di <c>docArchivia2Server.gestioneApprovazioneCheck</c> quando le ultime
/// distribuzioni sono ancora aperte. Il Monitor lo ribadisce dopo l'eventuale
/// conferma.
/// </summary>
public enum CancelApprovalDecision
{
    Allowed = 0,
    NeedsDistribConfirm = 1,
    BlockedDistributed = 2,
}

public enum DocArchiveSource
{
    Company = 0,
    Common = 1,
    Template = 2,
}
