namespace Syrilio.FoglioCalcolo;

/// <summary>FoglioInfo.</summary>
public sealed record FoglioInfo(bool Exists, string? ModificatoDa, string? ModificatoIl);
