using Syrilio.Common;

namespace Syrilio.Clifor;

/// <summary>
/// Read model of one clifor register row — the customer/supplier a voucher may point at
/// (<c>ID_CONTO</c>). <see cref="Attivo"/> derives from the stato (<c>A</c> = attivo).
/// </summary>
public sealed record Clifor(int Id, string Codice, string RagioneSociale,
    int? IdTipo, string? Tipo, string? Citta, string? Provincia,
    string? StatoCode, string? Stato, bool Attivo)
{
    /// <summary>
    /// The three stato-derived fields all come from one read of STATO_CONTO.
    /// </summary>
    public static Clifor FromRow(IDictionary<string, object?> r)
    {
        // The raw code is kept as StatoCode, and Attivo is true only for "A" in any case. An
        // unknown code is passed through trimmed as the label.
        var stato = Cols.Str(r, "STATO_CONTO");
        return new(
            Cols.IntOr(r, "ID_CONTO"),
            Cols.Str(r, "COD_CONTO")!,
            Cols.Str(r, "RAGIONE_SOCIALE")!,
            Cols.Integer(r, "ID_TIPO_CONTO"),
            Cols.Str(r, "DESCR_TIPO_CONTO"),
            Cols.Str(r, "COMUNE"),
            Cols.Str(r, "COD_PROVINCIA"),
            stato,
            StatoDescr(stato),
            string.Equals(stato, "A", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Read-model label for the <c>STATO_CONTO</c> one-letter code
    /// (A=active, C=closed, P=potential).</summary>
    public static string? StatoDescr(string? code) => code?.Trim().ToUpperInvariant() switch
    {
        "A" => "Attivo",
        "C" => "Chiuso",
        "P" => "Potenziale",
        _ => code?.Trim(),
    };
}
