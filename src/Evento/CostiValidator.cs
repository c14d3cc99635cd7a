/*
 * Checks a list of cost rows and returns, for each faulty row, one combined message plus one
 * row/field pair per problem, so a caller can show text and mark the input fields. Rows are
 * checked on their own: the type check and the article check exclude each other, as do the two
 * price checks.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Syrilio.Evento;

public static class CostiValidator
{
    public const string TipoNonDefinito = "tipo costo non definito";
    public const string SenzaArticolo = "articolo mancante";
    public const string QuantitaErrata = "quantità errata (deve essere sempre maggiore di zero)";
    public const string PrezzoZero = "prezzo uguale a zero";
    public const string PrezzoErrato = "prezzo errato";

    /// <summary>
    /// Every message the validator can add must have a key here, or the lookup in
    /// ValidateWithFields throws KeyNotFoundException. Both price messages point at the same field.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> FieldOf = new Dictionary<string, string>
    {
        [TipoNonDefinito] = "idTipoCosto", [SenzaArticolo] = "idArticolo",
        [QuantitaErrata] = "ore", [PrezzoZero] = "prezzo", [PrezzoErrato] = "prezzo",
    };

    /// <summary>
    /// Keeps only the text messages and drops the field pairs.
    /// </summary>
    public static List<string> Validate(IReadOnlyList<CostoToValidate> rows) => ValidateWithFields(rows).Errors;

    public static RowSetValidation ValidateWithFields(IReadOnlyList<CostoToValidate> rows)
    {
        var errors = new List<string>();
        var problems = new List<RowFieldProblem>();
        for (int i = 0; i < rows.Count; i++)
        {
            var c = rows[i];
            var rowErrors = new List<string>();
            // The article rule is checked only once a type is set, so a row with IdTipoCosto 0
            // reports only the type error.
            if (c.IdTipoCosto <= 0) rowErrors.Add(TipoNonDefinito);
            else if (c.TipoRequiresArticolo && !c.HasArticolo) rowErrors.Add(SenzaArticolo);
            if (c.Ore <= 0) rowErrors.Add(QuantitaErrata);
            if (c.Prezzo == 0) rowErrors.Add(PrezzoZero);
            else if (c.Prezzo < 0) rowErrors.Add(PrezzoErrato);
            if (rowErrors.Count > 0)
            {
                // Row numbers in the text start at 1. For example, index 2 with zero hours and
                // zero price gives "Riga 3: quantità errata (...); prezzo uguale a zero".
                errors.Add(string.Create(CultureInfo.InvariantCulture, $"Riga {i + 1}: {string.Join("; ", rowErrors)}"));
                // Field pairs keep the zero-based index, unlike the text.
                foreach (var m in rowErrors) problems.Add(new RowFieldProblem(i, FieldOf[m]));
            }
        }
        return new RowSetValidation(errors, problems);
    }
}

public sealed record CostoToValidate(
    int IdTipoCosto, bool TipoRequiresArticolo, bool HasArticolo, double Ore, double Prezzo);
