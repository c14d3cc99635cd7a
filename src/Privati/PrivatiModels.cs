/*
 * Records that carry people data read from rows keyed by column name, plus small lookup records
 * for types and characterizations. Privato.FromRow maps one row and derives the full name, the
 * status label and the active flag from the raw columns.
 */
using System.Collections.Generic;
using System.Linq;
using Syrilio.Common;

namespace Syrilio.Privati;

public sealed record Privato(
    int Id, string Codice, string Cognome, string Nome, string NomeCompleto,
    int? IdTipo, string? Tipo,
    string? Indirizzo, string? Cap, string? Comune, string? Provincia,
    string? Telefono, string? Cellulare, string? Email,
    string? StatoCode, string? Stato, bool Attivo)
{
    public static Privato FromRow(IDictionary<string, object?> r)
    {
        var stato = Cols.Str(r, "STATO");
        var cog = Cols.Str(r, "COGNOME");
        var nome = Cols.Str(r, "NOME");
        // The full name joins surname then name, skipping blank or null parts, so a surname "A"
        // with an empty name gives "A". The active flag is true only when the trimmed STATO is
        // "1".
        return new Privato(
            Cols.IntOr(r, "ID_CITTADINI", 0), Cols.Str(r, "CODICE"),
            cog, nome, string.Join(" ", new[] { cog, nome }.Where(x => !string.IsNullOrWhiteSpace(x))),
            Cols.Integer(r, "ID_TIPO_ANAGR"), Cols.Str(r, "DESCR_TIPO_ANAGR"),
            Cols.Str(r, "INDIRIZZO"), Cols.Str(r, "CAP"), Cols.Str(r, "COMUNE"),
            Cols.Str(r, "DESCR_PROVINCIA"), Cols.Str(r, "TELEFONO"), Cols.Str(r, "CELLULARE"),
            Cols.Str(r, "E_MAIL"), stato, StatoDescr(stato), stato?.Trim() == "1");
    }

    /// <summary>
    /// Codes 1 to 3 get fixed labels, any other code comes back trimmed (" 9 " gives "9"), and null
    /// stays null.
    /// </summary>
    public static string? StatoDescr(string? code) => code?.Trim() switch
    {
        "1" => "Attivo",
        "2" => "Chiuso",
        "3" => "Potenziale",
        null => null,
        var s => s.Trim()
    };
}

public sealed record PrivatoTipo(int Id, string Descr, bool StatoAttivo, bool MatricolaRichiesta);

public sealed record PrivatoLookup(int Id, string Descr, bool Attivo = true);

public sealed record PrivatoCarattTipo(int Id, string Descr, string? Gruppo);
public sealed record PrivatoCaratterizzazione(int Id, int IdTipoCaratt, string Descr, string? Gruppo);
