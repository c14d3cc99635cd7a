namespace Syrilio.Clifor;

/// <summary>
/// Valori iniziali di un nuovo Clifor, presi dai default di Parametri1.
/// </summary>
public sealed record CliforNewDefaults(string TipoPersona, string? CodStato)
{
    /// <summary>
    /// Every new Clifor starts with this TipoPersona value.
    /// </summary>
    public const string PersonaGiuridica = "G";

    /// <summary>
    /// Default di stato: il &quot;cod_stato_default&quot; di Parametri1, solo
    /// se punta a uno stato esistente.
    /// </summary>
    public const string DefaultStatoSql = @"
        SELECT TP1.COD_STATO_DEFAULT FROM TAB_PARAMETRI_1 TP1
        INNER JOIN TAB_STATI TS ON TP1.COD_STATO_DEFAULT = TS.COD_STATO";

    /// <summary>
    /// A null, empty or blank code gives no default country. Otherwise the code is trimmed, e.g. "
    /// IT " becomes "IT".
    /// </summary>
    public static CliforNewDefaults For(string? codStatoDefault)
        => new(PersonaGiuridica,
               string.IsNullOrWhiteSpace(codStatoDefault) ? null : codStatoDefault.Trim());
}
