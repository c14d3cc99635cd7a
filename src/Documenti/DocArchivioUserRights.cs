using Syrilio.Auth;

namespace Syrilio.Documenti;

/// <summary>Rights of the current user on the document archive that CurrentUser does not name.</summary>
public static class DocArchivioUserRights
{
    /// <summary>Every distributed document ("tutti" filter), not only those to or from the user: the archive administrator.</summary>
    public static bool CanSeeAllDistribuiti(this CurrentUser current) => current.IsDocArchivioAdmin();
}
