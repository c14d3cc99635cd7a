namespace Syrilio.Documenti.Archivio;

/// <summary>
/// One user's flags on a folder, with the same user fields as DocCartellaRuoloCandidato plus one
/// bool per flag.
/// </summary>
public sealed record DocCartellaRuolo(
    int IdUtente,
    string Reparto,
    string Utente,
    bool Attivo,
    bool L,
    bool R,
    bool V,
    bool A,
    bool D,
    bool M,
    bool Rev,
    bool Ins);

/// <summary>
/// Prospetto proprieta' + ruoli di un nodo.
/// <paramref name="Proprieta"/> null = add mode.
/// </summary>
public sealed record DocCartellaRuoliProprieta(
    DocCartellaProprieta? Proprieta,
    List<DocCartellaRuolo> Ruoli);
