namespace Syrilio.QappCommands;

/// <summary>
/// A popup window a Qapp workflow may request. It is a plain description of the window, never a
/// framework control wrapper.
/// </summary>
public sealed record QappPopup(
    string Url,
    int Width,
    int Height,
    bool Modal,
    bool ForbidClosure,
    string Origin);
