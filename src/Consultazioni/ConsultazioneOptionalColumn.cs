namespace Syrilio.Consultazioni;

/// <summary>
/// A column appended to the SELECT list on demand only.
/// </summary>
public sealed record ConsultazioneOptionalColumn(string Name, string? Criterion, string? OuterSql);
