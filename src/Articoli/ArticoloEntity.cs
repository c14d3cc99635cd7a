namespace Syrilio.Articoli;

using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

/// <summary>EF Core entity for the <c>ART_ANAGRAFICA</c> table.</summary>
[Table("ART_ANAGRAFICA")]
public sealed class ArticoloEntity
{
    // ─── Primary Key ────────────────────────────────────────────
    [Key]
    [Column("ID_ARTICOLO")]
    public int IdArticolo { get; set; }

    // ─── Colonne obbligatorie gestione riga ─────────────────────
    [Column("PROF_ID")] public int ProfId { get; set; }

    /// <summary>
    /// Nullable, so a row may have no insertion date; nothing in this class fills it in.
    /// </summary>
    [Column("DATA_INS")] public DateTime? DataIns { get; set; }

    // ─── Identificativo articolo ────────────────────────────────
    /// <summary>Codice articolo (<c>COD_ARTICOLO</c>).</summary>
    [Column("COD_ARTICOLO"), MaxLength(50)] public string? CodArticolo { get; set; }

    /// <summary>Descrizione articolo (<c>DESCR_ARTICOLO</c>).</summary>
    [Column("DESCR_ARTICOLO"), MaxLength(250)] public string Descr { get; set; } = "";

    /// <summary>Stato articolo (<c>STATO</c>; default 'A').</summary>
    [Column("STATO"), MaxLength(1)] public string Stato { get; set; } = "A";

    // ─── Origine articolo ───────────────────────────────────────
    [Column("EXT_CODE"), MaxLength(50)] public string? ExtCode { get; set; }

    [Column("INTERNAL_EXTERNAL")] public int? InternalExternal { get; set; }

    // ─── Classificazione ────────────────────────────────────────
    /// <summary>FK nullable verso <c>ART_MARCHE</c>.</summary>
    [Column("ID_MARCHE")] public int? IdMarche { get; set; }

    /// <summary>FK NOT NULL verso <c>ART_TIPI</c>.</summary>
    [Column("ID_TIPO_ARTICOLO")] public int IdTipoArticolo { get; set; }

    /// <summary>FK NOT NULL verso <c>ART_CATEGORIE</c>.</summary>
    [Column("ID_CATEGORIA_MERCE")] public int IdCategoriaMerce { get; set; }

    /// <summary>FK nullable verso <c>ART_FAMIGLIE</c>.</summary>
    [Column("ID_FAMIGLIE")] public int? IdFamiglie { get; set; }

    /// <summary>FK nullable verso <c>PRODUTTORI</c>.</summary>
    [Column("ID_PRODUTTORE")] public int? IdProduttore { get; set; }

    // ─── Abilitazioni ───────────────────────────────────────────
    /// <summary>Articolo acquisitabile: 'Y' / 'N' (default 'Y').</summary>
    [Column("ART_ACQUISTO"), MaxLength(1)] public string ArtAcquisto { get; set; } = "Y";

    /// <summary>Articolo vendibile: 'Y' / 'N' (default 'Y').</summary>
    [Column("ART_VENDITA"), MaxLength(1)] public string ArtVendita { get; set; } = "Y";

    // ─── Unita' di misura e coefficienti ────────────────────────
    /// <summary>UM di gestione obbligatoria (default ''). FK verso <c>ART_PESI_MISURE</c>.</summary>
    [Column("COD_UM_GESTIONE"), MaxLength(3)] public string CodUmGestione { get; set; } = "";

    /// <summary>UM di acquisto (nullable).</summary>
    [Column("COD_UM_ACQUISTO"), MaxLength(3)] public string? CodUmAcquisto { get; set; }

    /// <summary>UM di vendita (nullable).</summary>
    [Column("COD_UM_VENDITA"), MaxLength(3)] public string? CodUmVendita { get; set; }

    /// <summary>
    /// Weights map to decimal(16,4), which allows 12 integer digits and 4 decimal places; an unset
    /// weight stays 0.
    /// </summary>
    [Column("PESO_GESTIONE", TypeName = "decimal(16,4)")] public decimal PesoGestione { get; set; }
    [Column("PESO_ACQUISTO", TypeName = "decimal(16,4)")] public decimal PesoAcquisto { get; set; }
    [Column("PESO_VENDITA",  TypeName = "decimal(16,4)")] public decimal PesoVendita  { get; set; }

    /// <summary>
    /// Conversion coefficients default to 1.0, a one-to-one ratio, unlike the other numeric
    /// columns, which start at zero.
    /// </summary>
    [Column("COEFF_CONV_ACQ_GEST")] public double CoeffConvAcqGest { get; set; } = 1.0;
    [Column("COEFF_CONV_GEST_VEN")] public double CoeffConvGestVen { get; set; } = 1.0;

    // ─── Dimensioni ─────────────────────────────────────────────
    [Column("LUNGHEZZA_GEST")] public int LunghezzaGest { get; set; }
    /// <summary>
    /// Dimensions are whole numbers with no stated unit, and each one defaults to 0.
    /// </summary>
    [Column("ALTEZZA_GEST")]   public int AltezzaGest   { get; set; }
    [Column("LARGHEZZA_GEST")] public int LarghezzaGest { get; set; }

    // ─── Prezzi ─────────────────────────────────────────────────
    [Column("PZZO_ACQUISTO", TypeName = "numeric(19,4)")] public decimal PzzoAcquisto { get; set; }
    /// <summary>
    /// Prices use numeric(19,4), which allows 15 integer digits and 4 decimal places; a new row
    /// starts at 0.
    /// </summary>
    [Column("PZZO_VENDITA", TypeName = "numeric(19,4)")]  public decimal PzzoVendita  { get; set; }

    // ─── Note / extra ───────────────────────────────────────────
    [Column("NOTE_TXT")] public string? NoteTxt { get; set; }
}
