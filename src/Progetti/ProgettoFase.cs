/*
 * Maps a database row to one project phase with its label, flags, planned and actual dates (as ISO
 * strings and ISO weeks), and hour, cost and revenue totals and remainders. FromRow reads columns
 * through the Cols and ProgettiCols helpers and runs each decimal input through Round2 before
 * deriving the totals, so every sum is built from already-rounded parts. WithRicaviHidden returns
 * a copy with both revenue fields set to null.
 */
using Syrilio.Common;

namespace Syrilio.Progetti;

/// <summary>
/// Una fase di progetto, a livello albero. Nessuna chiave primaria SQL: l'identità è
/// <see cref="IdFase"/>.
/// </summary>
public sealed record ProgettoFase(
    int IdFase, int? IdFasePadre, string? Label, bool IsDefault,
    int? IdTipoFase, string? DescrTipoFase, int? IdResponsabile, string? Responsabile, string? DescrFase,
    int PercAvanzamento, bool AvanzamentoManuale, bool Notifica, bool Gantt, bool Sospesa, string? Riesame, bool IsLate,
    bool HasInterfacce, bool HasPromemoria, bool HasAttivita, bool HasCosti, bool HasRicavi,
    string? DataInizioPrev, string? DataFinePrev, string? DataInizio, string? DataFine,
    int? SettInizioPrev, int? SettFinePrev, int? SettInizio, int? SettFine,
    decimal OreInterf, decimal CostiOreInterf, decimal AltreOre, decimal CostoOrario, decimal AltriCosti,
    decimal? RicaviPrevisti, decimal OrePrevTot, decimal OrePrevRim, decimal CostiTot, decimal CostiRim, decimal? RicaviRim)
{
    /// <summary>Copia nascondendo RicaviPrevisti/RicaviRim.</summary>
    public ProgettoFase WithRicaviHidden() => this with { RicaviPrevisti = null, RicaviRim = null };

    /// <summary>Fase da una riga del database.</summary>
    public static ProgettoFase FromRow(IDictionary<string, object?> r)
    {
        // A phase with no phase type counts as the default phase. The same flag feeds both
        // FaseLabel.Compose and the IsDefault field.
        bool isDefault = Cols.Integer(r, "ID_TIPO_FASE") is null; // fase di comodo: nessun tipo fase
        // These parsed dates are used only for IsLate and the ISO week numbers. The ISO string
        // fields are built separately from the raw row values.
        DateTime? dataInizioPrev = Cols.Dt(r, "DATA_INIZIO_PREV");
        DateTime? dataFinePrev = Cols.Dt(r, "DATA_FINE_PREV");
        DateTime? dataInizio = Cols.Dt(r, "DATA_INIZIO");
        DateTime? dataFine = Cols.Dt(r, "DATA_FINE");
        decimal oreInterf = ProgettiCols.Round2(ProgettiCols.Dec(r, "ORE_INTERF"));
        decimal costiOreInterf = ProgettiCols.Round2(ProgettiCols.Dec(r, "COSTI_ORE_INTERF"));
        // Planned work hours end up in the AltreOre position of the constructor.
        decimal oreLavoroPrev = ProgettiCols.Round2(ProgettiCols.Dec(r, "ORE_LAVORO_PREV"));
        decimal costoOrario = ProgettiCols.Round2(ProgettiCols.Dec(r, "COSTO_ORARIO"));
        decimal altriCosti = ProgettiCols.Round2(ProgettiCols.Dec(r, "ALTRI_COSTI"));
        // Revenue is always non-null here even though the field is nullable. Only WithRicaviHidden
        // produces null.
        decimal ricaviPrevisti = ProgettiCols.Round2(ProgettiCols.Dec(r, "RICAVI_PREVISTI"));
        // Planned total equals work hours plus interface hours, for example 10 + 2.5 = 12.5.
        // OrePrevRim then subtracts ORE_CONSENTIVATE: 12.5 − 4 = 8.5, and the result is not
        // clamped, so it can go negative.
        decimal orePrevTot = oreLavoroPrev + oreInterf;
        // Counter columns such as INTERFACCE become true when nonzero. CostiTot =
        // Round2(costoOrario × oreLavoroPrev) + altriCosti + costiOreInterf, for example 30 × 10 +
        // 50 + 75 = 425. CostiRim and RicaviRim subtract COSTO_CONS and RIC_EFF from their totals.
        return new ProgettoFase(
            Cols.IntOr(r, "ID_FASE", 0), Cols.Integer(r, "ID_FASE_PADRE"),
            FaseLabel.Compose(Cols.Str(r, "COD_FASE"), Cols.Integer(r, "SEQUENZA"), Cols.Str(r, "DESCRIZIONE_TIPO_FASE"), Cols.Str(r, "DESCR_FASE"), isDefault),
            isDefault, Cols.Integer(r, "ID_TIPO_FASE"), Cols.Str(r, "DESCRIZIONE_TIPO_FASE"), Cols.Integer(r, "ID_RESPONSABILE"), Cols.Str(r, "DESCR_DIPENDENTE"), Cols.Str(r, "DESCR_FASE"),
            Cols.IntOr(r, "PERC_AVANZAMENTO", 0), Cols.IsY(r, "AVANZAMENTO_MANUALE"), Cols.IsY(r, "NOTIFICA"), Cols.IsY(r, "VISUALIZZA_GANTT"), Cols.IsY(r, "SOSPESA"), ProgettiCols.NormalizeRiesame(Cols.Str(r, "RIESAME")), ProgettiCols.IsLate(dataFine, dataFinePrev),
            Cols.IntOr(r, "INTERFACCE", 0) != 0, Cols.IntOr(r, "EVENTI", 0) != 0, Cols.IntOr(r, "ATTIVITA", 0) != 0, Cols.IntOr(r, "COSTI", 0) != 0, Cols.IntOr(r, "RICAVI", 0) != 0,
            IsoDateTime.FromDbValue(r.TryGetValue("DATA_INIZIO_PREV", out var rawInizioPrev) ? rawInizioPrev : null),
            IsoDateTime.FromDbValue(r.TryGetValue("DATA_FINE_PREV", out var rawFinePrev) ? rawFinePrev : null),
            IsoDateTime.FromDbValue(r.TryGetValue("DATA_INIZIO", out var rawInizio) ? rawInizio : null),
            IsoDateTime.FromDbValue(r.TryGetValue("DATA_FINE", out var rawFine) ? rawFine : null),
            ProgettiCols.IsoWeek(dataInizioPrev), ProgettiCols.IsoWeek(dataFinePrev), ProgettiCols.IsoWeek(dataInizio), ProgettiCols.IsoWeek(dataFine),
            oreInterf, costiOreInterf, oreLavoroPrev, costoOrario, altriCosti, ricaviPrevisti,
            orePrevTot, orePrevTot - ProgettiCols.Round2(ProgettiCols.Dec(r, "ORE_CONSENTIVATE")),
            ProgettiCols.Round2(costoOrario * oreLavoroPrev) + altriCosti + costiOreInterf,
            ProgettiCols.Round2(costoOrario * oreLavoroPrev) + altriCosti + costiOreInterf - ProgettiCols.Round2(ProgettiCols.Dec(r, "COSTO_CONS")),
            ricaviPrevisti - ProgettiCols.Round2(ProgettiCols.Dec(r, "RIC_EFF")));
    }
}
