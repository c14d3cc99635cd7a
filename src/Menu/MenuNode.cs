namespace Syrilio.Menu;

using System.Collections.Generic;

/// <summary>One navigation node. WebUrl is set for QAPPWEB apps opened in the SPA.</summary>
public sealed record MenuNode(
    string Id, string Text, int IconIndex, int? WebIcon, bool HasOwnIcon,
    int? KordApp, int? SubKordApp, int? IdApplicazione, string? WebUrl, bool BeginGroup,
    bool IsRoot, IReadOnlyList<MenuNode> Items);
