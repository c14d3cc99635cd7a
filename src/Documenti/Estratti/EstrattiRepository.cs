/*
 * Builds the current user's list of extracted items from up to two queries on one connection.
 * Archive rows are read only when the archive category is allowed. Attachment rows are read only
 * for the allowed origin modules, and each is kept only if it has a positive RecordId and a module
 * key. Archive items still have to go through IsDocumentReadable in the caller.
 */
using Dapper;
using Syrilio.Config;

namespace Syrilio.Documenti.Estratti;

/// <summary>Gli engagement dell'utente sulla copia corrente.</summary>
public class EstrattiRepository(IDbConnectionFactory db)
{
    /// <summary>
    /// Kind tags each item, and Mine() uses it to send only archive rows through
    /// IsDocumentReadable.
    /// </summary>
    public const string KindArchivio = "archivio";
    public const string KindAllegato = "allegato";

    /// <summary>Engagement impegnati dall'utente. <paramref
    /// name="includeArchivio"/>/<paramref name="origini"/> vengono dai
    /// privilegi delle voci di menu; <paramref name="writable"/> sono le
    /// categorie modificabili (Update). Le righe "archivio" vanno
    /// ulteriormente filtrate dai controller con
    /// DocArchivioRepository.IsDocumentReadable (criterio del download).</summary>
    public List<EstrattoItem> ForUser(int userId, bool includeArchivio,
        IReadOnlyCollection<int> origini, IReadOnlySet<int> writable)
    {
        var outList = new List<EstrattoItem>();
        // When neither category is allowed, the empty list returns without opening a connection.
        if (!includeArchivio && origini.Count == 0) return outList;

        // The same connection serves both queries and is disposed when the method returns.
        using var conn = db.Create();

        if (includeArchivio)
        {
            var rows = conn.Query<ArchivioRow>(EstrattiSql.Archivio, new { userId });
            // Archive items always get CanAct true. FileId falls back to 0 when IdDocFile is null,
            // and Mine() then skips the editor-open lease check, which needs FileId > 0.
            outList.AddRange(rows.Select(r => new EstrattoItem(
                Kind: KindArchivio, Id: r.Id, Descrizione: r.Descrizione,
                Estensione: r.Estensione?.Trim(),
                DataEstrazione: r.DataEstrazione,
                OnlyOffice: DocRevisionCheckout.IsOnlyOfficeEdit(r.ComputerName, r.Estensione),
                CanAct: true, // archivio: sempre true
                IdDocumento: r.IdDocumento, IdCartella: r.IdCartella,
                Codice: r.Codice, Cartella: r.Cartella,
                NroRevisione: r.NroRevisione?.Trim(),
                KordApp: null, ModuleKey: null, RecordId: null, RecordLabel: null,
                FileId: r.IdDocFile ?? 0)));
        }

        if (origini.Count > 0)
        {
            var rows = conn.Query<AllegatoRow>(EstrattiSql.Allegati, new { userId, origini });
            // Each row is paired with its ModuleKey once so that the filter and the projection
            // share it. A row with RecordId null or 0, or whose KordApp has no module, is dropped.
            // CanAct is true only if KordApp is in writable, and FileId is the attachment's own
            // Id.
            outList.AddRange(rows
                .Select(r => (r, key: EstrattiSql.ModuleKey(r.KordApp)))
                // Riga senza recordid o origine senza modulo: non prendibile.
                .Where(x => x.r.RecordId is > 0 && x.key is not null)
                .Select(x => new EstrattoItem(
                    Kind: KindAllegato, Id: x.r.Id, Descrizione: x.r.Descrizione,
                    Estensione: x.r.Estensione?.Trim(),
                    DataEstrazione: x.r.DataEstrazione,
                    OnlyOffice: AltriFileCheckout.IsOnlyOffice(x.r.ComputerName),
                    CanAct: writable.Contains(x.r.KordApp),
                    IdDocumento: null, IdCartella: null, Codice: null, Cartella: null,
                    NroRevisione: null,
                    KordApp: x.r.KordApp, ModuleKey: x.key, RecordId: x.r.RecordId,
                    RecordLabel: x.r.RecordLabel, FileId: x.r.Id)));
        }

        // Archive items come before attachments, each group in the order its query returned it.
        return outList;
    }

    /// <summary>
    /// Dapper fills these settable properties by matching column names.
    /// </summary>
    private sealed class ArchivioRow
    {
        public int Id { get; set; }
        public int IdDocumento { get; set; }
        public int IdCartella { get; set; }
        public string? Codice { get; set; }
        public string? Descrizione { get; set; }
        public string? Cartella { get; set; }
        public string? NroRevisione { get; set; }
        public int? IdDocFile { get; set; }
        public string? Estensione { get; set; }
        public DateTime? DataEstrazione { get; set; }
        public string? ComputerName { get; set; }
    }

    private sealed class AllegatoRow
    {
        public int Id { get; set; }
        public int KordApp { get; set; }
        public int? RecordId { get; set; }
        public string? RecordLabel { get; set; }
        public string? Descrizione { get; set; }
        public string? Estensione { get; set; }
        public DateTime? DataEstrazione { get; set; }
        public string? ComputerName { get; set; }
    }
}
