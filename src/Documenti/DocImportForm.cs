/*
 * Gathers settings for a batch import from uploaded files and path strings: a default type, code
 * and revision toggles, and start and end positions.
 */
using Microsoft.AspNetCore.Http;

namespace Syrilio.Documenti;

public sealed class DocImportForm
{
    public int IdTipoDefault { get; set; }
    public bool UsaTipiDaEstensione { get; set; }
    public bool CreaCodice { get; set; }
    public int LunghezzaCodice { get; set; }
    public bool ImportaRevisione { get; set; }
    /// <summary>
    /// Defaults to 1, like the start and end positions below, rather than zero.
    /// </summary>
    public int IniziaDescrizioneAlCarattere { get; set; } = 1;
    public int InizioRevisione { get; set; } = 1;
    public int FineRevisione { get; set; } = 1;
    public bool ImportaCodice { get; set; }
    public int InizioCodice { get; set; } = 1;
    public int FineCodice { get; set; } = 1;
    /// <summary>Approves every imported document (DocImportOptions.Approva).</summary>
    public bool Approva { get; set; }
    public List<IFormFile> Files { get; set; } = [];
    public List<string> Paths { get; set; } = [];
}
