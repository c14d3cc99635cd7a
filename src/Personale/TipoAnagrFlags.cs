namespace Syrilio.Personale;

/// <summary>Per-type value flags from PER_TIPI_ANAGR, rendered as the edit-page checkboxes (StatoAttivo,
/// MatricolaRichiesta, VisibleToCaller).</summary>
public sealed record TipoAnagrFlags(bool StatoAttivo, bool MatricolaRichiesta, bool VisibleToCaller = true);
