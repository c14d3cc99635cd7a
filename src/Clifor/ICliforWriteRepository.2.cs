/*
 * Write-side contract for clifor records: creation with a generated id, loading a row for editing
 * or for merging, updating it, and deleting it after a check for a blocking reason.
 */
#nullable enable

using Dapper;
using Syrilio.Config;

namespace Syrilio.Clifor;

public interface ICliforWriteRepository
{
    int CreateWithNewId(CliforForm f, string noteHtml, string noteTxt);
    IDictionary<string, object?>? LoadEditable(int id);
    IDictionary<string, object?>? LoadForMerge(int id);
    CliforRenameGuard? LoadRenameGuard(int id);
    /// <summary>
    /// prior is a row keyed by column name, the same shape LoadEditable and LoadForMerge return;
    /// cascadeProfId may be null.
    /// </summary>
    int Update(int id, CliforForm f, string noteHtml, string noteTxt,
               IDictionary<string, object?> prior, int? cascadeProfId);
    /// <summary>
    /// Returns a nullable string, so a caller can check it before calling Delete.
    /// </summary>
    string? DeleteBlockReason(int id);
    int Delete(int id);
}
