/*
 * Maps one query row, given as a column-name-to-value dictionary, into an immutable event summary
 * record built through FromRow.
 */
using Syrilio.Common;

namespace Syrilio.Evento;

/// <summary>
/// As a positional record, two summaries with the same field values compare equal.
/// </summary>
public sealed record EventoSummary(
  int Id, string Nro, string Titolo, string WorkflowType, int StatoId,
  string Stato, string DescrClasse, string DescrAmbito, string DescrTipologia,
  string Responsabile, string AvviatoDa, string PropostoDa, string Gravita,
  string Modello, string UtenteChiusura, string DescrizioneEvento,
  string RiferimentoPrincipale, DateTime? DataEvento, DateTime? DataChiusura,
  double CostoTotale) {

  /// <summary>
  /// Each column is read by name through the Cols helpers in constructor order; when Cols.Dbl
  /// yields null the total cost becomes 0, while both dates stay nullable.
  /// </summary>
  public static EventoSummary FromRow(IDictionary<string, object> r) => new(
      Cols.IntOr(r, "ID_EVENTO"), Cols.Str(r, "NRO_EVENTO"), Cols.Str(r, "DESCR_TITOLO"),
      Cols.Str(r, "WORKFLOW_TYPE"), Cols.IntOr(r, "ID_STATO_EVENTO"), Cols.Str(r, "STATO"),
      Cols.Str(r, "DESCR_CLASSE"), Cols.Str(r, "DESCR_AMBITO"), Cols.Str(r, "DESCR_TIPOLOGIA"),
      Cols.Str(r, "RESPONSABILE"), Cols.Str(r, "AVVIATO_DA"), Cols.Str(r, "PROPOSTO_DA"),
      Cols.Str(r, "DESCR_GRAVITA"), Cols.Str(r, "MODELLO"), Cols.Str(r, "UTENTE_CHIUS"),
      Cols.Str(r, "DESCR_EVENTO_TXT"), Cols.Str(r, "RIFERIMENTO_PRINCIPALE"),
      Cols.Dt(r, "DATA_EVENTO"), Cols.Dt(r, "DATA_CHIUSURA"), Cols.Dbl(r, "COSTO_TOTALE") ?? 0);
}
