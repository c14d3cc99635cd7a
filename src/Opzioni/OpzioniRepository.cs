namespace Syrilio.Opzioni;

/// <summary>
/// Data access of the options pages (OpzioniController, AppManUserRename). Registered scoped by
/// Program.cs.
/// </summary>
public sealed partial class OpzioniRepository(Syrilio.Config.IDbConnectionFactory db)
{
    private readonly Syrilio.Config.IDbConnectionFactory _db = db;

    /// <summary>The administrator's own code may be neither renamed nor taken by another user.</summary>
    public static bool IsProtectedAppManUser(string? code, string? adminUserName)
        => !string.IsNullOrWhiteSpace(code) && !string.IsNullOrWhiteSpace(adminUserName)
           && string.Equals(code.Trim(), adminUserName.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Event sections edited as a class assignment matrix (LoadEventAssignmentMatrix).</summary>
    public static bool IsEventMatrixSection(string sectionKey)
        => sectionKey is "esiti-classi" or "esiti-checklist-classi" or "ambiti-classi" or "stati-pubblici-classi";
}
