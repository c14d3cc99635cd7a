using Syrilio.Common;

namespace Syrilio.Evento;

/// <summary>
/// Staged external references: the ids to delete and the rows to write.
/// Either list may be null, which reads as empty.
/// </summary>
public sealed record StagedReferences(
    List<int>? Deleted,
    List<StagedReferenceRow>? Rows)
{
    /// <summary>No staging for this entity/operation.</summary>
    public static readonly StagedReferences None = new(null, null);

    /// <summary>
    /// A null list reads as empty, so callers can iterate without null checks; None yields nothing
    /// to delete or write.
    /// </summary>
    internal IEnumerable<int> DeletedIds => Deleted ?? Enumerable.Empty<int>();
    internal IEnumerable<StagedReferenceRow> StagedRows => Rows
        ?? Enumerable.Empty<StagedReferenceRow>();
}
