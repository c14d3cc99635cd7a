using Syrilio.Common;

namespace Syrilio.Funzioni;

/// <summary>Pure business validation for functions (throws ApiException.Validation on violation).</summary>
public static class FunzioneRules
{
    /// <summary>Validates cod and descr are non-blank.</summary>
    public static void Validate(FunzioneForm f)
    {
        // Cod is checked first, so when both are blank only the cod error is raised.
        // Whitespace-only counts as blank.
        if (string.IsNullOrWhiteSpace(f.Cod)) throw ApiException.Validation("cod",   "Il codice è obbligatorio");
        if (string.IsNullOrWhiteSpace(f.Descr)) throw ApiException.Validation("descr", "La descrizione è obbligatoria");
    }
}
