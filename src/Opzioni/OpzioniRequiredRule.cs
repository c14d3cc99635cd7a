namespace Syrilio.Opzioni;

/// <summary>The message of a required column left blank in a settings row.</summary>
public static class OpzioniRequiredRule
{
    public static string MissingMessage(string caption) => $"Il campo «{caption}» è obbligatorio";
}
