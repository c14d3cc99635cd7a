/*
 * Maps each row of the GCF_ANAGRAFICA table to a mutable EF Core entity through data annotations.
 * Table names the table, each Column attribute binds a property to its column, Key makes ID_CONTO
 * the primary key, and MaxLength caps string lengths for validation and schema generation.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Syrilio.Clifor;

/// <summary>
/// Anagrafica clienti/fornitori GCF_ANAGRAFICA (EF Core).
/// ID_CONTO è la chiave primaria dell'anagrafica.
/// </summary>
[Table("GCF_ANAGRAFICA")]
public sealed class CliforEntity
{
    [Key]
    [Column("ID_CONTO")]
    public int IdConto { get; set; }

    /// <summary>
    /// The only nullable integer here, so a row may leave the account type unset.
    /// </summary>
    [Column("ID_TIPO_CONTO")]
    public int? IdTipoConto { get; set; }

    /// <summary>
    /// Non-nullable, so an unassigned value is saved as 0.
    /// </summary>
    [Column("PROF_ID")]
    public int ProfId { get; set; }

    [Column("PARENT_PROF_ID")]
    public int ParentProfId { get; set; }

    /// <summary>
    /// The null! initialiser only silences nullable warnings, so callers must assign a code before
    /// saving.
    /// </summary>
    [Column("COD_CONTO")]
    [MaxLength(16)]
    public string CodConto { get; set; } = null!;

    [Column("RAGIONE_SOCIALE")]
    [MaxLength(200)]
    public string RagioneSociale { get; set; } = null!;

    /// <summary>
    /// MaxLength(1) allows a single-character code.
    /// </summary>
    [Column("TIPO_PERSONA")]
    [MaxLength(1)]
    public string? TipoPersona { get; set; }

    [Column("CODICE_FISCALE")]
    [MaxLength(20)]
    public string? CodiceFiscale { get; set; }

    [Column("PARTITA_IVA")]
    [MaxLength(20)]
    public string? PartitaIva { get; set; }

    [Column("CONTATTO_PRINCIPALE")]
    [MaxLength(80)]
    public string? ContattoPrincipale { get; set; }

    [Column("INDIRIZZO")]
    [MaxLength(80)]
    public string? Indirizzo { get; set; }

    [Column("CAP")]
    [MaxLength(10)]
    public string? Cap { get; set; }

    [Column("COMUNE")]
    [MaxLength(60)]
    public string? Comune { get; set; }

    [Column("COD_PROVINCIA")]
    [MaxLength(4)]
    public string? CodProvincia { get; set; }

    [Column("COD_STATO")]
    [MaxLength(3)]
    public string? CodStato { get; set; }

    [Column("TELEFONO")]
    [MaxLength(30)]
    public string? Telefono { get; set; }

    [Column("CELLULARE")]
    [MaxLength(30)]
    public string? Cellulare { get; set; }

    [Column("FAX")]
    [MaxLength(30)]
    public string? Fax { get; set; }

    [Column("E_MAIL")]
    [MaxLength(100)]
    public string? EMail { get; set; }

    [Column("INTERNET")]
    [MaxLength(100)]
    public string? Internet { get; set; }

    /// <summary>
    /// Has no MaxLength, unlike the other strings, so the model sets no length limit.
    /// </summary>
    [Column("NOTE_TXT")]
    public string? NoteTxt { get; set; }

    /// <summary>NOT NULL, default 'A'.</summary>
    [Column("STATO_CONTO")]
    [MaxLength(1)]
    public string StatoConto { get; set; } = "A";
}
