/*
 * Holds the Articoli editor's input as an immutable record whose properties parallel
 * ArticoloEntity's columns, mostly nullable so unfilled fields can be represented. It also carries
 * an HTML notes body, a SnapshotHash string and a Loaded copy of the form as read from the
 * database.
 */
namespace Syrilio.Articoli;

/// <summary>Form model for the Articoli editor dialog.</summary>
public sealed record ArticoloForm
{
    // ─── Identificativo ─────────────────────────────────────────
    public string? CodArticolo { get; init; }
    public string? Descr       { get; init; }
    /// <summary>
    /// Null unless set, whereas the entity's Stato defaults to "A".
    /// </summary>
    public string? Stato       { get; init; }

    // ─── Origine ────────────────────────────────────────────────
    public string? ExtCode         { get; init; }
    public int?   InternalExternal { get; init; }

    // ─── Classificazione ────────────────────────────────────────
    public int? IdMarche            { get; init; }
    /// <summary>
    /// Nullable here although the entity's ID_TIPO_ARTICOLO and ID_CATEGORIA_MERCE are non-nullable
    /// ints, so the form can hold a not-yet-chosen type or category.
    /// </summary>
    public int? IdTipoArticolo      { get; init; }
    public int? IdCategoriaMerce    { get; init; }
    public int? IdFamiglie          { get; init; }
    public int? IdProduttore        { get; init; }

    // ─── Abilitazioni ───────────────────────────────────────────
    public bool ArtAcquisto { get; init; }
    /// <summary>
    /// Plain bool defaulting to false, while the entity keeps "Y"/"N" strings defaulting to "Y".
    /// </summary>
    public bool ArtVendita  { get; init; }

    // ─── Unita' di misura ───────────────────────────────────────
    public string? CodUmGestione  { get; init; }
    public string? CodUmAcquisto  { get; init; }
    public string? CodUmVendita   { get; init; }

    // ─── Pesi / dimensioni ──────────────────────────────────────
    public decimal? PesoGestione  { get; init; }
    public decimal? PesoAcquisto  { get; init; }
    public decimal? PesoVendita   { get; init; }
    public int?   LunghezzaGest   { get; init; }
    public int?   AltezzaGest     { get; init; }
    public int?   LarghezzaGest   { get; init; }

    // ─── Prezzi ─────────────────────────────────────────────────
    public decimal? PzzoAcquisto { get; init; }
    public decimal? PzzoVendita  { get; init; }

    // ─── Note (rich text) ───────────────────────────────────────
    public string? NoteBodyHtml { get; init; }

    // ─── Concurrency ────────────────────────────────────────────
    public string? SnapshotHash { get; init; }

    /// <summary>Copia del form caricato dal DB.</summary>
    public ArticoloForm? Loaded { get; init; }
}
