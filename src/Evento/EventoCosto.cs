/*
 * Builds immutable records for event costs, new classes and new models from rows keyed by column
 * name, each through a static FromRow that reads values with the Cols helpers. Id columns read
 * through IntOr fall back to 0, while optional ids read through Integer stay nullable.
 */
using Syrilio.Common;

namespace Syrilio.Evento;

/// <summary>Costo legato a un evento.</summary>
public sealed record EventoCostoRiga(
    int Id,
    DateTime? Data,
    int IdTipoCosto,
    string TipoCosto,
    int IdDipendente,
    string Dipendente,
    int IdArticolo,
    string CodArticolo,
    string DescrArticolo,
    string CodUm,
    double Ore,
    double Prezzo,
    double Importo,
    string? Note)
{
    /// <summary>
    /// Init-only and not set by FromRow, so it stays null unless a caller sets it with an
    /// initializer or a with-expression.
    /// </summary>
    public string? Version { get; init; }

    public static EventoCostoRiga FromRow(IDictionary<string, object?> r)
    {
        // A missing ORE or PREZZO counts as 0, so Importo is never null; for example, ore 2.5 and
        // prezzo 40 give Importo 100.
        double ore = Cols.Dbl(r, "ORE") ?? 0;
        double prezzo = Cols.Dbl(r, "PREZZO") ?? 0;
        // Importo is always computed from ore and prezzo, never read from the row, and COD_UM
        // falls back to an empty string while the other text columns may be null.
        return new EventoCostoRiga(
            Cols.IntOr(r, "ID_COSTO", 0),
            Cols.Dt(r, "DATA"),
            Cols.IntOr(r, "ID_TIPO_COSTO", 0),
            Cols.Str(r, "TIPO_COSTO"),
            Cols.IntOr(r, "ID_DIPENDENTE", 0),
            Cols.Str(r, "DIPENDENTE"),
            Cols.IntOr(r, "ID_ARTICOLO", 0),
            Cols.Str(r, "COD_ARTICOLO"),
            Cols.Str(r, "DESCR_ARTICOLO"),
            Cols.Str(r, "COD_UM") ?? "",
            ore, prezzo, ore * prezzo,
            Cols.Str(r, "NOTE"));
    }
}

/// <summary>Dati per una nuova classe.</summary>
public sealed record NuovoClasse(
    int Id,
    string? Descr)
{
    /// <summary>
    /// Id falls back to 0 and Descr may be null.
    /// </summary>
    public static NuovoClasse FromRow(IDictionary<string, object?> r) => new(
        Cols.IntOr(r, "ID", 0),
        Cols.Str(r, "DESCR"));
}

/// <summary>Dati per un nuovo modello.</summary>
public sealed record NuovoModello(
    int Id,
    int IdClasse,
    string Descr,
    string WorkflowType,
    int? IdAmbito,
    string? DescrAmbito,
    int? IdTipologia,
    int? IdUtenteResp,
    bool RespIsFunction,
    string? DescrTitolo = null,
    bool AvviaDaWeb = false)
{
    /// <summary>
    /// DESCR and WORKFLOW_TYPE are marked non-null with the ! operator without a check, IS_FUNCTION
    /// becomes a bool through Cols.IsY, and AvviaDaWeb is not read from the row, so it keeps its
    /// default false.
    /// </summary>
    public static NuovoModello FromRow(IDictionary<string, object?> r) => new(
        Cols.IntOr(r, "ID", 0),
        Cols.IntOr(r, "ID_CLASSE", 0),
        Cols.Str(r, "DESCR")!,
        Cols.Str(r, "WORKFLOW_TYPE")!,
        Cols.Integer(r, "ID_AMBITO"),
        Cols.Str(r, "DESCR_AMBITO"),
        Cols.Integer(r, "ID_TIPOLOGIA"),
        Cols.Integer(r, "ID_UTENTE_RESP"),
        Cols.IsY(r, "IS_FUNCTION"),
        Cols.Str(r, "DESCR_TITOLO"));
}
