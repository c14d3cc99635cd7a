namespace Syrilio.Documenti.Archivio;

/// <summary>
/// Stato di revisione di una revisione documento, col suo ciclo di
/// vita in classificatore/documenti. È una propriet&agrave; <b>calcolata</b>, non persistita: si deriva
/// dalla presenza di <c>DATA_CREAZIONE</c>/<c>DATA_APPROV</c> e dal numero di verifiche contro
/// <c>NRO_VERIFICHE</c>. <see cref="Derive"/> implementa la regola SQL di
/// <c>sp_GetStatoRevisione</c>.
///
/// Inoltre raccoglie le <b>decisioni di visibilit&agrave;/abilitazione</b> dei comandi del ciclo di
/// vita (<c>Verifica</c>, <c>Approva</c> e le loro cancellazioni), cos&igrave; da renderle testabili
/// come logica pura e allinearle al backend: nessuna di esse duplica un flag salvato, ma compone
/// il ruolo dell&rsquo;utente (<c>CAN_VERIFICA</c> / <c>CAN_APPROV</c>) con lo stato volatile di
/// check-out e del file nell&rsquo;area di lavoro.
/// </summary>
public static class RevisioneStato
{
    // Mappe di CLA_STATO_REV (anagrafica STATI_REV).
    public const int InRedazione = 1;
    /// <summary>
    /// The values follow the life cycle in ascending order. CanEditValidity compares with stato
    /// &lt; Approvato, so any new state must keep that order.
    /// </summary>
    public const int InVerifica = 2;
    public const int Verificato = 3;
    public const int Approvato = 4;

    /// <summary>
    /// Ciascun campo di <b>validit&agrave;</b> della scheda revisione (data scadenza/riabilitazione)
    /// &egrave; attivo soltanto finch&eacute; la revisione non &egrave; ancora approvata
    /// (<c>CLA_STATO_REV &lt; 4</c>) e l&rsquo;utente &egrave; autorizzato (<c>CAN_EDIT</c>).
    /// Non serve alcun flag fra i campi salvati della revisione.
    /// </summary>
    public static bool CanEditValidity(int stato, bool canEdit) => canEdit && stato < Approvato;

    /// <summary>
    /// La ubicazione (percorso in cui il file viene fatto circolare entro l&rsquo;azienda) &egrave;
    /// <b>libera</b> finch&eacute; la revisione non &egrave; approvata (<c>CLA_STATO_REV &lt; 4</c>)
    /// e l&rsquo;utente &egrave; autorizzato (<c>CAN_EDIT</c>), a meno che la gestione del file sia
    /// interna al sistema (<c>INT_GESTIONE = 1</c>).
    /// Vedi <see cref="CanEditValidity"/> (la "validit&agrave;") per il fratello.
    /// </summary>
    public static bool CanEditUbicazione(int stato, bool canEdit, bool gestioneFile) =>
        CanEditValidity(stato, canEdit) && !gestioneFile;

    /// <summary>
    /// Derivazione dello stato di revisione dalle date e dal conteggio delle verifiche, secondo
    /// <c>sp_GetStatoRevisione</c>. Se c&rsquo;&egrave; la data di approvazione vince lo stato approvato;
    /// altrimenti, se le verifiche raggiungono <c>NRO_VERIFICHE</c>, vince quello verificato.
    /// </summary>
    public static int Derive(bool hasDataCreazione, int countVerifiche, int nroVerifiche, bool hasDataApprovazione)
    {
        // 0 is not one of the four states. It remains when nothing matches, for example with no
        // creation date, no approval date and fewer verifications than required, and Label turns
        // it into an empty string.
        int stato = 0;
        if (hasDataCreazione && countVerifiche == 0)
        {
            stato = InRedazione;
        }
        // The checks run in order and each later match overwrites the earlier one. With
        // nroVerifiche 2 and two verifications this line sets InVerifica, then the next check
        // replaces it with Verificato.
        if (hasDataCreazione && countVerifiche >= 1 && countVerifiche <= nroVerifiche)
        {
            stato = InVerifica;
        }
        // This check ignores the creation date: with nroVerifiche 0 and no verifications a created
        // revision becomes Verificato rather than InRedazione.
        if (countVerifiche >= nroVerifiche)
        {
            stato = Verificato;
        }
        // An approval date overrides every count and the creation date.
        if (hasDataApprovazione)
        {
            stato = Approvato;
        }

        return stato;
    }

