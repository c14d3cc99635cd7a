namespace Syrilio.Documenti;

// A "documenti module" = one tab entity whose Documenti panel reuses
// TabelleQualita's DOC_ALTRI_FILE infrastructure with a different origine id and record FK column.
public sealed record DocumentiModuleConfig(int Origine, string FkColumn, string GroupFlag);

/// <summary>The modules served by the shared Documenti panel, looked up by their route key.</summary>
public static class DocumentiModules
{
    /// <summary>
    /// Origine scopes DOC_ALTRI_FILE.ID_ORIGINE. FkColumn and GroupFlag are spliced into SQL text
    /// as column names, so each must name an existing column of DOC_ALTRI_FILE and DOC_COMM_GROUPS
    /// respectively.
    /// </summary>
    public static readonly DocumentiModuleConfig Clifor   = new(5,  "ID_CONTO",      "CLIFOR");
    public static readonly DocumentiModuleConfig Personale = new(7, "ID_DIPENDENTE", "PERSONALE");
    public static readonly DocumentiModuleConfig Privati   = new(46, "ID_CITTADINI",  "PRIVATI");
    public static readonly DocumentiModuleConfig Funzioni  = new(6,  "ID_FUNZIONE",   "FUNZIONI");
    public static readonly DocumentiModuleConfig Eventi    = new(14, "ID_EVENTO",     "EVENTI");
    public static readonly DocumentiModuleConfig Articoli  = new(4,  "ID_ARTICOLO",   "ARTICOLI");
    public static readonly DocumentiModuleConfig Progetti  = new(38, "ID_PROGETTO",   "PROGETTI");
    public static readonly DocumentiModuleConfig AltreAnagrafiche = new(22, "ID_CESPITE", "INFSTR");
    public static readonly DocumentiModuleConfig Interventi = new(23, "ID_TESTATA_OP", "INTERVENTI");

    /// <summary>
    /// Route keys match case-insensitively, so "Clifor" and "clifor" resolve to the same module; an
    /// unknown key is simply absent.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, DocumentiModuleConfig> ByKey =
        new Dictionary<string, DocumentiModuleConfig>(StringComparer.OrdinalIgnoreCase)
        {
            ["clifor"] = Clifor, ["personale"] = Personale, ["privati"] = Privati,
            ["funzioni"] = Funzioni, ["eventi"] = Eventi, ["articoli"] = Articoli,
            ["progetti"] = Progetti, ["altre-anagrafiche"] = AltreAnagrafiche, ["interventi"] = Interventi,
        };
}
