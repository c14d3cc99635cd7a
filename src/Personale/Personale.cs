using Syrilio.Common;

namespace Syrilio.Personale;

/// <summary>Risorsa/anagrafica del personale.</summary>
public sealed record Personale(
    int Id,
    string? Matricola,
    string? Cognome,
    string? Nome,
    int? IdTipo,
    string? Tipo,
    string? Comune,
    string? Provincia,
    string? Email,
    string? StatoCode,
    string? Stato,
    bool Attivo)
{
    /// <summary>
    /// Builds the record from a row keyed by column name. StatoCode, Stato and Attivo all come from
    /// the single STATO value.
    /// </summary>
    public static Personale FromRow(IDictionary<string, object?> r)
    {
        // Attivo is true only when this raw code is exactly "1" with no trimming, while Stato is
        // worked out from the trimmed code.
        var statoCode = Cols.Str(r, "STATO");
        return new Personale(
            Id: Cols.IntOr(r, "ID_DIPENDENTE", 0),
            Matricola: Cols.Str(r, "NRO_MATRICOLA"),
            Cognome: Cols.Str(r, "COGNOME"),
            Nome: Cols.Str(r, "NOME"),
            IdTipo: Cols.Integer(r, "ID_TIPO_ANAGR"),
            Tipo: Cols.Str(r, "DESCR_TIPO_ANAGR"),
            Comune: Cols.Str(r, "COMUNE"),
            Provincia: Cols.Str(r, "COD_PROVINCIA"),
            Email: Cols.Str(r, "E_MAIL"),
            StatoCode: statoCode,
            Stato: StatoDescr(statoCode),
            Attivo: string.Equals(statoCode, "1", StringComparison.Ordinal));
    }

    /// <summary>
    /// Descrizione dello stato anagrafico da codice: <c>1</c> Attivo, <c>2</c> Cessato, <c>3</c> Potenziale.
    /// Null se il codice non è valorizzato; se non è riconosciuto restituisce il codice stesso.
    /// </summary>
    public static string? StatoDescr(string? code) => code?.Trim() switch
    {
        "1" => "Attivo",
        "2" => "Cessato",
        "3" => "Potenziale",
        _ => code?.Trim(),
    };
}
