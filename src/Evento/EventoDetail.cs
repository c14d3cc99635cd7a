/*
 * Holds one event's details as an immutable positional record, built from a database row through
 * FromRow, which reads each column by name with the Cols helpers and passes the values by
 * position. FromRow sets SnapshotHash to null and CanEditRestricted to false, and it leaves
 * CanChiudi and RuoloChiusura at false, so any other values must come through a with expression or
 * an object initializer.
 */
using System.Text.Json.Serialization;
using Syrilio.Common;

namespace Syrilio.Evento;

// Dettaglio evento costruito da una riga del database.
public sealed record EventoDetail(
	int Id,
	string Nro,
	string Titolo,
	string WorkflowType,
	int StatoId,
	string Stato,
	int IdClasse,
	string DescrClasse,
	string DescrAmbito,
	string DescrTipologia,
	string Responsabile,
	string PropostoDa,
	string Gravita,
	string Modello,
	int IdTemplateEvento,
	string ImmessoDa,
	string ChiusoDa,
	DateTime? DataEvento,
	DateTime? DataChiusura,
	DateTime? DataCreazione,
	string DescrEventoHtml,
	string InstructionsHtml,
	double CostoFisso,
	double CostoTotale,
	string SnapshotHash,
	int IdUtenteResp,
	int IdAmbito,
	int IdTipologia,
	int IdDipAvvio,
	bool CanEditRestricted,
	bool ShowRiferimenti,
	bool ShowDatiPersonalizzati,
	bool ShowDisposizioni,
	bool ShowCosti,
	bool ShowDocumenti,
	bool ShowIstruzioni,
	bool ShowPromemoria,
	bool ShowDefinizione,
	bool HideAuditData,
	bool HasCollegamenti,
	bool ShowInfoPubbliche,
	bool AttivitaObbligatorie,
	bool HasDisposizioni,
	bool ReopenForbidden = false)
{
	/// <summary>
	/// Init-only and not assigned by FromRow, so it stays false unless a caller sets it.
	/// </summary>
	public bool CanChiudi { get; init; }

	/// <summary>
	/// System.Text.Json leaves this flag out of serialized output, while CanChiudi is written.
	/// </summary>
	[JsonIgnore]
	public bool RuoloChiusura { get; init; }

	/// <summary>
	/// The arguments are positional, so their order must match the constructor's parameters, and
	/// swapping two same-typed columns would compile but fill the wrong fields. A null cost becomes
	/// 0, so a row with COSTO_FISSO null gives CostoFisso 0.
	/// </summary>
	public static EventoDetail FromRow(IDictionary<string, object> r) => new(
		Cols.IntOr(r, "ID_EVENTO"),
		Cols.Str(r, "NRO_EVENTO"),
		Cols.Str(r, "DESCR_TITOLO"),
		Cols.Str(r, "WORKFLOW_TYPE"),
		Cols.IntOr(r, "ID_STATO_EVENTO"),
		Cols.Str(r, "STATO"),
		Cols.IntOr(r, "ID_CLASSE"),
		Cols.Str(r, "DESCR_CLASSE"),
		Cols.Str(r, "DESCR_AMBITO"),
		Cols.Str(r, "DESCR_TIPOLOGIA"),
		Cols.Str(r, "RESPONSABILE"),
		Cols.Str(r, "PROPOSTO_DA"),
		Cols.Str(r, "DESCR_GRAVITA"),
		Cols.Str(r, "MODELLO"),
		Cols.IntOr(r, "ID_TEMPLATE_EVENTO"),
		Cols.Str(r, "IMMESSO_DA"),
		Cols.Str(r, "CHIUSO_DA"),
		Cols.Dt(r, "DATA_EVENTO"),
		Cols.Dt(r, "DATA_CHIUSURA"),
		Cols.Dt(r, "DATA_CREAZIONE"),
		Cols.Str(r, "DESCR_EVENTO_HTML"),
		Cols.Str(r, "INSTRUCTIONS_HTML"),
		Cols.Dbl(r, "COSTO_FISSO") ?? 0,
		Cols.Dbl(r, "COSTO_TOTALE") ?? 0,
		null,  // SnapshotHash
		Cols.IntOr(r, "ID_UTENTE_RESP"),
		Cols.IntOr(r, "ID_AMBITO"),
		Cols.IntOr(r, "ID_TIPOLOGIA"),
		Cols.IntOr(r, "ID_DIP_AVVIO"),
		false,  // CanEditRestricted
		Cols.IsY(r, "SHOW_RIFERMENTI"),
		Cols.IsY(r, "SHOW_DATTIP"),
		Cols.IsY(r, "SHOW_DISPOSIZIONI"),
		Cols.IsY(r, "SHOW_COSTI"),
		Cols.IsY(r, "SHOW_DOCUMENTI"),
		Cols.IsY(r, "SHOW_ISTRUZIONI"),
		Cols.IsY(r, "SHOW_PROMEMORIA"),
		Cols.IsY(r, "SHOW_DEFINIZIONE"),
		Cols.IsY(r, "HIDE_DATA"),
		Cols.IsY(r, "HAS_COLLEGAMENTI"),
		Cols.IsY(r, "SHOW_INFO_PUBBLICHE"),
		Cols.IsY(r, "ATTIVITA_OBBLIGATORIE"),
		Cols.IsY(r, "HAS_DISPOSIZIONI"),
		Cols.IsY(r, "IMPEDISCI_RIAPERTURA"));
}
