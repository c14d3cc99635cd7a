/*
 * Checks an address form before it is stored: the address type and the ragione sociale must be
 * present, and each text field is held to a maximum length. The first failing check throws a
 * validation error naming that field, so later checks never run.
 */
using Syrilio.Common;

namespace Syrilio.Indirizzi;

/// <summary>
/// Address validation. Ragione sociale 60 req, descrizione 128, indirizzo 128, CAP 8, comune 40, provincia 2,
/// stato 3, telefono 30, fax 30, cellulare 30, email 50, note 512.
/// </summary>
public static class IndirizziRules {
    public static void Validate(IndirizzoNodeForm f) {
        if (f.IdTipoIndirizzo == null) throw ApiException.Validation("idTipoIndirizzo", "Indica il tipo di indirizzo");
        if (string.IsNullOrWhiteSpace(f.RagioneSociale))
            throw ApiException.Validation("ragioneSociale", "Indica la ragione sociale");
        // This runs after the blank check, so a padded ragione sociale longer than 60 characters
        // still fails here.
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

    /// <summary>
    /// A null value passes, so optional fields may be left out. Length counts UTF-16 chars: a
    /// 9-character CAP fails with "Massimo 8 caratteri".
    /// </summary>
    private static void RequireMax(string? value, int max, string field) {
        if (value != null && value.Length > max) throw ApiException.Validation(field, "Massimo " + max + " caratteri");
    }
}
