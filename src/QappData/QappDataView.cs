using System.Collections.Generic;

namespace Syrilio.QappData;

/// <summary>Albero delle app native visibili all'utente.
/// Solo dati grezzi.</summary>
public sealed record QappDataView(IReadOnlyList<QappDataApp> Apps)
{
    /// <summary>
    /// One shared instance, used for the case where the user has no apps.
    /// </summary>
    public static QappDataView Empty { get; } = new(System.Array.Empty<QappDataApp>());
}

/// <summary>Un'app nativa dell'utente.</summary>
public sealed record QappDataApp(
    int IdApplicazione,
    string QappName,
    bool HasIcon,
    IReadOnlyList<QappDataRow> Rows);
