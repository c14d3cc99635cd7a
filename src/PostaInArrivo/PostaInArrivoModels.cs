/*
 * Immutable records for archiving chosen parts of incoming IMAP mail into a destination, and for
 * the per-part outcomes and hook targets sent back.
 */
namespace Syrilio.PostaInArrivo;

/// <summary>Destinazione di archiviazione: Tipo = "modulo" (record di un modulo dinamico) o "documenti" (doc.Documenti).</summary>
public sealed record PostaDestinazione(string Tipo, int? Kord, int? RecordId, int? IdCartella)
{
    /// <summary>
    /// Constants to compare against Tipo; the record itself does not check that Tipo holds one of
    /// these values.
    /// </summary>
    public const string Modulo = "modulo";
    public const string Documenti = "documenti";
}

/// <summary>Le parti confermate dall'utente (uid IMAP dell'anteprima).</summary>
public sealed record PostaParteScelta(uint Uid, int Indice, string? Descrizione,
                                      string? Gruppo, string? Codice, string? Titolo, string? Note,
                                      string? NoteRevisione, int? IdTipoDocumento);

/// <summary>
/// UidValidity goes with the uids in Parti, because IMAP uids identify messages only within a
/// single UidValidity.
/// </summary>
public sealed record PostaArchiviaRequest(uint UidValidity, PostaDestinazione Destinazione, IReadOnlyList<PostaParteScelta> Parti);

public sealed record PostaEsitoParte(uint Uid, int Indice, string Nome, bool Ok, string? Errore, int? IdDocumento);

public sealed record PostaHookTarget(int Kord, int RecordId);

public sealed record PostaArchiviaDto(IReadOnlyList<PostaEsitoParte> Esiti, IReadOnlyList<PostaHookTarget> Hook);
