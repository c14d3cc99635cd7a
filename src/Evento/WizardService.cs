namespace Syrilio.Evento;

using System.Collections.Generic;
using Common;
using Syrilio.Cdata;
using Syrilio.Company;

/// <summary>Caricamento del wizard pubblico: risolve la richiesta dal token e carica le opzioni del modello.</summary>
public sealed class WizardService(
    IQbwUrlTokenRepository tokens,
    IModelloReader modelli,
    IWizardCdataReader cdata,
    IWizardUserResolver users,
    CompanyRepository company)
{
    /// <summary>Logo used by the wizard pages: requires a valid token for a model that can be
    /// started from the wizard, then returns the company's print logo.</summary>
    public byte[] Logo(string info)
    {
        // Called only for its checks, so the logo is served only for a valid token on a
        // wizard-enabled model.
        Resolve(info);
        return company.GetPrintLogo();
    }
    public WizardConfig Load(string info)
    {
        var (id, tok, m) = Resolve(info);

        // Titolo obbligatorio solo se vuoto nel modello: forza la visualizzazione del titolo in wizard
        // (sovrascrive l'eventuale HideTitolo del token).
        var titoloObbligatorio = WizardTitolo.Required(m);
        // A model without a title forces the title field to show even if the token hides it,
        // otherwise the required title could never be entered.
        if (titoloObbligatorio)
            tok = tok with { HideTitolo = false };

        // Configurazione applicata dal token (mantiene solo URL assoluti); esito di chiusura e
        // chiusura automatica vengono azzerati.
        var redirect = (tok.RedirectUrl ?? string.Empty).Trim();
        // Only values starting with "http" survive; relative or empty redirects become null.
        var redirectAssoluto = redirect.StartsWith("http", System.StringComparison.OrdinalIgnoreCase) ? redirect : null;
        var tok2 = tok with { RedirectUrl = redirectAssoluto, EventoClosureEsito = string.Empty, ChiusuraAutomatica = false };

        return new WizardConfig(
            ModelloId: id,
            Config: tok2,
            DescrClasse: m.DescrClasse,
            DefaultTitolo: (tok.HideTitolo || titoloObbligatorio) ? null : m.Titolo,
            DescrModello: m.Descr,
            HasTitolo: !titoloObbligatorio,
            HasTipologia: m.IdTipologia.HasValue,
            HasAmbito: m.IdAmbito.HasValue,
            DescrAmbito: tok.HideAmbito ? null : m.DescrAmbito,
            DescrTipologia: tok.HideTipologia ? null : m.DescrTipologia,
            Responsabile: m.Responsabile,
            IsWorkflow: (m.WorkflowType ?? string.Empty).Trim() == "C",
            Instructions: tok.VisualizzaIstruzioni ? m.InstructionsHtml : null);
    }

    public IReadOnlyList<CdataSection> LoadCdata(string info)
    {
        var (id, tok, _) = Resolve(info);
        // Fields are loaded as seen by the token's anonymous user, then narrowed by the token's
        // view mode.
        var sections = cdata.ForModello(id, users.Resolve(tok.AnonymousLogin));
        return WizardCdata.Filter(sections, tok.CustomdataViewMode);
    }

    /// <summary>
    /// Unknown, blank or null tokens and models not enabled for the wizard give the same not-found
    /// message, so the caller cannot tell which check failed.
    /// </summary>
    private (int id, UrlTokenConfig tok, ModelloWizardInfo m) Resolve(string info)
    {
        var guid = info?.Trim();
        var row = !string.IsNullOrEmpty(guid) ? tokens.GetByGuid(guid) : null;
        if (row is null)
            throw ApiException.NotFound("Link non valido o non più disponibile.");

        var m = modelli.Get(row.Value.MainId);
        if (m is null || !m.StartFromQmobile)
            throw ApiException.NotFound("Link non valido o non più disponibile.");

        var tok = UrlTokenInfoContent.Parse(row.Value.InfoContent);
        return (row.Value.MainId, tok, m);
    }
}

/// <summary>Regole del titolo del wizard, condivise con il passo "dettaglio".</summary>
public static class WizardTitolo
{
    public const string RequiredMessage = "Inserisci il titolo.";

    /// <summary>True quando il titolo e' vuoto e va quindi inserito dall'utente.</summary>
    public static bool Required(ModelloWizardInfo m) => string.IsNullOrWhiteSpace(m.Titolo);

    /// <summary>
    /// A title is only required when the model's own title is blank or whitespace.
    /// </summary>
    public static void Require(ModelloWizardInfo m, string titolo)
    {
        if (Required(m) && string.IsNullOrWhiteSpace(titolo))
            throw ApiException.Validation("titolo", RequiredMessage);
    }
}
