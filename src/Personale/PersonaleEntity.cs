/*
 * Describes one row of the PER_ANAGRAFICA table as a plain mutable class with no logic. Data
 * annotations bind each property to a column, mark the key, cap string lengths and fix the SQL
 * type of the two money fields, so every rule it carries lives in those attributes and in the
 * property initializers.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Syrilio.Personale;

/// <summary>
/// Dipendente interno (domain entity) <c>PER_ANAGRAFICA</c>.
/// </summary>
[Table("PER_ANAGRAFICA")]
public sealed class PersonaleEntity
{
    /// <summary>
    /// This is the only property marked Key, so it alone identifies a row.
    /// </summary>
    [Key]
    [Column("ID_DIPENDENTE")]
    public int IdDipendente { get; set; }

    /// <summary>
    /// Unlike IdUtente and the later ids, this int and IdTipoAnagr are not nullable, so an unset
    /// value is held as 0 rather than null.
    /// </summary>
    [Column("PROF_ID")]
    public int ProfId { get; set; }

    [Column("ID_TIPO_ANAGR")]
    public int IdTipoAnagr { get; set; }

    [Column("NRO_MATRICOLA")]
    [MaxLength(20)]
    public string? NroMatricola { get; set; }

    /// <summary>
    /// The null! initializer only silences the nullable warning. The property still starts as null
    /// until a caller assigns it, the same as Nome.
    /// </summary>
    [Column("COGNOME")]
    [MaxLength(50)]
    public string Cognome { get; set; } = null!;

    [Column("NOME")]
    [MaxLength(50)]
    public string Nome { get; set; } = null!;

    [Column("CODICE_FISCALE")]
    [MaxLength(32)]
    public string? CodiceFiscale { get; set; }

    [Column("SESSO")]
    [MaxLength(1)]
    public string? Sesso { get; set; }

    [Column("STATO_CIVILE")]
    [MaxLength(1)]
    public string? StatoCivile { get; set; }

    [Column("DATA_NASCITA")]
    public DateTime? DataNascita { get; set; }

    [Column("LUOGO_NASCITA")]
    [MaxLength(50)]
    public string? LuogoNascita { get; set; }

    [Column("COD_PROVINCIA_NASCITA")]
    [MaxLength(2)]
    public string? CodProvinciaNascita { get; set; }

    [Column("COD_STATO_NASCITA")]
    [MaxLength(3)]
    public string? CodStatoNascita { get; set; }

    [Column("INDIRIZZO")]
    [MaxLength(128)]
    public string? Indirizzo { get; set; }

    [Column("CAP")]
    [MaxLength(8)]
    public string? Cap { get; set; }

    [Column("COMUNE")]
    [MaxLength(50)]
    public string? Comune { get; set; }

    [Column("COD_PROVINCIA")]
    [MaxLength(2)]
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

    [Column("E_MAIL")]
    [MaxLength(120)]
    public string? EMail { get; set; }

    [Column("EMAIL_SECONDARIA")]
    [MaxLength(120)]
    public string? EmailSecondaria { get; set; }

    [Column("TELEFONO_AZ")]
    [MaxLength(30)]
    public string? TelefonoAz { get; set; }

    [Column("CELLULARE_AZ")]
    [MaxLength(30)]
    public string? CellulareAz { get; set; }

    [Column("ID_UTENTE")]
    public int? IdUtente { get; set; }

    [Column("ID_TIPO_RAPPORTO")]
    public int? IdTipoRapporto { get; set; }

    [Column("DATA_ASSUNZIONE")]
    public DateTime? DataAssunzione { get; set; }

    [Column("DATA_SCADENZA_PROVA")]
    public DateTime? DataScadenzaProva { get; set; }

    [Column("DATA_CESSAZIONE")]
    public DateTime? DataCessazione { get; set; }

    /// <summary>
    /// numeric(19,4) keeps four decimal places and at most 15 digits before the point, so 12.5 is
    /// held as 12.5000; both money fields default to zero.
    /// </summary>
    [Column("COSTO_ORARIO", TypeName = "numeric(19,4)")]
    public decimal CostoOrario { get; set; } = 0m;

    [Column("ADDEBITO_ORARIO", TypeName = "numeric(19,4)")]
    public decimal AddebitoOrario { get; set; } = 0m;

    /// <summary>
    /// Defaults to "1", and PartTime to "N", so a new instance already carries these one-character
    /// flags before any assignment.
    /// </summary>
    [Column("STATO")]
    [MaxLength(1)]
    public string Stato { get; set; } = "1";

    [Column("PART_TIME")]
    [MaxLength(1)]
    public string PartTime { get; set; } = "N";

    [Column("ID_TITOLO_DI_STUDIO")]
    public int? IdTitoloDiStudio { get; set; }

    [Column("EXT_CODE")]
    [MaxLength(50)]
    public string? ExtCode { get; set; }

    /// <summary>
    /// No MaxLength is set here, so unlike every other string on this class its length is not
    /// bounded by an annotation.
    /// </summary>
    [Column("NOTE_TXT")]
    public string? NoteTxt { get; set; }
}
