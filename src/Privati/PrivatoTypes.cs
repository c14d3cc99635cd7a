/*
 * Checks a person form against the rules of its chosen type, and fingerprints editable values.
 * Validate stops at once on a missing or unknown type, then gathers all other field problems and
 * throws them together through ApiException.ValidationMany. Date converts one date string, and
 * Hash digests a field dictionary regardless of key order.
 */
using Syrilio.Common;

namespace Syrilio.Privati;

/// <summary>
/// StatoAttivo gates state "1"; MatricolaRichiesta makes the code mandatory.
/// </summary>
public sealed record PrivatoTipoFlags(bool StatoAttivo, bool MatricolaRichiesta);

public static class PrivatoRules
{
    public static void Validate(PrivatoForm f, PrivatoTipoFlags tipo)
    {
        // These two checks throw alone because the later rules read the type's flags.
        if (f.IdTipoAnagr is not > 0) throw ApiException.Validation("idTipoAnagr", "La tipologia è obbligatoria");
        if (tipo is null) throw ApiException.Validation("idTipoAnagr", "Tipologia inesistente");
        var errors = new List<(string field,string message)>();
        if (string.IsNullOrWhiteSpace(f.Cognome)) errors.Add(("cognome","Il cognome deve essere indicato"));
        if (string.IsNullOrWhiteSpace(f.Nome)) errors.Add(("nome","Il nome deve essere indicato"));
        MaxLength(f.Codice,"codice",10,errors); MaxLength(f.Cognome,"cognome",50,errors); MaxLength(f.Nome,"nome",50,errors); MaxLength(f.Indirizzo,"indirizzo",128,errors); MaxLength(f.Cap,"cap",8,errors); MaxLength(f.Comune,"comune",50,errors); MaxLength(f.CodProvincia,"codProvincia",2,errors); MaxLength(f.Telefono,"telefono",30,errors); MaxLength(f.Cellulare,"cellulare",30,errors); MaxLength(f.Email,"email",120,errors); MaxLength(f.LuogoNascita,"luogoNascita",50,errors); MaxLength(f.Stato,"stato",1,errors); MaxLength(f.Sesso,"sesso",1,errors); MaxLength(f.StatoCivile,"statoCivile",1,errors); MaxLength(f.CodiceFiscale,"codiceFiscale",32,errors); MaxLength(f.CodStato,"codStato",3,errors);
        var stato = f.Stato?.Trim();
        // Null or any value other than 1, 2 or 3 counts as missing.
        if (stato is not ("1" or "2" or "3")) errors.Add(("stato","Lo stato è obbligatorio")); else if (stato == "1" && !tipo.StatoAttivo) errors.Add(("stato","La tipologia scelta non consente l'attivazione"));
        if (tipo.MatricolaRichiesta && string.IsNullOrWhiteSpace(f.Codice)) errors.Add(("codice","La tipologia scelta richiede il codice"));
        ParseDate(f.DataNascita, "dataNascita", errors);
        // Only state "1" with both flags set requires address, birth and civil data; state "2"
        // skips all of these.
        if (stato == "1" && tipo.StatoAttivo && tipo.MatricolaRichiesta) { if(string.IsNullOrWhiteSpace(f.Indirizzo))errors.Add(("indirizzo","L'indirizzo è obbligatorio"));if(string.IsNullOrWhiteSpace(f.Cap))errors.Add(("cap","Il CAP è obbligatorio"));if(string.IsNullOrWhiteSpace(f.Comune))errors.Add(("comune","Il comune è obbligatorio"));if(string.IsNullOrWhiteSpace(f.CodProvincia))errors.Add(("codProvincia","La provincia è obbligatoria"));if(string.IsNullOrWhiteSpace(f.DataNascita))errors.Add(("dataNascita","La data di nascita è obbligatoria"));if(string.IsNullOrWhiteSpace(f.LuogoNascita))errors.Add(("luogoNascita","Il luogo di nascita è obbligatorio"));if(string.IsNullOrWhiteSpace(f.StatoCivile))errors.Add(("statoCivile","Lo stato civile è obbligatorio"));if(f.IdTitoloDiStudio is null)errors.Add(("idTitoloDiStudio","Il titolo di studio è obbligatorio")); }
        if (errors.Count > 0) throw ApiException.ValidationMany(errors);
    }
    /// <summary>
    /// A null value passes, since the lifted comparison null &gt; max is false.
    /// </summary>
    static void MaxLength(string? value, string field, int max, List<(string field,string message)> errors) { if (value?.Length > max) errors.Add((field,$"Il campo può contenere al massimo {max} caratteri")); }
    /// <summary>
    /// Blank dates pass here; invariant culture keeps parsing independent of the server locale.
    /// </summary>
    static void ParseDate(string? value, string field, List<(string field,string message)> errors) { if (!string.IsNullOrWhiteSpace(value) && !DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _)) errors.Add((field,"Data non valida")); }
    /// <summary>
    /// Same parsing as ParseDate, but it returns null for blank input and throws a single-field
    /// error instead of collecting it.
    /// </summary>
    public static DateTime? Date(string? value, string field) { if (string.IsNullOrWhiteSpace(value)) return null; if(!DateTime.TryParse(value,System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out var d))throw ApiException.Validation(field,"Data non valida"); return d; }
}
/// <summary>
/// Keys are sorted ordinally and written as key=value lines with a trailing newline, so {b:2,a:1}
/// gives "a=1\nb=2\n". A null value prints nothing after "=". The result is 64 lowercase hex
/// characters of SHA-256.
/// </summary>
public static class PrivatoSnapshot { public static string Hash(IDictionary<string,object?> editable) { var text=string.Join("\n",editable.Keys.OrderBy(x=>x,StringComparer.Ordinal).Select(k=>k+"="+editable[k])) + "\n"; return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text))).ToLowerInvariant(); } }
