namespace Syrilio.Interventi;

/// <summary>
/// Draft title semantics: a programmed intervention's title comes from its configuration, a regular one's
/// from the form.
/// </summary>
public static class InterventoDraftRules {
    /// <summary>Title of a freshly created draft: from the configuration for a programmed one, empty otherwise.</summary>
    public static string? InitialTitle(bool programmed, string? configuredTitle) => programmed ? configuredTitle : null;

    /// <summary>What the form shows and what is validated: a programmed draft shows the configured title, otherwise the stored one.</summary>
    public static string? EffectiveTitle(string? programTitle, string? ownTitle) => programTitle ?? ownTitle;

    /// <summary>The title to store: a programmed draft keeps what is already stored; a regular one stores
    /// the submitted title.</summary>
    public static string? StoredTitle(bool programmed, string? formTitle, string? currentStored) =>
        programmed
            ? currentStored
            : formTitle;
}
