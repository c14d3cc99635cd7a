using System.Text.RegularExpressions;

namespace Syrilio.Evento.Domain;

/// <summary>
/// User messages and SQL fragments for classes the tenant marked technical hidden.
/// </summary>
public static class HiddenClass
{
    public const string ModelloNonDisponibile =
        "Il modello appartiene a una classe non disponibile";
    public const string EsitoModelloNonDisponibile =
        "Il modello collegato a questo esito non è disponibile";
    /// <summary>User-facing "evento": singular, section-wide (modal and summary lines alike).</summary>
    public const string EventoNonDisponibile = "Evento non disponibile";
    public const string DeleteBlockedHint =
        "collegato anche ad altri record non visibili";

    // SQL aliases are caller-owned, never user input (validated anyway).
    private static readonly Regex Identifier = new(@"^[A-Za-z_][A-Za-z0-9_]*\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Every alias in this class passes here before concatenation; null or non-identifier throws.
    /// </summary>
    internal static string CheckedAlias(string alias)
    {
        if (alias is null || !Identifier.IsMatch(alias))
            throw new ArgumentException("Not a plain SQL identifier: '" + alias + "'.", nameof(alias));
        return alias;
    }

    /// <summary>
    /// True when the class row is visible (never hidden). HIDDEN is a 'Y'/'N'
    /// two-state flag like RUOLI_*/ABILITATO; readers use = 'Y' to mean hidden.
    /// </summary>
    public static string Visible(string classAlias) => CheckedAlias(classAlias) + ".HIDDEN = 'N'";

    /// <summary>
    /// <see cref="RowVisible"/> by raw id expression — for a <c>ID_CLASSE =</c> predicate embedded literally.
    /// Throws <see cref="ArgumentException"/> unless the shape is exactly <c>alias.column</c> — a
    /// mistake is rejected instead of becoming injection.
    /// </summary>
    public static string ClassIdVisible(string classIdColumn)
    {
        // Checked here because Probe splices the column unvalidated.
        if (classIdColumn is null || !AliasDotColumn.IsMatch(classIdColumn))
            throw new ArgumentException(
                "Expected alias.column, got '" + classIdColumn + "'.", nameof(classIdColumn));
        return Probe(classIdColumn);
    }

    private static readonly Regex AliasDotColumn = new(
        @"^[A-Za-z_][A-Za-z0-9_]*\.[A-Za-z_][A-Za-z0-9_]*\z", RegexOptions.CultureInvariant);

    /// <summary>True when the joined class row (row alias) is not hidden; NULL ID_CLASSE => visible.</summary>
    public static string RowVisible(string rowAlias) => Probe(CheckedAlias(rowAlias) + ".ID_CLASSE");

    private const string ProbeAlias = "HID_CLS";

    /// <summary>
    /// Written as NOT EXISTS so a NULL or unknown class id counts as visible.
    /// </summary>
    private static string Probe(string classIdColumn) =>
        "NOT EXISTS (SELECT 1 FROM EVA_CLASSI_EVENTO " + ProbeAlias +
        " WHERE " + ProbeAlias + ".ID_CLASSE = " + classIdColumn + " AND " + ProbeAlias + ".HIDDEN = 'Y')";

    /// <summary>
    /// CASE masking: visible rows use <paramref name="labelExpr"/> (column or subselect), hidden use a
    /// SQL literal — no params needed.
    /// </summary>
    public static string MaskedLabel(string rowAlias, string labelExpr, string maskedText)
    {
        if (string.IsNullOrWhiteSpace(labelExpr))
            throw new ArgumentException("A label expression is required.", nameof(labelExpr));
        // Quotes are refused because the text is spliced inside N'...'; an empty text would mask
        // nothing.
        if (string.IsNullOrEmpty(maskedText) || maskedText.Contains('\''))
            throw new ArgumentException("The masked text must be a non-empty literal without quotes.", nameof(maskedText));
        // The label expression is not validated and must come from the calling code.
        return "CASE WHEN " + RowVisible(rowAlias) + " THEN " + labelExpr + " ELSE N'" + maskedText + "' END";
    }

    /// <summary>Evento label masked for hidden class rows — "Evento non disponibile".</summary>
    public static string MaskedEventoLabel(string eventoAlias, string labelExpr) =>
        MaskedLabel(eventoAlias, labelExpr, EventoNonDisponibile);

    /// <summary>Boolean probe: the evento's class is hidden.</summary>
    public const string EventoIsHiddenSql = @"
        SELECT CASE WHEN EXISTS (SELECT 1 FROM EVA_TESTATA_EVENTO E
                                   JOIN EVA_CLASSI_EVENTO C ON C.ID_CLASSE = E.ID_CLASSE
                                 WHERE E.ID_EVENTO = @id AND C.HIDDEN = 'Y') THEN 1 ELSE 0 END";

    /// <summary>Boolean probe: the modello's class is hidden.</summary>
    public const string ModelloIsHiddenSql = @"
        SELECT CASE WHEN EXISTS (SELECT 1 FROM EVA_TEMPL_TESTATA T
                                   JOIN EVA_CLASSI_EVENTO C ON C.ID_CLASSE = T.ID_CLASSE
                                 WHERE T.ID_TEMPLATE_EVENTO = @id AND C.HIDDEN = 'Y') THEN 1 ELSE 0 END";

    /// <summary>Boolean probe: the class is hidden.</summary>
    public const string ClasseIsHiddenSql = @"
        SELECT CASE WHEN EXISTS (SELECT 1 FROM EVA_CLASSI_EVENTO C
                                 WHERE C.ID_CLASSE = @id AND C.HIDDEN = 'Y') THEN 1 ELSE 0 END";

    /// <summary>The class ids of the id set that are hidden, batched so each owner host
    /// probes once rather than per id.</summary>
    public const string ClassiHiddenAmongSql =
        "SELECT C.ID_CLASSE FROM EVA_CLASSI_EVENTO C WHERE C.ID_CLASSE IN @ids AND C.HIDDEN = 'Y'";

    /// <summary>Single-object reads — "Modello non disponibile".</summary>
    public const string ModelloLabelNonDisponibile = "Modello non disponibile";

}
