/*
 * Turns one database row, given as a column-name dictionary, into an immutable project activity
 * record. Helper calls read each field by column name. The amount is computed from hours and
 * hourly cost rather than read from the row. The phase label is built from several phase columns.
 */
namespace Syrilio.Progetti;

/// <summary>
/// Single activity row under a project's "Attività" tab.
/// Each activity has a type, a date, a worker (DIPENDENTE), a fase and a
/// duration expressed in hours.
/// </summary>
public sealed record ProgettoAttivita(
    int IdAttivita,
    int IdTipoAttivita,
    string DescrTipoAttivita,
    string DescrAttivita,
    string DataAttivita,
    decimal Ore,
    decimal CostoOrario,
    decimal Importo,
    int IdDipendente,
    string DescrDipendente,
    int IdFase,
    string FaseLabel,
    double? OraInizio,
    double? OraFine,
    bool Programmata,
    bool BloccoOre,
    string InsertUtenteDate,
    string ModificaUtenteDate)
{
    /// <summary>
    /// FromRow never sets this, so it stays null unless a caller supplies it with an object
    /// initializer or a with expression.
    /// </summary>
    public string? Version { get; init; }

    public static ProgettoAttivita FromRow(IDictionary<string, object?> r)
    {
        // True when Common.Cols.Integer yields no value for ID_TIPO_FASE; passed as the last
        // argument to FaseLabel.Compose.
        bool isFase = !Common.Cols.Integer(r, "ID_TIPO_FASE").HasValue;
        // Hours and cost are read once into locals so that Importo is their product; for example,
        // 2.5 hours at 40 gives 100.
        decimal ore = ProgettiCols.Dec(r, "ORE");
        decimal costo = ProgettiCols.Dec(r, "COSTO_ORARIO");
        // A missing DATA_ATTIVITA key passes null to IsoDateTime.FromDbValue instead of throwing.
        return new ProgettoAttivita(
            Common.Cols.IntOr(r, "ID_ATTIVITA"),
            Common.Cols.IntOr(r, "ID_TIPO_ATTIVITA"),
            Common.Cols.Str(r, "DESCR_TIPO_ATTIVITA"),
            Common.Cols.Str(r, "DESCR_ATTIVITA"),
            Common.IsoDateTime.FromDbValue(r.TryGetValue("DATA_ATTIVITA", out var d) ? d : null),
            ore, costo, ore * costo,
            Common.Cols.IntOr(r, "ID_DIPENDENTE"),
            Common.Cols.Str(r, "DESCR_DIPENDENTE"),
            Common.Cols.IntOr(r, "ID_FASE"),
            Syrilio.Progetti.FaseLabel.Compose(
                Common.Cols.Str(r, "COD_FASE"),
                Common.Cols.Integer(r, "SEQUENZA"),
                Common.Cols.Str(r, "DESCRIZIONE_TIPO_FASE"),
                Common.Cols.Str(r, "DESCR_FASE"),
                isFase),
            Common.Cols.Dbl(r, "ORA_INIZIO"),
            Common.Cols.Dbl(r, "ORA_FINE"),
            Common.Cols.IsY(r, "PROGRAMMATA"),
            Common.Cols.IsY(r, "BLOCCO_ORE"),
            Common.Cols.Str(r, "INSERT_UTENTE_DATE"),
            Common.Cols.Str(r, "MODIFICA_UTENTE_DATE"));
    }
}
