using System;

namespace Syrilio.Progetti;

/// <summary>
/// A pure duplicate-row snapshot: the source fields the matcher needs,
/// copied by value so it needs no lookup of its own.
/// </summary>
public sealed record DuplicateSource(
    int SourceId,
    string? Descr,
    int IdDipendente,
    decimal Ore,
    DateTime? DataInizioFase,
    DateTime? DataFineFase,
    bool Chiusa,
    string? DipDescr);

/// <summary>
/// One plan day duplicated into the target period: the source row id,
/// its target date and whether it is programmed.
/// </summary>
public sealed record DuplicatePlanItem(int SourceId, DateTime TargetDate, bool Programmata);

/// <summary>
/// One phase row carried as a single unit: its write form, its project
/// and the match data. <see cref="ToPure"/> copies the eight match-data
/// fields into a <see cref="DuplicateSource"/>, keeping the matcher free
/// of the write form's other columns.
/// </summary>
public sealed record DuplicateSourceRow(
    int SourceId,
    int IdProgetto,
    ProgettoAttivitaForm Form,
    string? Descr,
    int IdDipendente,
    decimal Ore,
    DateTime? DataInizioFase,
    DateTime? DataFineFase,
    bool Chiusa,
    string? DipDescr)
{
    /// <summary>
    /// IdProgetto and Form stay behind. The other eight fields are passed by position, and two
    /// pairs share a type (Descr/DipDescr, DataInizioFase/DataFineFase). Reordering either record
    /// therefore compiles silently and must be mirrored here.
    /// </summary>
    public DuplicateSource ToPure() =>
        new(SourceId, Descr, IdDipendente, Ore, DataInizioFase,
            DataFineFase, Chiusa, DipDescr);
}
