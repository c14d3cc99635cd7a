/*
 * Write port for Clifor records: creation, loading for edit or merge, a rename guard, update with
 * an optional cascade id, and guarded deletion.
 */
namespace Syrilio.Clifor;

public interface ICliforWriteRepository
{
    int CreateWithNewId(CliforForm f, string noteHtml, string noteTxt);
    IDictionary<string, object?>? LoadEditable(int id);
    IDictionary<string, object?>? LoadForMerge(int id);
    CliforRenameGuard LoadRenameGuard(int id);
    int Update(int id, CliforForm f, string noteHtml, string noteTxt, IDictionary<string, object?> prior, int? cascadeProfId);
    string? DeleteBlockReason(int id);
    int Delete(int id);
}
