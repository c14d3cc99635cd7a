namespace Syrilio.Config;

/// <summary>
/// Snippet T-SQL per colonne che possono mancare in alcuni ambienti (vedi SchemaColumns).
/// </summary>
public static class SchemaSql
{
    /// Seleziona <paramref name="qualifiedColumn"/> se presente, altrimenti un <c>NULL</c> tipizzato
    /// come <paramref name="alias"/>: lascia la stessa interfaccia anche nei DB dove il campo
    /// non esiste ancora.
    public static string OptionalSelect(bool present, string qualifiedColumn, string alias, string nullType)
        => present ? qualifiedColumn : $"CAST(NULL AS {nullType}) AS {alias}";
}
