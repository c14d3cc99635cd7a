namespace Syrilio.Evento;

/// <summary>Returned from a successful workflow save. NodeIds/ResultIds map keys to ID_STEP/ID_RESULT; GraphVersion is the new sha256.</summary>
public sealed record WorkflowSaveResult(string GraphVersion, IReadOnlyDictionary<string, int> NodeIds, IReadOnlyDictionary<string, int> ResultIds);
