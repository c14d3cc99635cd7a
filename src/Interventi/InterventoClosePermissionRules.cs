/*
 * Permission checks for closing and for reading a work order to close it, each throwing a
 * forbidden ApiException when refused. The Require methods check the user's privileges and return
 * the Interventi privileges. The caller passes those privileges, with the asset id, to the
 * matching Ensure method, which picks the asset check EnsureCanOpen or EnsureCanEdit according to
 * the Interventi privilege held. EnsureCanCloseProgrammed does both steps at once and also refuses
 * template assets.
 */
using Syrilio.AltreAnagrafiche;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Privilegi;

namespace Syrilio.Interventi;

/// <summary>
/// Autorizzazioni della chiusura intervento (VB6 CHIUSURA_INTERVENTO). Su un cespite q_programma
/// CLOSE() richiede MAN_Op_Execute+MAN_Op_Update e gira come query cancellable sull'anagrafica
/// dell'intervento (STC_Open_Pri); su un cespite già aperto, Update in Altre Anagrafiche basta. Su un
/// intervento esistente serve Update su Interventi o su Altre Anagrafiche. La lettura della scheda
/// per chiudere concede Execute su cespiti q_programma ed Edit su cespiti aperti, senza richiedere
/// Execute su Interventi.
/// </summary>
public static class InterventoClosePermissionRules
{
    private const string Refused = "Permesso negato: chiusura intervento";

    /// <summary>Chiusura da Tag Application: cespite neo-aperto non ancora salvato, quindi programmato.</summary>
    public static CespiteAccessState EnsureCanCloseProgrammed(
        CurrentUser current, AltreAnagraficheAccess assets, int cespiteId)
    {
        var interventi = current.InterventiPrivs();
        CespiteAccessState state;
        // The open check needs both Execute and Update on Interventi. If either is missing, Update
        // on Altre Anagrafiche falls back to the edit check. For example, Execute without Update
        // and no Altre Anagrafiche Update is refused.
        if (interventi.Execute && interventi.Update)
        {
            state = assets.EnsureCanOpen(cespiteId);
        }
        else if (current.AltreAnagrafichePrivs().Update)
        {
            state = assets.EnsureCanEdit(cespiteId);
        }
        else
        {
            throw ApiException.Forbidden(Refused);
        }
        // The template test runs after the asset check, so a refusal from that check comes before
        // the template message.
        if (state.Template)
        {
            throw ApiException.Forbidden("Non è possibile chiudere un intervento da un'anagrafica modello");
        }
        return state;
    }

    /// <summary>
    /// Ingresso della chiusura di un intervento esistente: serve Update su Interventi oppure su
    /// Altre Anagrafiche.
    /// </summary>
    public static Privilegi.Privilegi RequireCanCloseExisting(CurrentUser current)
    {
        var interventi = current.InterventiPrivs();
        // Refused only when neither Update privilege is held; the returned privileges then decide
        // the asset check in EnsureCanCloseExisting.
        if (!interventi.Update && !current.AltreAnagrafichePrivs().Update)
        {
            throw ApiException.Forbidden(Refused);
        }
        return interventi;
    }

    /// <summary>
    /// Autorità sul cespite di un intervento esistente: così com'è con Update su Interventi (da
    /// Altre Anagrafiche basta Edit), come tutta la scrittura degli interventi del cespite.
    /// </summary>
    public static CespiteAccessState EnsureCanCloseExisting(
        Privilegi.Privilegi interventi, AltreAnagraficheAccess assets, int cespiteId)
    {
        // Without Interventi Update, the user passed the entry check through Altre Anagrafiche
        // Update, so the edit check applies.
        return interventi.Update
            ? assets.EnsureCanOpen(cespiteId)
            : assets.EnsureCanEdit(cespiteId);
    }

    /// <summary>
    /// Lettura della scheda per la chiusura: Execute su programmati, oppure Edit su cespiti già
    /// aperti.
    /// </summary>
    public static Privilegi.Privilegi RequireCanReadForClose(CurrentUser current)
    {
        var interventi = current.InterventiPrivs();
        // Execute on Interventi or Update on Altre Anagrafiche is enough, and the returned
        // privileges choose the asset check in EnsureCanReadForClose.
        if (!interventi.Execute && !current.AltreAnagrafichePrivs().Update)
        {
            throw ApiException.Forbidden(Refused);
        }
        return interventi;
    }

    /// <summary>Autorità sul cespite per leggere l'intervento da chiudere: Execute apre, Edit no.</summary>
    public static CespiteAccessState EnsureCanReadForClose(
        Privilegi.Privilegi interventi, AltreAnagraficheAccess assets, int cespiteId)
    {
        return interventi.Execute
            ? assets.EnsureCanOpen(cespiteId)
            : assets.EnsureCanEdit(cespiteId);
    }
}
