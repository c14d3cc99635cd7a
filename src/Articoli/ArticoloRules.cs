/*
 * Re-checks a submitted article form and throws a single validation exception listing every
 * failing field, keyed by the form's property names; it returns normally when all checks pass.
 */
using System.Collections.Generic;
using Syrilio.Common;

namespace Syrilio.Articoli;

/// <summary>
/// Server-side re-validation of the Articoli form (shared by the legacy JSON Save path and the
/// strict v1 PUT). Mirrors Delphi SalvaArticolo + GUtils AllMandatoryOk.
/// </summary>
public static class ArticoloRules {
    public static void Validate(ArticoloForm f) {
        // Errors accumulate here instead of stopping at the first one.
        var errs = new List<(string, string)>();
        if (string.IsNullOrWhiteSpace(f.CodArticolo)) errs.Add(("codArticolo", "Il codice è obbligatorio"));
        if (string.IsNullOrWhiteSpace(f.Descr)) errs.Add(("descr", "La descrizione è obbligatoria"));
        if (f.InternalExternal is not (1 or 2)) errs.Add(("internalExternal", "Indicare se l'articolo è Aziendale o Concorrenza"));
        // Stato is trimmed, so " A " passes, but a lower-case "a" and a null Stato both fail.
        if (f.Stato?.Trim() is not ("A" or "O" or "N" or "P")) errs.Add(("stato", "Lo stato è obbligatorio (A attivo, O obsoleto, N non disponibile, P potenziale)"));
        // Null, zero and negative ids all count as missing.
        if (f.IdTipoArticolo is null or <= 0) errs.Add(("idTipoArticolo", "Il tipo articolo è obbligatorio"));
        if (f.IdCategoriaMerce is null or <= 0) errs.Add(("idCategoriaMerce", "La categoria merceologica è obbligatoria"));
        if (string.IsNullOrWhiteSpace(f.CodUmGestione)) errs.Add(("codUmGestione", "L'unità di misura di gestione è obbligatoria"));
        // The purchase and sale units are required only when the article is flagged for purchase
        // or for sale.
        if (f.ArtAcquisto && string.IsNullOrWhiteSpace(f.CodUmAcquisto)) errs.Add(("codUmAcquisto", "L'unità di misura di acquisto è obbligatoria"));
        if (f.ArtVendita && string.IsNullOrWhiteSpace(f.CodUmVendita)) errs.Add(("codUmVendita", "L'unità di misura di vendita è obbligatoria"));
        if (errs.Count > 0) throw ApiException.ValidationMany(errs);
    }
}
