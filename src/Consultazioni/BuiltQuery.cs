namespace Syrilio.Consultazioni;

/// <summary>
/// SQL prodotto dal motore con parametri nominati espliciti: <see cref="Parameters"/> è passato
/// separato dal testo (ad es. dentro un <c>DynamicParameters</c> di Dapper) — mai concatenato.
/// </summary>
public sealed record BuiltQuery(
    string Sql,
    IReadOnlyDictionary<string, object?> Parameters);
