namespace Syrilio.Evento;

/// <summary>
/// Configurazione del token di accesso all'evento.
/// </summary>
/// <param name="CustomdataViewMode">Modalità visualizzazione dati custom: "FromModel" o "all" (default "all").</param>
/// <param name="HideDisposizioni">Disposizioni nascoste in creazione/update evento.</param>
/// <param name="HideTitolo">Titolo nascosto.</param>
/// <param name="HideTipologia">Tipologia nascosta.</param>
/// <param name="HideAmbito">Ambito nascosto.</param>
/// <param name="AllowEditReadonlyFields">Consente modifica campi custom readonly.</param>
/// <param name="AllowChangeDate">Consente modifica data inizio e fine.</param>
/// <param name="AllowDocumentsUpload">Consente upload documenti.</param>
/// <param name="VisualizzaIstruzioni">Visualizza istruzioni in inserimento/modifica.</param>
/// <param name="PositionButtonCreaEvento">Sigle valori "Up" o "Down", default "Down" (position del pulsante di creazione/salvataggio evento).</param>
/// <param name="CustomDataWording">Dicitura da mostrare nel wizzard tra il dato fisso e quello custom, default: "Dati personalizzati" </param>
/// <param name="CreaEventoButtonCaption">Caption da visualizzare sul pulsante di creazione/salvataggio evento da visualizzare al termine del wizard, default: "Crea evento".</param>
/// <param name="TitoloMessaggioConferma">Titolo dialog esito crea/salvataggio evento, default: "Evento salvato"</param>
/// <param name="ContenutoMessaggioConferma">Contenuto dialog esito crea/salvataggio evento da visualizzare, il messaggio ammette i seguenti <see cref="Messages.Token"/>.</param>
/// <param name="GuidInfoDescriptionText">Testo descrittivo mostrato nella dialog al termine di creazione/aggiornamento evento, default: "Il codice univoco collegato a questo evento è [GUID], premi sul pulsante per copiarlo negli appunti e usarlo in seguito per consultazione". La stringa di default gestisce il parametro <see cref="Messages.Token.GUID"/>.</param>
/// <param name="FirstWizardStepTitle">Testo del titolo del primo step del wizard, default: "Inserimento '[CLASSE_EVENTO]'". I token ammessi sono <see cref="Messages.Token.MODELLO"/> e <see cref="Messages.Token.CLASSE_EVENTO"/></param>
/// <param name="SecondWizardStepTitle">Testo del titolo del secondo step del wizard, default: "Inserimento '[CLASSE_EVENTO]' - modello: '[MODELLO]'". I token ammessi sono <see cref="Messages.Token.MODELLO"/> e <see cref="Messages.Token.CLASSE_EVENTO"/></param>
/// <param name="ConsultazionePublicInfoTitle">Testo del titolo da visualizzare durante la consultazione, default "Consultazione stato pubblico eventi".</param>
/// <param name="ConsultazionePublicInfoDescription">Testo descrittivo da visualizzare al termine della ricerca durante la consultazione pubblica, default "Informazioni pubbliche trovate correttamente (rif: [NRO_EVENTO])"</param>
/// <param name="RedirectUrl">Url di redirect al termine della creazione o configurazione evento.</param>
/// <param name="DisplayLogo">Visualizza il logo se è presente, default: 'false'</param>
/// <param name="ChiusuraAutomatica">Se 'true' lo stato ed esito evento saranno predisposti per effettuare la chiusura evento inmediatamente, default 'false'.</param>
/// <param name="EventoClosureEsito">Se 'ChiusuraAutomatica' è 'true' rappresenta la sigla dello esito di chiusura evento da associare.</param>
/// <param name="AnonymousLogin">Definisce se il pulsante per entrare come anonimi è attivo.</param>
/// <param name="CustomSlug">Definisce l'url personalizzato di accesso al token. I caratteri validi sono [a-zA-Z_-], le parole vengono separate da caratteri '-'.</param>
/// <param name="LoginPageTitle">Definisce il titolo da mostrare nella pagina di login a seconda del token, il valore di default, se non indicato è 'Login'.</param>
public sealed record UrlTokenConfig(string CustomdataViewMode,
                                    bool HideDisposizioni,
                                    bool HideTitolo,
                                    bool HideTipologia,
                                    bool HideAmbito,
                                    bool AllowEditReadonlyFields,
                                    bool AllowChangeDate,
                                    bool AllowDocumentsUpload,
                                    bool VisualizzaIstruzioni,
                                    string PositionButtonCreaEvento,
                                    string CustomDataWording,
                                    string CreaEventoButtonCaption,
                                    string TitoloMessaggioConferma,
                                    string ContenutoMessaggioConferma,
                                    string GuidInfoDescriptionText,
                                    string FirstWizardStepTitle,
                                    string SecondWizardStepTitle,
                                    string ConsultazionePublicInfoTitle,
                                    string ConsultazionePublicInfoDescription,
                                    string RedirectUrl,
                                    bool DisplayLogo,
                                    bool ChiusuraAutomatica,
                                    string EventoClosureEsito,
                                    bool AnonymousLogin,
                                    string? CustomSlug = null,
                                    string LoginPageTitle = "")
{
	/// <summary>
	/// Istanza di <see cref="UrlTokenConfig"/> con tutti i campi ai loro valori default.
	/// Preferire i defaults per le istanze da utilizzare nel database al posto di ricavarle da chiamate API possibilmente erronee.
	/// </summary>
	/// <returns>La nuova istanza di token config.</returns>
    public static UrlTokenConfig Defaults()
    {
        return new UrlTokenConfig("all",
                                  false,
                                  false,
                                  false,
                                  false,
                                  false,
                                  true,
                                  false,
                                  false,
                                  "Down",
                                  "Dati personalizzati",
                                  "Crea evento",
                                  "Evento salvato",
                                  "Evento [NRO_EVENTO] creato con successo",
                                  "Il codice univoco collegato a questo evento è [GUID], premi sul pulsante per copiarlo negli appunti e usarlo in seguito per consultazione",
                                  "Inserimento '[CLASSE_EVENTO]'",
                                  "Inserimento '[CLASSE_EVENTO]' - modello: '[MODELLO]'",
                                  "Consultazione stato pubblico eventi",
                                  "Informazioni pubbliche trovate correttamente (rif: [NRO_EVENTO])",
                                  null,
                                  false,
                                  false,
                                  "",
                                  false,
                                  null,
                                  "");
    }
}
