namespace Syrilio.Messaggi;
/// <summary>
/// Informazioni sul documento principale di un messaggio per la visualizzazione OnlyOffice
/// </summary>
/// <param name="IdDocFile">Identificativo record DocFile</param>
/// <param name="Ext">Estensione</param>
/// <param name="Title">Nome file</param>
/// <param name="Size">Dimensione (Bytes)</param>
/// <param name="Obsoleto">TRUE se il documento dell'archivio è obsoleto</param>
/// <param name="IdOrigineDoc">Origine del file (0 = archivio documenti)</param>
public sealed record OnlyOfficeMainDocInfo(int IdDocFile, string? Ext, string? Title, long Size, bool Obsoleto = false, int IdOrigineDoc = 0);
