namespace Syrilio.QappCommands.Domain;

/// <summary>
/// Where a command is being shown: its destination code, the record's filter id (null when the
/// record has none) and whether the command filter is left out (calendar and list gates).
/// </summary>
public sealed record QappGateContext(string Destination, int? FilterId, bool IgnoreFilter);
