using Syrilio.Common;

namespace Syrilio.Progetti;

/// <summary>One REVENUE (PRICE_LIST) line of a project's PianoEconomicoProgetto tab (VEDI_RICAVI). JSON
/// names are the VB/C# field names (settoriPianoEconomico.js grid columns / compoNewWindowViewSchedaRicavo).
/// QTA/PREZZO are read through ProgettiCols.Dec; IMPORTO is the computed Qta × Prezzo.</summary>
public sealed record ProgettoRicavo(int IdRicavo, int IdTipoRicavo, string DescrTipoRicavo,
    string Data, string DescrRicavo, string CodUm, decimal Qta, decimal Prezzo, decimal Importo,
    int IdArticolo, string DescrArticolo, int IdDipendente, string DescrDipendente,
    int IdFase, string FaseLabel, string InsertUtenteDate, string ModificaUtenteDate)
{
    public string? Version { get; init; }

    /// <summary>row (v_PianoEconomicoProgetto drilld2.aspx.cs) — ID_RICAVO, ID_TIPO_RICAVO, DESCR_TIPO_RICAVO, DATA, DESCR_RICAVO, COD_UM, QTA, PREZZO, IMPORTO (=Qta × Prezzo), ID_ARTICOLO, DESCR_ARTICOLO, ID_DIPENDENTE, DESCR_DIPENDENTE, ID_FASE, FaseLabel (Composed=FASE_LABEL, the single decider — D028/D039), INSERT_UTENTE_DATE, MODIFICA_UTENTE_DATE</summary>
    public static ProgettoRicavo FromRow(IDictionary<string, object?> r)
    {
        var autoGenerata = !Cols.Integer(r, "ID_TIPO_FASE").HasValue; // D028: no phase type → legacy/auto-generated phase
        // Importo is recomputed from these two values rather than read from IMPORTO, e.g. 2.5 ×
        // 40.00 = 100.000; decimal keeps the combined scale and can overflow on huge values.
        var qta = ProgettiCols.Dec(r, "QTA"); var prezzo = ProgettiCols.Dec(r, "PREZZO");
        // Missing numeric ids default to 0, so 0 means "none" to callers.
        return new(Cols.IntOr(r, "ID_RICAVO", 0), Cols.IntOr(r, "ID_TIPO_RICAVO", 0), Cols.Str(r, "DESCR_TIPO_RICAVO"),
            IsoDateTime.FromDbValue(r.TryGetValue("DATA", out var a) ? a : null), Cols.Str(r, "DESCR_RICAVO"), Cols.Str(r, "COD_UM"),
            qta, prezzo, qta * prezzo,
            Cols.IntOr(r, "ID_ARTICOLO", 0), Cols.Str(r, "DESCR_ARTICOLO"), Cols.IntOr(r, "ID_DIPENDENTE", 0), Cols.Str(r, "DESCR_DIPENDENTE"),
            Cols.IntOr(r, "ID_FASE", 0), Syrilio.Progetti.FaseLabel.Compose(Cols.Str(r, "COD_FASE"), Cols.Integer(r, "SEQUENZA"), Cols.Str(r, "DESCRIZIONE_TIPO_FASE"), Cols.Str(r, "DESCR_FASE"), autoGenerata),
            Cols.Str(r, "INSERT_UTENTE_DATE"), Cols.Str(r, "MODIFICA_UTENTE_DATE"));
    }
}
