namespace Syrilio.Promemoria;

/// <summary>Generic lookup row (id + description).</summary>
public sealed record PromemoriaLookup(int Id, string Descr, string? DescrDefault = null);

/// <summary>Data for creating or editing a Promemoria.</summary>
public sealed record PromemoriaForm(
    int IdTipo, int? IdStato, string Descrizione, string DataInizio, int? IdEsecutore,
    double? OraInizio = null, double? OraFine = null, string? Gruppo = null)
{
    /// <summary>
    /// Set with an object initializer, since these are not positional parameters; each stays null
    /// unless assigned.
    /// </summary>
    public int? IdContatto { get; init; }
    public int? IdFase { get; init; }
    public int? IdInterfaccia { get; init; }
}

/// <summary>Data for closing a Promemoria.</summary>
public sealed record PromemoriaCloseForm(bool Esito, string? Note, double? OraInizio = null, double? OraFine = null);

/// <summary>
/// Configuration for a specific Syrilio module's Promemoria behaviour.
/// </summary>
/// <param name="KordApp">Syrilio KORDAPP value for this module.</param>
/// <param name="FilterColumn">DB column name used for file attachment filtering.</param>
/// <param name="IncludeFase">Whether this module has task phases (Progetti).</param>
/// <param name="IncludeInterfaccia">Whether this module has module interfaces (Progetti).</param>
/// <param name="IncludeContatto">Whether this module has contacts (Clienti, Fornitori).</param>
public sealed record PromemoriaModuleConfig(int KordApp, string FilterColumn, bool IncludeFase = false, bool IncludeInterfaccia = false, bool IncludeContatto = false);

/// <summary>Predefined module configurations matching the Syrilio module set.</summary>
public static class PromemoriaModules
{
    /// <summary>
    /// Among these configurations only Clifor includes contacts; the others leave the flag at its
    /// false default.
    /// </summary>
    public static readonly PromemoriaModuleConfig Clifor = new(5, "ANACLIFOR", IncludeContatto: true);
    /// <summary>
    /// The flags not named here take their false defaults, so this module uses no phases,
    /// interfaces or contacts.
    /// </summary>
    public static readonly PromemoriaModuleConfig Personale = new(7, "ANAPERSONALE");
    public static readonly PromemoriaModuleConfig Privati = new(46, "PRIVATI");
    public static readonly PromemoriaModuleConfig Funzioni = new(6, "ANAFUNZIONI");
    public static readonly PromemoriaModuleConfig Articoli = new(4, "ANAARTICOLI");
    public static readonly PromemoriaModuleConfig Organigrammi = new(8, "ORGANIGRAMMI");
    public static readonly PromemoriaModuleConfig Eventi = new(14, "EVENTI");
    /// <summary>
    /// Progetti is the only configuration here with phases and interfaces.
    /// </summary>
    public static readonly PromemoriaModuleConfig Progetti = new(38, "PROGETTI", IncludeFase: true, IncludeInterfaccia: true);
    public static readonly PromemoriaModuleConfig AltreAnagrafiche = new(22, "ANAIS");
}
