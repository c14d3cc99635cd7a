namespace Syrilio.Progetti
{
    /// <summary>
    /// Helper di dominio per le varianti della maschera di selezione attività:
    /// mapping colonna VIS_* e parsing del parametro `kind`.
    /// </summary>
    public static class RegPickerVariants
    {
        /// <summary>Colonna di visibilità associata alla variante.</summary>
        /// <param name="variant">Variante da convertire.</param>
        /// <returns>Nome della colonna di visibilità.</returns>
        public static string VisColumn(this RegPickerVariant variant) => variant switch
        {
            RegPickerVariant.Attivita => "VIS_ATTIVITA",
            RegPickerVariant.Promemoria => "VIS_EVENTI",
            RegPickerVariant.Costi => "VIS_COSTI",
            _ => throw new System.ArgumentOutOfRangeException(nameof(variant)),
        };

        /// <summary>Interpreta il parametro di routing <c>kind</c>.</summary>
        /// <param name="kind">«att» / «pro» / «cos» (case-insensitive; default att).</param>
        /// <returns>La variante riconosciuta.</returns>
        /// <exception cref="Syrilio.Common.ApiException">Se il tipo non è riconosciuto.</exception>
        public static RegPickerVariant Parse(string? kind) => (kind ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "" or "att" => RegPickerVariant.Attivita,
            "pro" => RegPickerVariant.Promemoria,
            "cos" => RegPickerVariant.Costi,
            _ => throw Syrilio.Common.ApiException.Validation(nameof(kind), $"Tipo di selezione non valido: '{kind}' (attesi att, pro, cos)"),
        };
    }
}
