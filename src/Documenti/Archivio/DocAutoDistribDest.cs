namespace Syrilio.Documenti.Archivio;

/// <summary>
/// Destinatario di default per la distribuzione automatica.
/// </summary>
public sealed record DocAutoDistribDest(
    string? Destinatario,
    string? Reparto,
    string? TipoDistribuzione,
    int? NroCopie,
    string? Note);
