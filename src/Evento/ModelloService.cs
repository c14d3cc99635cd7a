using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace Syrilio.Evento;

/// <summary>
/// Header settings of a process template as posted by the client; nullable ids and text fields may
/// be absent, while flags, workflow type and fixed cost always carry a value.
/// </summary>
public sealed record ModelloForm(int? IdClasse, int? IdAmbito, int? IdTipologia, string? Descr, string? Titolo, int? IdUtenteResp, bool IsFunction, string WorkflowType, bool Attivo, double CostoFisso, bool StartFromQmobile, bool AllowQuickStart, bool SupportPublicInfo, bool LinkRevision, bool EnableAi, string? AiPrompt, string? SnapshotHash, string? DescrEventoHtml = null, string? InstructionsHtml = null)
{
    public ModelloForm? Loaded { get; init; }
}

/// <summary>
/// Workflow may be null, so a save can carry the header alone; ReservedId and
/// CopyFoglioFromId default to 0 when not given.
/// </summary>
public sealed record ModelloFullForm(ModelloForm Testata, WorkflowGraphForm? Workflow, int ReservedId = 0, int CopyFoglioFromId = 0);
/// <summary>
/// NodeIds and ResultIds map graph keys (strings) to integer ids.
/// </summary>
public sealed record ModelloFullSaveResult(string GraphVersion, IReadOnlyDictionary<string, int> NodeIds, IReadOnlyDictionary<string, int> ResultIds, bool DuplicateDescription = false);
