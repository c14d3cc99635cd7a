namespace Syrilio.QappCommands;

/// <summary>A qApp command surfaced in the application toolbar.</summary>
public sealed record QappCommandDto(
    int Id,
    string Caption,
    string? QappName,                    // which workflow to launch
    bool HasIcon,                        // command carries an icon
    int Sequence,
    string? Group,                       // grouping label
    bool RequireConfirmation,
    int IdApplicazione,
    IReadOnlyList<string> Styles,
    IReadOnlyList<int>? FilterIds = null
);
