namespace Syrilio.Documenti.Archivio;

/// <summary>Esito di una mutazione cartelle: status semantico e Id se rilevante (create).</summary>
public sealed record DocFolderMutationResult(DocFolderMutationStatus Status, int? Id = null);
