/*
 * Turns rows of named column values plus environment data into a dictionary from tag name to text.
 * Resolve walks the datasets in the order given, and the first column with a given name wins. It
 * then adds the built-in date and environment tags, but only under names that no column has
 * already taken. Format does the per-type conversion to text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Syrilio.Documenti;

/// <summary>
/// IsMemo sends a string value through the caller's memoToText converter before it is trimmed.
/// </summary>
public sealed record ModelloTagColumn(string Name, object? Value, bool IsMemo = false);

public sealed record ModelloTagDataset(IReadOnlyList<ModelloTagColumn>? Row)
{
    /// <summary>
    /// Has a null Row, which Resolve skips without adding any tags.
    /// </summary>
    public static ModelloTagDataset Empty { get; } = new((IReadOnlyList<ModelloTagColumn>?)null);
}

public sealed record ModelloTagEnvironment
{
    public DateTime Now { get; init; }
    public string? Autore { get; init; }
    public string? DescrReparto { get; init; }
    public string? DescrDitta1 { get; init; }
    public string? DescrDitta2 { get; init; }
    public string? DescrDitta3 { get; init; }
    public string? EmailDitta { get; init; }
    public string? EmailUser { get; init; }
    public string? NomeFile { get; init; }
}

public static class ModelloTagResolver
{
    private static readonly CultureInfo It =
        CultureInfo.GetCultureInfo("it-IT");

    public static IReadOnlyDictionary<string, string> Resolve(
        IEnumerable<ModelloTagDataset> datasetsInOrder,
        ModelloTagEnvironment env,
        Func<string?, string> memoToText)
    {
        // The comparer is ordinal, so "data" and "DATA" are separate tags, and a column named
        // "data" does not block the built-in DATA tag.
        var tags = new Dictionary<string, string>(StringComparer.Ordinal);

        void BuiltIn(string tag, string value)
        {
            // A built-in never overwrites a column value with the same name.
            if (!tags.ContainsKey(tag)) tags[tag] = value;
        }

        foreach (var ds in datasetsInOrder)
        {
            if (ds?.Row is null) continue;
            foreach (var c in ds.Row)
            {
                if (string.IsNullOrEmpty(c.Name) || c.Value is byte[]) continue; // BLOB non taggabili
                // Keeps the value from the earliest dataset, so callers put the dataset with the
                // highest priority first.
                if (tags.ContainsKey(c.Name)) continue;
                tags[c.Name] = Format(c.Value, c.IsMemo, memoToText);
            }
        }

        BuiltIn("DATA", env.Now.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
        // Uses the it-IT culture, so the month is written out in Italian, unlike the invariant
        // formats around it.
        BuiltIn("DATA_ESTESA", env.Now.ToString("dd MMMM yyyy", It));
        BuiltIn("DATA_ORA", env.Now.ToString("dd/MM/yyyy - HH:mm", CultureInfo.InvariantCulture));
        BuiltIn("ORA", env.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
        BuiltIn("AUTORE", env.Autore ?? "");
        BuiltIn("DESCR_REPARTO", env.DescrReparto ?? "");
        BuiltIn("DESCR_DITTA1", env.DescrDitta1 ?? "");
        BuiltIn("DESCR_DITTA2", env.DescrDitta2 ?? "");
        BuiltIn("DESCR_DITTA3", env.DescrDitta3 ?? "");
        BuiltIn("EMAIL_DITTA", env.EmailDitta ?? "");
        BuiltIn("EMAIL_USER", env.EmailUser ?? "");
        BuiltIn("NOME_FILE", env.NomeFile ?? "");
        return tags;
    }

    public static string Format(object value, bool isMemo, Func<string?, string> memoToText)
    {
        switch (value)
        {
            case null or DBNull:
                return "";
            case string text:
                return isMemo ? memoToText(text).Trim() : text;
            case DateTime dt:
                // Data senza ora -> dd/MM/yyyy.
                return dt.TimeOfDay == TimeSpan.Zero
                    ? dt.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
                    : dt.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
            case DateTimeOffset dto:
                // Formats the DateTime part of the value and drops the offset, so it follows the
                // same midnight rule as DateTime.
                return Format(dto.DateTime, isMemo, memoToText);
            case bool b:
                return b ? "True" : "False";
            case decimal dec:
                return Number(dec);
            // Values under 7.9e27 go through decimal, so 1234.5 becomes "1234,5".
            case double dbl:
                // Valori fuori dalla portata di decimal: formato round-trip it-IT.
                return Math.Abs(dbl) < 7.9e27 ? Number((decimal)dbl) : dbl.ToString("R", It);
            case float fl:
                // The float case uses the same threshold and path as double.
                return Math.Abs(fl) < 7.9e27f ? Number((decimal)fl) : fl.ToString("R", It);
            // An integer such as 12345 becomes "12345", with no group separator.
            default:
                // Interi e altri formattabili: formato invariante, senza
                // separatore di migliaia (solo decimal e float/double usano il formato it-IT).
                return value is IFormattable f
                    ? f.ToString(null, CultureInfo.InvariantCulture)
                    : value.ToString() ?? "";
        }
    }

    // Decimali con virgola, senza zeri finali né separatore di migliaia.
    private static string Number(decimal m) =>
        m.ToString("0.############################", It);
}
