namespace Syrilio.Calendar;

/// <summary>
/// Tipi di impegno dell'agenda: stringhe fisse che identificano il tipo.
/// </summary>
public static class ImpegnoKind
{
    /// <summary>
    /// These strings are compared exactly and case-sensitively. Renaming one breaks every caller
    /// that sends the old value.
    /// </summary>
    public const string Promemoria = "promemoria";
    public const string EventiNotifica = "eventi-notifica";
    public const string EventiDisp = "eventi-disp";
    public const string PrgAttivita = "prg-attivita";
    public const string PrgCosti = "prg-costi";
    public const string PrgFasi = "prg-fasi";
    public const string ValNotifica = "val-notifica";
    public const string InterPrg = "inter-prg";
    public const string InterAdv = "inter-adv";
    public const string InterStraord = "inter-straord";
    public const string Memo = "memo";
    public const string Qapp = "qapp";

    /// <summary>Metrica di un tipo di impegno; 0 per i tipi non elencati.</summary>
    public static int KordOf(string kind)
    {
        // Several kinds share one code, for example "inter-adv", "inter-prg" and "inter-straord"
        // all give 22. An unknown kind or null falls to 0.
        return kind switch
        {
            EventiDisp or EventiNotifica => 14,
            PrgAttivita or PrgCosti or PrgFasi => 38,
            ValNotifica => 25,
            InterPrg or InterAdv or InterStraord => 22,
            Memo or Qapp => 43,
            _ => 0
        };
    }
}
