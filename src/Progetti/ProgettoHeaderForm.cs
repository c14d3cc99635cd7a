/*
 * Project header values: code, description, planned and actual dates, notes HTML and a snapshot
 * hash.
 */
using System;

namespace Syrilio.Progetti;

public sealed record ProgettoHeaderForm(
    string Cod,
    string Descr,
    int? IdTipoProgetto,
    int? IdTipoPriorita,
    int? IdResponsabile,
    int? IdConto,
    int? IdArticolo,
    DateTime? DataInizioPrev,
    DateTime? DataFinePrev,
    DateTime? DataInizio,
    DateTime? DataFine,
    string? CartellaEsterna,
    int? IdCartellaDoc,
    bool ProgettoTipo,
    string? NoteBodyHtml,
    string? SnapshotHash,
    bool ConfirmClose = false
)
{
    /// <summary>
    /// Outside the positional parameters, so only an initializer sets it; record equality still
    /// compares it.
    /// </summary>
    public ProgettoHeaderForm? Loaded { get; init; }
}
