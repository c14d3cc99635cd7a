namespace Syrilio.Messaggi;

/// <summary>
/// Allegato file per i messaggi
/// </summary>
/// <param name="Contenuto">Contenuto del file</param>
/// <param name="NomeFile">Nome file</param>
public sealed record MessaggioAllegatoFile(byte[] Contenuto, string NomeFile);
