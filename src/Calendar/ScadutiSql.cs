namespace Syrilio.Calendar;

/// <summary>
/// Proiezione SQL comune a TUTTE le query che leggono eventi / scadenze (braccio
/// gestionale ed evasione cliente). Una sola definizione della classe evento, del codice e
/// dello stato, per avere un solo punto di verità.
/// </summary>
internal static class ScadutiSql
{
    /// <summary>Classe+ambito evento + ambito entità (esterno/interno, o ambito attrezzatura/SEDE).</summary>
    public const string TipoEvento = "ECE.DESCR_CLASSE + ' ' + ECE.DESCR_AMBITO + ' ' + EAE.DESCR_AMBITO";

    /// <summary>Nome dell'utente, da un'espressione ID utente (es. D.UTENTE_RESPONSABILE).</summary>
    public static string UserName(string idUtenteExpr) =>
        $"(SELECT NU_RESP.DESCR_UTENTE FROM NGT_UTENTI NU_RESP WHERE NU_RESP.ID_UTENTE = {idUtenteExpr})";

    /// <summary>
    /// RIF/RIF_NRO delle griglie cespite/attrezzature, allineati ai campi RIF/RIF_NRO delle telefonate.
    /// NVARCHAR(256) ESPLICITO: senza cast la colonna calcolata prenderebbe la lunghezza
    /// dell'espressione e gli indirizzi lunghi si taglierebbero prima di arrivare al client.
    /// </summary>
    public static string Rif(string descr, string code) =>
        $"CAST({descr} AS NVARCHAR(256)) AS RIF, CAST({code} AS NVARCHAR(128)) AS RIF_NRO";

    /// <summary>
    /// Colonne aggiuntive della griglia: la data di chiusura dell'evento e la sua descrizione
    /// (NVARCHAR(1000) esplicito).
    /// </summary>
    public static string GridExtras(string closedAt, string description) =>
        $"{closedAt} AS GRID_CHIUSURA, CAST({description} AS NVARCHAR(1000)) AS GRID_DESCR";

    /// <summary>Stato dell'evento, in italiano, per il client (CASE identico per gestionale ed evasione).</summary>
    public static string StatoEvento(string col) =>
        $"CASE {col} WHEN 1 THEN N'Immesso' WHEN 2 THEN N'In analisi' WHEN 3 THEN N'In attuazione' WHEN 9 THEN N'Chiuso' ELSE N' ' END";

    /// <summary>
    /// Il nome mostrato nel riquadro "Operatore che ha preso in carico l'evento": per un
    /// responsabile diretto è il dipendente; per una responsabilizzazione per funzione è il
    /// codice della funzione seguito, tra parentesi, dal dipendente.
    /// </summary>
    public static string Esecutore(string isFunctionCol) =>
        $"CASE WHEN {isFunctionCol} = 'N' THEN ISNULL(VUD.DESCR_DIPENDENTE, '') ELSE ISNULL(MF1.COD_FUNZIONE, '') + ISNULL(' (' + VUD1.DESCR_DIPENDENTE + ')', '') END";

    /// <summary>
    /// I campi cespite delle scheda attrezzature (RIF/RIF_NRO + tipo/stato/ubicazione),
    /// dalle tabelle già unite con <see cref="CespiteLookups"/>.
    /// </summary>
    public static string CespiteColumns(string ca) =>
        $"{Rif($"{ca}.DESCR_CESPITE", $"{ca}.COD_CESPITE")}" +
        $", CTC.DESCR_TIPO_CESPITE AS TIPO_ITEM, CTS.DESCR_STATO_CESPITE AS STATO_ITEM, CTU.DESCR_UBICAZIONE AS DESCR_ITEM";

    /// <summary>Join di risoluzione dell'ubicazione (riusabile dal predicato "Escluso").</summary>
    public static string UbicazioneJoin(string ca) =>
        $" LEFT OUTER JOIN CES_TAB_UBICAZIONI CTU ON CTU.ID_UBICAZIONE = {ca}.ID_UBICAZIONE";

    /// <summary>
    /// Join delle tabelle di decodifica del cespite: CES_TIPI_CESPITE (ID_TIPO_CESPITE),
    /// CES_TAB_STATI (ID_STATO_CESPITE) e CES_TAB_UBICAZIONI (ID_UBICAZIONE).
    /// </summary>
    public static string CespiteLookups(string ca) => $@"
        LEFT OUTER JOIN CES_TIPI_CESPITE CTC ON CTC.ID_TIPI_INFRSTR = {ca}.ID_TIPO_CESPITE
        LEFT OUTER JOIN CES_TAB_STATI CTS ON CTS.ID_STATO_CESPITE = {ca}.ID_STATO_CESPITE{UbicazioneJoin(ca)}";

    /// <summary>
    /// Utente effettivo responsabile dell'evento: per una responsabilizzazione per funzione
    /// si risolve nel primo utente il cui dipendente copre la funzione (tra gli utenti
    /// filtrati, se richiesto); altrimenti è il responsabile stesso.
    /// </summary>
    public static string ResponsibleUser(string alias, bool filterUsers) =>
        $"""
        CASE WHEN {alias}.IS_FUNCTION_RESPONSIBLE = 'Y'
                    THEN (SELECT MIN(VUDRESP.ID_UTENTE) FROM MSQ_PERS_FUNZIONI MFRESP
                          INNER JOIN V_UTENTI_DIPENDENTI VUDRESP ON VUDRESP.ID_DIPENDENTE = MFRESP.ID_DIPENDENTE
                          WHERE MFRESP.ID_FUNZIONE = {alias}.ID_RESPONSABILE{(filterUsers ? " AND VUDRESP.ID_UTENTE IN @users" : "")})
                    ELSE {alias}.ID_RESPONSABILE END
        """;

    /// <summary>
    /// Predicato di visibilità sul responsabile dell'evento (area o utente): una
    /// responsabilizzazione diretta a un utente (responsabile non di funzione), oppure
    /// responsabilizzazione per funzione di cui qualcuno degli utenti filtrati
    /// (l'utente stesso o un delegato) copre la funzione.
    /// </summary>
    public static string ResponsibleVisible(string alias) =>
        $"""
        ({alias}.IS_FUNCTION_RESPONSIBLE <> 'Y' AND {alias}.ID_RESPONSABILE IN @users)
              OR ({alias}.IS_FUNCTION_RESPONSIBLE = 'Y' AND EXISTS (
                    SELECT 1 FROM MSQ_PERS_FUNZIONI MFRESP
                    INNER JOIN V_UTENTI_DIPENDENTI VUDRESP ON VUDRESP.ID_DIPENDENTE = MFRESP.ID_DIPENDENTE
                    WHERE MFRESP.ID_FUNZIONE = {alias}.ID_RESPONSABILE AND VUDRESP.ID_UTENTE IN @users))
        """;

    /// <summary>
    /// Etichetta del responsabile da mostrare in colonna nella griglia: il codice della
    /// funzione se è responsabilizzata per funzione, il nome dell'utente altrimenti.
    /// </summary>
    public static string ResponsibleLabel(string alias) =>
        $"""
        CASE WHEN {alias}.IS_FUNCTION_RESPONSIBLE = 'Y'
                    THEN (SELECT MF_RESP.COD_FUNZIONE FROM MSQ_FUNZIONI MF_RESP WHERE MF_RESP.ID_FUNZIONE = {alias}.ID_RESPONSABILE)
                    ELSE {UserName(alias + ".ID_RESPONSABILE")} END
        """;
}
