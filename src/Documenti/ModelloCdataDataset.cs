namespace Syrilio.Documenti;

using System;
using System.Collections.Generic;
using System.Globalization;
using Syrilio.Cdata;

/// <summary>
/// Modello dati-tag (locale, RFC-0014 §2.6): l'espansione dei tag <c>[TAG 'Nome_Campo']</c> del modello, che su ODP legge i campi risposta
/// dal <c>DataSet</c> del documento (e non dalle tabelle di dominio). Da un documento QDP ricostruisce quello stesso dataset: per ogni campo
/// risposta la colonna <c>NomeCampo</c> col valore nel tipo canonico — booleano "Y"/"N", data <c>dd/mm/aaaa</c>
/// (<c>"dd/mm/aaa"+'y'</c> di OD), numero in notazione fissa con virgola decimale (come la stampa di un <c>float</c> in OD),
/// testo così com'è (il per-rigo <c>\r</c> degli <c>memo</c>, niente trim).
/// </summary>
public static class ModelloCdataDataset
{
    // I decimali del CData sono invariant ("123.45"): si formattano nella convenzione della stampa OD (it-IT).
    private static readonly CultureInfo It = CultureInfo.GetCultureInfo("it-IT");

    /// <summary>Il modello dati-tag di un documento QDP (vuoto se il CData non ha alcun campo con nome).</summary>
    public static ModelloTagDataset From(IEnumerable<CdataSection> sections)
    {
        var cols = new List<ModelloTagColumn>();
        foreach (var s in sections)
            foreach (var f in s.Fields)
                if (!string.IsNullOrEmpty(f.Name))
                    cols.Add(new ModelloTagColumn(f.Name, Render(f), f.Type == "memo"));
        // With no named field the shared Empty dataset is returned.
        return cols.Count == 0 ? ModelloTagDataset.Empty : new ModelloTagDataset(cols);
    }

    /// <summary>Il testo del campo nella convenzione di stampa OD, o <c>null</c> se la risposta è senza valore.</summary>
    public static string? Render(CdataField f)
    {
        string? v = f.Value;
        // A field with no value stays null rather than becoming "", "N" or a label.
        if (v == null) return null;
        switch (f.Type)
        {
            case "boolean":
                // Any value other than "true", in any case, prints as "N".
                return string.Equals(v, "true", StringComparison.OrdinalIgnoreCase) ? "Y" : "N";
            case "date":
                // Only an exact yyyy-MM-dd value is rewritten to dd/MM/yyyy; anything else is
                // printed unchanged.
                return DateTime.TryParseExact(v, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                    ? d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) : v;
            case "float":
                // The exponent is accepted and trailing zeros are dropped: "123.450" gives
                // "123,45", "1e3" gives "1000". Text that fails to parse or is too large for
                // decimal is printed as given.
                return decimal.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n.ToString("0.############################", It) : v;
            case "module":
                // A module prints its label, and only when it also has a value.
                return f.Label ?? "";
            default:                                                       // text / memo: il valore così com'è
                return v;
        }
    }
}
