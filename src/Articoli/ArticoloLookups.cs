/*
 * Sealed positional records hold lookup entries, and they compare by value across all their
 * properties.
 */
namespace Syrilio.Articoli;

public sealed record ArticoloUm(string Cod, string Descr, int Decimali);

/// <summary>
/// Seven boolean Show flags follow Id and Descr.
/// </summary>
public sealed record ArticoloTipoLookup(
    int Id,
    string Descr,
    bool ShowCustomData,
    bool ShowReferences,
    bool ShowPromemoria,
    bool ShowDocumenti,
    bool ShowCorrelazioni,
    bool ShowDatiTecnici,
    bool ShowImmagine);
