/*
 * Records that carry a query result as column descriptions plus rows, where each row is a
 * dictionary from string names to nullable values.
 */
using System.Collections.Generic;

namespace Syrilio.Consultazioni;

/// <summary>
/// Only Name, Type and Caption are required; the other members default to null, or to true for
/// Visible.
/// </summary>
public sealed record ConsultazioneColumn(
    string Name,
    string Type,
    string Caption,
    int? Width = null,
    string? Alignment = null,
    bool Visible = true,
    string? Cell = null,
    string? Format = null,
    string? Style = null,
    string? CellAlign = null,
    bool? Key = null,
    bool? Dettaglio = null);

public sealed record ConsultazioneResult(
    IReadOnlyList<ConsultazioneColumn> Columns,
    IReadOnlyList<Dictionary<string, object?>> Rows);
