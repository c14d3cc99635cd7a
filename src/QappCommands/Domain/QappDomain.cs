/*
 * Shared QApp terms: enums for the check step, decision and run step, two-letter destination
 * codes, one-letter mode codes, numeric KORD ids, and SQL text for a display name.
 */
namespace Syrilio.QappCommands.Domain;

public enum QappCheckStep
{
    Ask,
    Call,
}

public enum QappDecision
{
    None,
    Proceed,
    Stop,
}

public static class QappDestinations
{
    public const string ToolbarDiScheda = "TS";
    public const string ToolbarDiAlbero = "TA";
    public const string PaginaDiTabControl = "PT";
    public const string RigaDiCollegamenti = "RC";
    public const string ImpegnoCalendar = "IC";
    public const string CustomHook = "CH";
    public const string Cruscotto = "CR";
    public const string CustomReport = "CP";
    public const string Api = "AP";
    public const string Backend = "BE";
}

/// <summary>
/// Numeric KORD ids; Calendar is 43, the value that QappCalendarSql.RowsFrom filters on.
/// </summary>
public static class QappKords
{
    public const int Articoli = 4;
    public const int Clifor = 5;
    public const int Funzioni = 6;
    public const int Personale = 7;
    public const int Documenti = 12;
    public const int Eventi = 14;
    public const int AltreAnagrafiche = 22;
    public const int Interventi = 23;
    public const int Progetti = 38;
    public const int Calendar = 43;
    public const int Privati = 46;
}

public static class QappModes
{
    public const string Ping = "P";
    public const string AskPermission = "A";
    public const string Execute = "N";
    public const string Delete = "D";
}

public enum QappRunStep
{
    AskPermission,
    SilentCall,
    Popup,
    Browser,
}

public static class QappSql
{
    /// <summary>
    /// SQL expression that trims QAPP_NAME; if the result is '', NULLIF turns it into NULL and
    /// COALESCE falls back to DESCR_APPLICAZIONE, so a name of '  ' shows the description instead.
    /// It uses the alias NA, so the query must join NGT_APPLICAZIONI as NA.
    /// </summary>
    public const string DisplayName = "COALESCE(NULLIF(LTRIM(RTRIM(NA.QAPP_NAME)), ''), NA.DESCR_APPLICAZIONE)";
    public const string FallbackName = "QApp";
}
