namespace Syrilio.Documenti.Archivio;

/// <summary>
/// Record immutabile snello per dropdown e lookup tipi documento.
/// Esclude campi audit e XML.
/// </summary>
public sealed record DocTipoLookup(
    /// <summary>Identificativo univoco del tipo documento.</summary>
    int Id,
    /// <summary>Descrizione del tipo documento.</summary>
    string Descrizione,
    /// <summary>Prefisso utilizzato nella codifica documenti (es. P, I, R).</summary>
    string? CodicePrefisso,
    /// <summary>Indica se il codice documento è obbligatorio per i documenti di questo tipo.</summary>
    bool CodiceObbligatorio,
    /// <summary>Nega il controllo di duplicazione del codice documento.</summary>
    bool DuplicazioneCodice,
    /// <summary>Indica se il tipo documento genera documenti modello (template riutilizzabili).</summary>
    bool Modello,
    /// <summary>Indica se la gestione delle revisioni è abilitata per i documenti di questo tipo.</summary>
    bool GestioneRevisioni,
    /// <summary>Indica se il documento richiede i passi di verifica e approvazione.</summary>
    bool VerificaEApprova,
    /// <summary>Numero di verifiche obbligatorie prima dell'approvazione.</summary>
    int NroVerifiche,
    /// <summary>Numero di mesi di conservazione obbligatoria del documento.</summary>
    int MesiConservazione,
    /// <summary>Indica se sono attivi i ruoli multipli per le verifiche del documento.</summary>
    bool UseRolesMultiVer,
    /// <summary>Indica se il documento è da considerarsi interno (solo su supporto digitale).</summary>
    bool Interno,
    /// <summary>Indica se i dati del documento possono essere modificati dopo il salvataggio.</summary>
    bool Modificabile,
    /// <summary>Testo del bottone "Nuovo documento" dopo la duplicazione.</summary>
    string? DescrNuovoDocumento,
    /// <summary>Tipo di supporto (es. "C" carta, "D" digitale).</summary>
    string? Supporto,
    /// <summary>Indica se il documento può avere uno o più file allegati.</summary>
    bool GestioneFile,
    /// <summary>Indica se il tipo documento è attivo e utilizzabile.</summary>
    bool Attivo,
    /// <summary>Ubicazione fisica del documento cartaceo.</summary>
    string? Ubicazione,
    /// <summary>Lista di distribuzione predefinita per la notifica del documento.</summary>
    string? ListaDistribuzione,
    /// <summary>Attiva la richiesta di conferma lettura.</summary>
    bool ConfermaNotifica,
    /// <summary>Indica se la creazione del file PDF è abilitata per i documenti di questo tipo.</summary>
    bool CreazionePdf,
    /// <summary>Whether automatic substitution is enabled for approved/issued documents.</summary>
    bool AutoSubstitute,
    /// <summary>Whether to send an automatic message on version verification.</summary>
    bool VerificaAutoMessage);
