namespace Syrilio.PostaInArrivo;

/// <summary>Allegato della posta in arrivo: nome e dimensione in byte.</summary>
public sealed record PostaAttachment(string Nome, long Bytes);
