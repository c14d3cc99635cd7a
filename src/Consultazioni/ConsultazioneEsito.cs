namespace Syrilio.Consultazioni;

// === ESITO COME DICITURA ===
// ESITO ha il dominio tecnico ("Y"/"N"/null), ma per l'utente è la dicitura:
// Positivo / Negativo / vuoto.
// La dicitura resta confinata alle consultazioni 'promemoria' e 'disposizioni'.
// === /ESITO COME DICITURA ===
public static class ConsultazioneEsito
{
    /// <summary>
    /// Maps only 'Y' and 'N'; any other value, including NULL, becomes NULL, and the column keeps
    /// the alias ESITO.
    /// </summary>
    public const string PromemoriaSql =
        "CASE DP.ESITO WHEN 'Y' THEN 'Positivo' WHEN 'N' THEN 'Negativo' ELSE NULL END AS ESITO";

    /// <summary>
    /// Returns "esito" only for the ESITO column on the promemoria or disposizioni tabs, ignoring
    /// case; every other tab or column gets null.
    /// </summary>
    public static string? DefaultCell(string tabId, string column)
        => column.Equals("ESITO", StringComparison.OrdinalIgnoreCase)
           && (tabId.Equals("promemoria", StringComparison.OrdinalIgnoreCase)
               || tabId.Equals("disposizioni", StringComparison.OrdinalIgnoreCase))
            ? "esito" : null;
}
