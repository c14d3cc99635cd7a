/*
 * Holds one row of the model listing as an immutable record, filled from a dictionary keyed by
 * database column names.
 */
using Syrilio.Common;

namespace Syrilio.Evento;

/// <summary>
/// Riga dell'elenco modelli (Gestione Eventi step 1): elenco e dettaglio
/// condividono questo record.
/// </summary>
public sealed record ModelloSummary(
    int Id, string? Descr, string? Titolo, string? WorkflowType, bool Attivo,
    string? DescrClasse, string? DescrAmbito, string? DescrTipologia, bool LinkConfigurato)
{
    /// <summary>
    /// Reads each column by its exact key; ATTIVO and LINK_CONFIGURATO become booleans through
    /// Cols.IsY, and the id comes from Cols.IntOr.
    /// </summary>
    public static ModelloSummary FromRow(IDictionary<string, object?> r)
        => new(Cols.IntOr(r, "ID_TEMPLATE_EVENTO"), Cols.Str(r, "DESCR_TEMPLATE"),
            Cols.Str(r, "DESCR_TITOLO"), Cols.Str(r, "WORKFLOW_TYPE"),
            Cols.IsY(r, "ATTIVO"), Cols.Str(r, "DESCR_CLASSE"), Cols.Str(r, "DESCR_AMBITO"),
            Cols.Str(r, "DESCR_TIPOLOGIA"), Cols.IsY(r, "LINK_CONFIGURATO"));
}
