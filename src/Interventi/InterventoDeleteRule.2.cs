namespace Syrilio.Interventi;

/// <summary>Why an intervention cannot be deleted; null when it can.</summary>
public static class InterventoDeleteRule {
    public const string Chiuso = "Non è possibile eliminare un intervento chiuso.";
    public const string TagApplication = "Non è possibile eliminare un intervento Tag Application.";

    /// <summary>
    /// Only "C" and "T" block; null or any other state allows deletion.
    /// </summary>
    public static string? BlockReason(string? stato) => stato switch {
        "C" => Chiuso,
        "T" => TagApplication,
        _ => null,
    };
}
