namespace Syrilio.PostaInArrivo;

/// <summary>Riga della posta già archiviata in Syrilio.</summary>
public sealed record PostaArchivedRow(
    string Chiave, string Tipo, string Allegato, int Kord, int ItemId, string Descr);
