/*
 * Immutable row shapes: the flat record carries application fields alongside item fields, and
 * grouping maps it to the narrower display row.
 */
namespace Syrilio.QappData;

public sealed record QappDataRow(
    string Guid,
    DateTime? Date,
    string? Description,
    string? Detail,
    string? StyleId,
    string? Color,
    bool HasStyleIcon);

/// <summary>
/// Color is an integer here; grouping converts it to the display row's nullable string.
/// </summary>
public sealed record QappDataRecordRow(
    int IdApplicazione,
    string QappName,
    bool HasAppIcon,
    string Guid,
    DateTime? Date,
    string? Description,
    string? Detail,
    string? StyleId,
    int? Color,
    bool HasStyleIcon);

public sealed record QappDataStyleRow(string Guid, string StyleId);

public sealed record QappCalendarDataRow(string Guid, int IdApplicazione, string StyleId, int MainId);
