namespace Syrilio.Documenti;

/// <summary>
/// Versione minimale dei file di una revisione documentale: solo IdDocFile e
/// Estensione dell'originale, piu' gli eventuali Tag e File Alternativi.
/// </summary>
public sealed record DocRevisionFiles(
    int? IdDocFile, string Estensione,
    int? IdDocTags, string? EstensioneTag,
    int? IdFileAlt, string? EstensioneAlt);
