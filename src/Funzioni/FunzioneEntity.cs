using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Syrilio.Funzioni;

/// <summary>
/// EF Core entity per <c>MSQ_FUNZIONI</c> (Funzioni aziendali).
/// </summary>
[Table("MSQ_FUNZIONI")]
public sealed class FunzioneEntity
{
    /// <summary>ID primario.</summary>
    [Key]
    [Column("ID_FUNZIONE")]
    public int IdFunzione { get; set; }

    /// <summary>Codice funzione, massimo 30 caratteri.</summary>
    [Column("COD_FUNZIONE")]
    [MaxLength(30)]
    public string CodFunzione { get; set; } = null!;

    /// <summary>Descrizione leggibile, massimo 80 caratteri.</summary>
    [Column("DESCR_FUNZIONE")]
    [MaxLength(80)]
    public string DescrFunzione { get; set; } = null!;

    /// <summary>Note testuali libere.</summary>
    [Column("NOTE")]
    public string? Note { get; set; }

    /// <summary>Riferimento al profilo di abilitazione. Default <c>0</c>.</summary>
    [Column("PROF_ID")]
    public int? ProfId { get; set; } = 0;

    /// <summary>Flag funzione attiva (<c>Y</c>/<c>N</c>). Default <c>Y</c>
    /// alla creazione.</summary>
    [Column("ATTIVA")]
    [MaxLength(1)]
    public string Attiva { get; set; } = "Y";

    /// <summary>Colore visualizzazione in UI.
    /// Default <c>16777215</c> (bianco).</summary>
    [Column("COLORE")]
    public int? Colore { get; set; } = 16777215;

    /// <summary>Forma visualizzazione in UI.
    /// Default <c>0</c>.</summary>
    [Column("FORMA")]
    public int? Forma { get; set; } = 0;

    /// <summary>Team operativo di appartenenza. Default <c>1</c>.
    /// </summary>
    [Column("TEAM")]
    public int? Team { get; set; } = 1;

    /// <summary>Flag visualizzazione dei membri assegnati in UI
    /// (<c>Y</c>/<c>N</c>). Default <c>Y</c>.</summary>
    [Column("VISUALIZZA_MEMBRI")]
    [MaxLength(1)]
    public string VisualizzaMembri { get; set; } = "Y";
}
