/*
 * Immutable records carrying document archive data: property and tag results, tag lookups and save
 * input, and linked-document rows with their add input.
 */
using System.Text.Json.Serialization;

namespace Syrilio.Documenti.Archivio;

public sealed record DocProprietaResult(
	DocProprietaStatus Status,
	string? DuplicateFolder = null)
{
	/// <summary>
	/// Version can only be set at creation and is left out of System.Text.Json output, so code can
	/// read it but serialized payloads never include it.
	/// </summary>
	[JsonIgnore]
	public string? Version { get; init; }
}

public sealed record DocTag(string Gruppo, string? Descr, int IdTipoTag);

public sealed record DocTagLookup(int Id, string Gruppo, string Descr, bool Assegnato);

public sealed record DocTagSaveInput(List<int>? IdTipiTag);

public sealed record DocTagResult(DocTagStatus Status)
{
	[JsonIgnore]
	public string? Version { get; init; }
}

public sealed record DocCollegato(
	int IdDocumento,
	string Codice,
	string? Descrizione,
	string Stato,
	int? NroRevisione,
	DateTime? DataApprovazione,
	string? Estensione,
	string Verso,
	int IdCartella,
	string? Note);

public sealed record DocCollegatoAddInput(List<int>? IdDocumenti, string? Note);
