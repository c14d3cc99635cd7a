namespace Syrilio.Documenti.Import;

/// <summary>
/// NroRevisione stays 0 when revision import is off or the slice is unreadable.
/// </summary>
public sealed record DocImportParsed(
    string Descrizione,
    string? Codice,
    int NroRevisione,        // default 0
    string Extension,        // es. ".docx"
    bool RevisioneParseError // se slice rev non parseabile
);
