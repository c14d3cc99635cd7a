namespace Syrilio.Evento.Domain;

/// <summary>
/// Visibility SQL shared by event read surfaces (the EVA_TESTATA_EVENTO rows listing, the events
/// counters, the event-PDF resolution).
/// </summary>
public static class EventoVisibility
{
    /// <summary>
    /// Reads the TAB_PARAMETRI_1.ENABLE_SCOPE_BASED_USER_VISIBILITY flag.
    /// </summary>
    public const string ScopeFlagSql = "SELECT TOP 1 ENABLE_SCOPE_BASED_USER_VISIBILITY FROM TAB_PARAMETRI_1";

    /// <summary>Employee of the caller; null when the user is not linked to one.</summary>
    public const string ResolveDipSql =
        "SELECT ID_DIPENDENTE FROM V_UTENTI_DIPENDENTI WHERE ID_UTENTE = @idUtente";

    /// <summary>
    /// All fragments use a fixed alias a with no check, so callers must pass a plain alias.
    /// </summary>
    private static string VisAmbito(string a) =>
        "EXISTS (SELECT * FROM EVA_RUOLI_AMBITO ERA WHERE ERA.ID_AMBITO = " + a + ".ID_AMBITO " +
        "AND ERA.ID_UTENTE = @idUtente AND ERA.VISUALIZZA = 'Y')";

    private static string VisClasse(string a) =>
        "EXISTS (SELECT * FROM EVA_RUOLI_EVENTO ERE WHERE ERE.ID_CLASSE = " + a + ".ID_CLASSE " +
        "AND ERE.ID_UTENTE = @idUtente AND ERE.VISIBILITA = 'Y')";

    private static string VisExecEmp(string a) =>
        "EXISTS (SELECT * FROM EVA_ATTIVITA EA WHERE EA.ID_EVENTO = " + a + ".ID_EVENTO " +
        "AND EA.ID_RESP_ATTIVITA = @idDip AND EA.IS_FUNCTION = 'N')";

    /// <summary>
    /// Function assignment: any employee of the function who is linked to the caller counts.
    /// </summary>
    private static string VisExecFunc(string a) =>
        "EXISTS (SELECT * FROM EVA_ATTIVITA EA " +
        "INNER JOIN MSQ_FUNZIONI MF ON MF.ID_FUNZIONE = EA.ID_RESP_ATTIVITA " +
        "INNER JOIN MSQ_PERS_FUNZIONI MPF ON MPF.ID_FUNZIONE = MF.ID_FUNZIONE " +
        "INNER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = MPF.ID_DIPENDENTE " +
        "WHERE EA.ID_EVENTO = " + a + ".ID_EVENTO AND VUD.ID_UTENTE = @idUtente AND EA.IS_FUNCTION = 'Y')";

    /// <summary>Listed when the caller may view the event's ambito, and sees all events, owns or entered
    /// the event, executes one of its activities or has the class's visibility role, and the class is
    /// not hidden. <paramref name="alias"/> names the EVA_TESTATA_EVENTO alias; there are no parameters of
    /// their own (@tutti, @idUtente and @idDip come from the caller).</summary>
    public static string Where(string alias) =>
        "(" + VisAmbito(alias) + ") AND (" + VisOrBlock(alias) + " OR " + VisClasse(alias) + ") AND (" + HiddenClass.RowVisible(alias) + ")";

    private static string VisOrBlock(string a) =>
        $"@tutti = 1 OR {a}.ID_UTENTE_RESP = @idUtente OR {a}.ID_UTENTE_INS = @idUtente OR " +
        VisExecEmp(a) + " OR " + VisExecFunc(a);
}
