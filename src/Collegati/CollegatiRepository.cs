using System.Data;
using System.Data.Common;
using Dapper;
using Microsoft.Data.SqlClient;
using Syrilio.Common;
using Syrilio.Common.Visibility;
using Syrilio.Config;
using Syrilio.Documenti;

namespace Syrilio.Collegati;

/// <summary>
/// Links (collegamenti) between a module item and a document, for any module.
///
/// A link may be pinned to an exact <c>ID_REVISIONE</c>: the row then keeps showing
/// exactly that revision. An unpinned link shows the document's current valid revision.
///
/// Visibility: a user sees every document attached to an item they can read (no
/// per-document filter on the linked set), but <b>adding</b> a candidate still honours
/// the normal document read filter.
/// </summary>
public class CollegatiRepository
{
    private readonly IDbConnectionFactory _db;
    public CollegatiRepository(IDbConnectionFactory db) => _db = db;

    /// <summary>Documents linked to an item, each resolved to its effective revision.</summary>
    public List<DocCollegatoRow> ForModule(CollegatiModuleConfig m, int itemId)
    {
        var sql = $@"
            SELECT g.ID_DOCUMENTO, v.ID_CARTELLA, g.NOTE,
                   v.COD_DOCUMENTO, v.DESCR_DOCUMENTO, v.DESCR_TIPO_DOCUMENTO, v.STATO_DOC,
                   ISNULL(rev.NRO_REVISIONE, v.NRO_REVISIONE)         AS NRO_REVISIONE,
                   ISNULL(rev.ID_REVISIONE, v.ID_REVISIONE)           AS ID_REVISIONE,
                   ISNULL(rev.DATA_APPROVAZIONE, v.DATA_APPROVAZIONE)  AS DATA_APPROVAZIONE,
                   ISNULL(rev.ESTENSIONE_FILE, v.ESTENSIONE_FILE)      AS ESTENSIONE_FILE,
                   ISNULL(du.DESCR_UBICAZIONE, v.DESCR_UBICAZIONE)     AS DESCR_UBICAZIONE,
                   CAST(ISNULL(rev.NOTE, v.NOTE_REV) AS NVARCHAR(MAX)) AS NOTE_REV,
                   CASE WHEN g.ID_REVISIONE IS NOT NULL THEN 'Y' ELSE 'N' END AS REV_LOCKED,
                   ISNULL(lf.FILE_SIZE, vf.FILE_SIZE)                 AS FILE_SIZE
            FROM {m.LinkTable} g
              INNER JOIN V_DOC_REVISIONI_VALIDE v ON v.ID_DOCUMENTO = g.ID_DOCUMENTO
              LEFT JOIN DOC_REVISIONI rev ON rev.ID_REVISIONE = g.ID_REVISIONE
              LEFT JOIN DOC_FILES vf ON vf.ID_DOC_FILE = v.ID_FILE
              LEFT JOIN DOC_FILES lf ON lf.ID_DOC_FILE = rev.ID_DOC_FILE
              LEFT JOIN DOC_UBICAZIONI du ON du.ID_UBICAZIONE = rev.ID_UBICAZIONE
            WHERE g.{m.FkColumn} = @itemId
            ORDER BY v.COD_DOCUMENTO, v.DESCR_DOCUMENTO";

        using var cn = _db.Create();
        return cn.Query(sql, new { itemId }).Select(r => DocCollegatoRow.FromRow(DapperExtensions.AsDict((IDictionary<string, object?>)r))).ToList();
    }

