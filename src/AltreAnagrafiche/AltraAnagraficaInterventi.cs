namespace Syrilio.AltreAnagrafiche;

/// <summary>
/// The maintenance of an asset as the record sheet prints it: its programmed operations
/// (MAN_PRG_OPERAZIONI) and its register of interventions (MAN_TESTATA_OPERAZIONI).
/// </summary>
public sealed record AltraAnagraficaInterventi(
    IReadOnlyList<AltraAnagraficaProgrammaRow> Programma,
    IReadOnlyList<AltraAnagraficaRegistroRow> Registro);

/// <summary>A programmed operation; dates travel as ISO strings like the detail's.</summary>
public sealed record AltraAnagraficaProgrammaRow(
    int Id, int Sequenza, string? Titolo, string? Tipo, string? Note,
    string? LastDataExec, string? DataUltima, string? DataScadenza,
    string? Responsabile, string? Esecutore, string? Fornitore,
    bool Ripetizione, bool RipetizioneContinua, string? RipetiFinoA,
    int? Frequenza, int? IdTipoFrequenza, string? UnitaMisura,
    bool IsAdvance, int? AdvFrequenza, int? IdTipoAdvFrequenza, decimal? Valore, decimal? LastValue,
    decimal? OreLavoroPreviste, int? GiorniInterventoPrevisti, decimal? CostoFisso,
    bool NotificaScadenza, bool Sospeso, bool IsFather);

/// <summary>An intervention of the asset's register.</summary>
public sealed record AltraAnagraficaRegistroRow(
    int Id, string? Titolo, string? Tipo, string? Stato, string? DataPrevista, string? DataExec,
    string? Responsabile, string? Esito, decimal? CostoTotale, string? NoteChiusura);