    /// <summary>
    /// Same order of overrides as Derive, but completion is measured on the expected verifiers
    /// rather than the raw count. With 3 expected, 2 completed and five verifications in total, the
    /// state is still InVerifica.
    /// </summary>
    public static int DeriveWithRoles(bool hasDataCreazione, int countVerifiche, int expectedVerifiers, int completedExpectedVerifiers, bool hasDataApprovazione)
    {
        int stato = 0;
        if (hasDataCreazione && countVerifiche == 0)
        {
            stato = InRedazione;
        }
        if (hasDataCreazione && countVerifiche != 0 && completedExpectedVerifiers < expectedVerifiers)
        {
            stato = InVerifica;
        }
        // With expectedVerifiers 0 this always holds, so any revision without an approval date
        // becomes Verificato, even with no creation date.
        if (completedExpectedVerifiers >= expectedVerifiers)
        {
            stato = Verificato;
        }
        if (hasDataApprovazione)
        {
            stato = Approvato;
        }

        return stato;
    }

    /// <summary>
    /// Any value outside the four states, including 0 from Derive, gives an empty string.
    /// </summary>
    public static string Label(int stato) => stato switch
    {
        InRedazione => "In redazione",
        InVerifica  => "In verifica",
        Verificato  => "Verificato",
        Approvato   => "Approvato",
        _            => ""
    };

    /// <summary>
    /// &Egrave; apponibile una <b>verifica</b> quando la revisione &egrave; in redazione o in verifica,
    /// l&rsquo;utente verifica (<c>CAN_VERIFICA</c>), la revisione non &egrave; in <i>check-out</i>
    /// e, se la gestione file &egrave; interna, il file esiste. Chi ha gi&agrave; verificato
    /// (<paramref name="alreadyVerifiedByMe"/>) pu&ograve; farlo di nuovo solo se approva anche
    /// (<c>CAN_APPROV</c>).
    /// </summary>
    public static bool CanVerify(int stato, bool canVerifica, bool canApprova, bool alreadyVerifiedByMe, bool checkedOut, bool gestioneFile, bool hasFile) =>
        (stato is InRedazione or InVerifica) &&
        canVerifica &&
        (!alreadyVerifiedByMe || canApprova) &&
        !checkedOut &&
        (!gestioneFile || hasFile);

    /// <summary>
    /// La verifica eseguita dall&rsquo;utente, se ha approva anche (<c>CAN_APPROV</c>), avanza anche la revisione ad <i>approvata</i>.
    /// </summary>
    public static bool VerifyAlsoApproves(bool verificaEApprova, bool canApprova) => verificaEApprova && canApprova;

    /// <summary>Apponibile un&rsquo;<b>approvazione</b> connessa, a qualsiasi revisione: solo
    /// quando risulta <i>verificata</i>, l&rsquo;utente approva (<c>CAN_APPROV</c>) e non &egrave;
    /// in <i>check-out</i> &mdash; un documento &egrave; valido pienamente soltanto approvato.</summary>
    public static bool CanApprove(int stato, bool canApprova, bool checkedOut) =>
        stato == Verificato && canApprova && !checkedOut;

    /// <summary>
    /// Le <b>verifiche</b> sono annullabili se la revisione &egrave; in verifica o verificata, l&rsquo;utente verifica
    /// (<c>CAN_VERIFICA</c>), a prescindere dall&rsquo;autore, e la revisione non &egrave; in <i>check-out</i>.
    /// </summary>
    public static bool CanCancelVerifications(int stato, bool canVerifica, bool checkedOut) =>
        (stato is InVerifica or Verificato) && canVerifica && !checkedOut;

    /// <summary>L&rsquo;<b>annullamento approvazione</b> &egrave; permesso solo a chi approva
    /// (<c>CAN_APPROV</c>) su un documento <i>approvato</i>. Se il documento &egrave; stato
    /// distribuito, vale la decisione di <see
    /// cref="EvaluateCancelApprovalDistrib"/>.</summary>
    public static bool CanCancelApproval(int stato, bool canApprova) =>
        stato == Approvato && canApprova;

    /// <summary>
    /// Decisione sull&rsquo;annullamento dell&rsquo;approvazione in base alla distribuzione del
    /// documento: senza distribuzioni &egrave; consentito; se il documento &egrave; stato distribuito
    /// serve una conferma quando l&rsquo;utente pu&ograve; inviare, altrimenti &egrave; bloccato.
    /// </summary>
    public static CancelApprovalDecision EvaluateCancelApprovalDistrib(int nroDistrib, bool canSend) =>
        nroDistrib <= 0
            ? CancelApprovalDecision.Allowed
            : canSend
                ? CancelApprovalDecision.NeedsDistribConfirm
                : CancelApprovalDecision.BlockedDistributed;

    /// <summary>Annullare l&rsquo;approvazione, se &egrave; stata eseguita assieme alla verifica,
    /// fa pendere anche la verifica e quindi annulla anche questa, purch&eacute; l&rsquo;utente
    /// verifichi (<c>CAN_VERIFICA</c>). Vedi
    /// <see cref="VerifyAlsoApproves"/> (il verso inverso: la verifica che fa nascere
    /// l&rsquo;approvazione).</summary>
    public static bool CancelApprovalAlsoCancelsVerifiche(bool verificaEApprova, bool canVerifica) =>
        verificaEApprova && canVerifica;
}
