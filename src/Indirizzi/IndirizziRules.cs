/*
 * Validates one address node before it is saved, throwing a validation ApiException that names the
 * failing field. Presence of type and company name is checked first, then each text field against
 * its length limit in a fixed order, so only the first error found is reported.
 */
using Syrilio.Common;

namespace Syrilio.Indirizzi;

/// <summary>Regole di validazione del foglio indirizzi, replicate server-side (CHECKFIELD di ANAGRAFICA_CNT_S).</summary>
public static class IndirizziRules
{
    /// <summary>Tipo e ragione sociale obbligatori, lunghezze come nelle colonne di GCF_ANAGRAFICA_INDIRIZZI.</summary>
    public static void Validate(IndirizzoNodeForm f)
    {
        if (!f.IdTipoIndirizzo.HasValue)
        {
            throw ApiException.Validation("idTipoIndirizzo", "Indica il tipo di indirizzo");
        }
        // A company name made only of whitespace counts as missing.
        if (string.IsNullOrWhiteSpace(f.RagioneSociale))
        {
            throw ApiException.Validation("ragioneSociale", "Indica la ragione sociale");
        }
        RequireMax(f.RagioneSociale, 60, "ragioneSociale");
        RequireMax(f.DescrIndirizzo, 128, "descrIndirizzo");
        RequireMax(f.Indirizzo, 128, "indirizzo");
        RequireMax(f.Cap, 8, "cap");
        RequireMax(f.Comune, 40, "comune");
        RequireMax(f.CodProvincia, 2, "codProvincia");
        RequireMax(f.CodStato, 3, "codStato");
        RequireMax(f.Telefono, 30, "telefono");
        RequireMax(f.Fax, 30, "fax");
        RequireMax(f.Cellulare, 30, "cellulare");
        RequireMax(f.Email, 50, "email");
        RequireMax(f.Note, 512, "note");
    }

    private static void RequireMax(string? value, int max, string field)
    {
        // Null passes. Length is taken as stored, without trimming, so a 58-letter company name
        // with three trailing spaces (61 characters) fails the 60 limit.
        if (value is not null && value.Length > max)
        {
            throw ApiException.Validation(field, $"Massimo {max} caratteri");
        }
    }
}
