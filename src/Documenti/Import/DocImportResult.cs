namespace Syrilio.Documenti.Import;

/// <summary>Esito aggregato dell'import di un plico.</summary>
public sealed record DocImportResult(
    DocImportGate Gate,
    int Created,
    int Errors,
    List<DocImportItemResult> Items);
