namespace Syrilio.Evento.Duplica;

/// <summary>Combinatore comodo: opzioni di selezione + edits.</summary>
public sealed record DuplicaRequest(DuplicaOptions Options, DuplicaEdits Edits);