    /// <summary>Search documents that could be attached to this item: filtered by the
    /// caller's document visibility, excluding documents already linked.</summary>
    public List<DocCandidate> Candidates(CollegatiModuleConfig m, int itemId, string? q, VisibilityContext ctx)
    {
        var qq = (q ?? string.Empty).Trim();
        var like = $"%{qq}%";
        var sql = $@"
            SELECT TOP 100 v.ID_DOCUMENTO, v.COD_DOCUMENTO, v.DESCR_DOCUMENTO, v.DESCR_TIPO_DOCUMENTO, v.DESCR_CARTELLA
            FROM V_DOC_REVISIONI_VALIDE v
            WHERE v.ID_DOCUMENTO NOT IN (SELECT ID_DOCUMENTO FROM {m.LinkTable} WHERE {m.FkColumn} = @itemId)
              AND v.STATO_DOC <> 'O'   -- exclude obsolete documents from the add picker (STATO 'A'=active, 'O'=obsolete)
              AND (@q = '' OR v.COD_DOCUMENTO LIKE @like OR v.DESCR_DOCUMENTO LIKE @like)
              {ModuleVisibility.AndWhere(ModuleVisibility.KordDocumenti, "v", ctx)}
            ORDER BY v.DESCR_DOCUMENTO";

        using var cn = _db.Create();
        return cn.Query(sql, ctx.ParametersWith(new { itemId, q = qq, like })).Select(r => { var d = DapperExtensions.AsDict((IDictionary<string, object?>)r); return new DocCandidate(Cols.IntOr(d, "ID_DOCUMENTO"), Cols.Str(d, "COD_DOCUMENTO")?.Trim(), Cols.Str(d, "DESCR_DOCUMENTO"), Cols.Str(d, "DESCR_TIPO_DOCUMENTO"), Cols.Str(d, "DESCR_CARTELLA")); }).ToList();
    }

