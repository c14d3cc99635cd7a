/*
 * Holds one search result as an immutable positional record, built once through its constructor.
 */
namespace Syrilio.Documenti.Archivio;

/// <summary>
/// Record semantics give value equality and a deconstructor; nullable members mark values an item
/// may lack, such as revision number, dates or folder.
/// </summary>
public sealed record DocSearchItem(
    int IdDocumento,
    string Codice,
    string Descrizione,
    string Tipo,
    string Stato,
    int? NroRevisione,
    DateTime? DataApprovazione,
    DateTime? DataValidita,
    string? Estensione,
    bool InModifica,
    bool EstrattoDaMe,
    bool Distribuito,
    bool DistribuitoAMe,
    string? ContenutoSintetico,
    bool Modificabile,
    int IdCartella,
    string? Cartella,
    string? Percorso);
