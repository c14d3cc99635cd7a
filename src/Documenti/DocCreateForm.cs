/*
 * Carries one uploaded file with its type, description and revision data, plus boolean flags that
 * default to false unless the request sets them.
 */
using Microsoft.AspNetCore.Http;

namespace Syrilio.Documenti;

public sealed class DocCreateForm
{
    public int IdTipoDocumento { get; set; }
    public string? Codice { get; set; }
    public string Descrizione { get; set; } = "";
    public string? ContenutoSintetico { get; set; }
    public string? NoteRevisione { get; set; }
    public int NroRevisione { get; set; } = 0;
    /// <summary>
    /// Starts null despite its non-nullable type until binding or assignment fills it.
    /// </summary>
    public IFormFile File { get; set; } = null!;
    public int? IdDocumentoSorgente { get; set; }
    public bool Approva { get; set; } = false;
    public bool Verifica { get; set; } = false;
    public bool InviaMessaggio { get; set; } = false;
    public bool RequireImportRoles { get; set; }
}