    /// <summary>All revisions of a document, for the “blocca su revisione” picker.</summary>
    public List<DocRevisioneItem> Revisions(int idDocumento)
    {
        using var cn = _db.Create();
        return cn.Query(@"SELECT ID_REVISIONE, NRO_REVISIONE, DATA_APPROVAZIONE
                            FROM DOC_REVISIONI WHERE ID_DOCUMENTO = @doc AND NRO_REVISIONE >= 0
                            ORDER BY NRO_REVISIONE DESC", new { doc = idDocumento })
            .Select(r => { var d = DapperExtensions.AsDict((IDictionary<string, object?>)r); return new DocRevisioneItem(Cols.IntOr(d, "ID_REVISIONE"), Cols.IntOr(d, "NRO_REVISIONE"), IsoDateTime.FromDbValue(d.TryGetValue("DATA_APPROVAZIONE", out var approved) ? approved : null)); }).ToList();
    }

    /// <summary>Bytes of the revision pinned by the link (or the effective one when
    /// unpinned). Null when not linked / no file.</summary>
    public DocBlob? Download(CollegatiModuleConfig m, int itemId, int idDocumento)
    {
        using var cn = _db.Create();
        // Honour the ORIGINAL/TAG override over the legacy compressed FILE. For a pinned
        // link the base revision is the pinned ID_REVISIONE; when unpinned the view supplies
        // ID_FILE already resolved, so eff only carries non-null ALT/TAG columns then.
        var row = cn.Query($@"
            SELECT ISNULL(CASE WHEN ISNULL(eff.ID_FILE_ALT, 0) > 0 THEN eff.ID_FILE_ALT
                               WHEN ISNULL(eff.ID_DOC_TAGS, 0) > 0 THEN eff.ID_DOC_TAGS
                               ELSE eff.ID_DOC_FILE END, v.ID_FILE) AS FILE_ID,
                   ISNULL(CASE WHEN ISNULL(eff.ID_FILE_ALT, 0) > 0 THEN eff.ESTENSIONE_FILE_ALT
                               WHEN ISNULL(eff.ID_DOC_TAGS, 0) > 0 THEN eff.ESTENSIONE_FILE_TAG
                               ELSE eff.ESTENSIONE_FILE END, v.ESTENSIONE_FILE) AS EXT,
                   v.DESCR_DOCUMENTO
            FROM {m.LinkTable} g
              INNER JOIN V_DOC_REVISIONI_VALIDE v ON v.ID_DOCUMENTO = g.ID_DOCUMENTO
              LEFT JOIN DOC_REVISIONI eff ON eff.ID_REVISIONE = ISNULL(g.ID_REVISIONE, v.ID_REVISIONE)
            WHERE g.{m.FkColumn} = @itemId AND g.ID_DOCUMENTO = @doc", new { itemId, doc = idDocumento })
            .FirstOrDefault();
        if (row == null) return null;
        var info = (IDictionary<string, object?>)row;
        int? fileId = Cols.Integer(DapperExtensions.AsDict(info), "FILE_ID");
        if (fileId == null) return null;
        var fileRow = cn.Query("SELECT DOCUMENT, IS_COMPRESSED FROM DOC_FILES WHERE ID_DOC_FILE = @id", new { id = fileId.Value })
                  .FirstOrDefault();
        if (fileRow == null) return null;
        var f = (IDictionary<string, object?>)fileRow;
        if (f["DOCUMENT"] is not byte[] bytes) return null;
        var compressed = f.TryGetValue("IS_COMPRESSED", out var compressedValue) ? compressedValue : null;
        var isCompressed = string.Equals(compressed?.ToString()?.Trim(), "Y", StringComparison.OrdinalIgnoreCase);
        if (isCompressed) bytes = DocZip.Unzip(bytes);
        var ext = info.TryGetValue("EXT", out var extValue) ? extValue : null;
        var fileExt = ext?.ToString()?.Trim();
        var descrValue = info.TryGetValue("DESCR_DOCUMENTO", out var descrRaw) ? descrRaw : null;
        var descr = descrValue?.ToString();
        return new DocBlob(bytes, fileExt, descr);
    }

    public bool IsLinked(CollegatiModuleConfig m, int itemId, int idDocumento)
    {
        using var cn = _db.Create();
        return cn.ExecuteScalar<int>($"SELECT COUNT(*) FROM {m.LinkTable} WHERE {m.FkColumn}=@itemId AND ID_DOCUMENTO=@doc",
            new { itemId, doc = idDocumento }) > 0;
    }

    public void AddLink(CollegatiModuleConfig m, int itemId, int idDocumento)
    {
        using var cn = _db.Create();
        cn.Execute($"INSERT INTO {m.LinkTable} ({m.FkColumn}, ID_DOCUMENTO) VALUES (@itemId, @doc)",
            new { itemId, doc = idDocumento });
    }

    public void RemoveLink(CollegatiModuleConfig m, int itemId, int idDocumento)
    {
        using var cn = _db.Create();
        cn.Execute($"DELETE FROM {m.LinkTable} WHERE {m.FkColumn}=@itemId AND ID_DOCUMENTO=@doc",
            new { itemId, doc = idDocumento });
    }

    /// <summary>Pin (or unpin, with null) the revision displayed for a link.</summary>
    public void SetLockedRevision(CollegatiModuleConfig m, int itemId, int idDocumento, int? idRevisione)
    {
        using var cn = _db.Create();
        cn.Execute($"UPDATE {m.LinkTable} SET ID_REVISIONE=@rev WHERE {m.FkColumn}=@itemId AND ID_DOCUMENTO=@doc",
            new { rev = idRevisione, itemId, doc = idDocumento });
    }

    public void SetNote(CollegatiModuleConfig m, int itemId, int idDocumento, string? note)
    {
        using var cn = _db.Create();
        cn.Execute($"UPDATE {m.LinkTable} SET NOTE=@note WHERE {m.FkColumn}=@itemId AND ID_DOCUMENTO=@doc",
            new { note, itemId, doc = idDocumento });
    }

    public bool RevisionBelongsToDocument(int idRevisione, int idDocumento)
    {
        using var cn = _db.Create();
        return cn.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM DOC_REVISIONI WHERE ID_REVISIONE=@rev AND ID_DOCUMENTO=@doc",
            new { rev = idRevisione, doc = idDocumento }) > 0;
    }
}
