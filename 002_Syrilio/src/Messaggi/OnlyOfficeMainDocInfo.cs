namespace Syrilio.Messaggi;
/// <summary>
/// Informazioni sul documento principale di un messaggio per la visualizzazione OnlyOffice
/// </summary>
/// <param name="IdDocFile">Identificativo record DocFile</param>
/// <param name="Ext">Estensione</param>
/// <param name="Title">Nome file</param>
/// <param name="Size">Dimensione (Bytes)</param>
public sealed record OnlyOfficeMainDocInfo(int IdDocFile, string? Ext, string? Title, long Size);
