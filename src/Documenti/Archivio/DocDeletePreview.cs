/*
 * Carries CanDelete, the RequireTypeConfirm flag and a Reason that may be null.
 */
namespace Syrilio.Documenti.Archivio;

public sealed record DocDeletePreview(
    bool CanDelete,
    DocDeleteStatus? Reason,
    bool RequireTypeConfirm);
