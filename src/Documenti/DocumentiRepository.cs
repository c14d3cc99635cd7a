using Dapper;
using Syrilio.Config;

namespace Syrilio.Documenti;

// C2b: the per-entity "Documenti" panel (DOC_ALTRI_FILE, origine-scoped, generic across
// the GEST.exe modules listed in DocumentiModules).
// Same binary-blob storage model as TabelleQualita, so the blob plumbing (Download/checkout/upload/
// versioning/WordContent/ExtractText) is reused and only the row scoping differs.
public sealed class DocumentiRepository
{
    private readonly IDbConnectionFactory _db;
    public DocumentiRepository(IDbConnectionFactory db) { _db = db; }

    // DOC_PARAMETRI is a single config row (MAX_ALLOWED_SIZE is int, in MB) - the hard single-file
    // cap GEST.exe enforces on every "Scegli file" upload; Documento::SetUploadedFile exceptions with
    // a precise user-facing message when exceeded. 0/missing -> the 50MB default (matches the seed).
    public long MaxAllowedBytes()
    {
        using var con = _db.Create();
        int? mb = con.ExecuteScalar<int?>("SELECT TOP 1 MAX_ALLOWED_SIZE FROM DOC_PARAMETRI");
        // The value is cast to long before multiplying so large limits don't overflow int: 4096 MB
        // gives 4,294,967,296 bytes. Null or 0 gives 50 * 1,048,576 = 52,428,800.
        return (mb is > 0 ? (long)mb.Value : 50) * 1024 * 1024;
    }

    /// <summary>DOC_TIPI_FILE.ESTENSIONE - the lowercase, dot-less extension allow-list (GEST.exe's
    /// own "Documenti online autorizzati" admin entity). The multipart upload handler checks the
    /// actual upload's own extension against this list server-side before accepting a file; the
    /// browser's accept attribute is only a convenience, not a security boundary.</summary>
    public List<string> AllowedUploadExtensions()
    {
        using var con = _db.Create();
        return AllowedUploadExtensions(con, null);
    }

    /// <summary>The same allow-list read on a connection (and transaction) the caller holds.</summary>
    public static List<string> AllowedUploadExtensions(System.Data.IDbConnection con, System.Data.IDbTransaction? tx)
    {
        // Each entry is normalised, so " .PDF " becomes "pdf". Blank or dot-only entries are
        // dropped and duplicates collapsed.
        return con.Query<string>("SELECT ESTENSIONE FROM DOC_TIPI_FILE WHERE ESTENSIONE IS NOT NULL", transaction: tx)
            .Select(e => e.Trim().TrimStart('.').ToLowerInvariant())
            .Where(e => e.Length > 0)
            .Distinct()
            .ToList();
    }

    /// <summary>Every origine's groups share one DOC_COMM_GROUPS pool partitioned by flag.</summary>
    public List<string> GroupsForModule(DocumentiModuleConfig m)
    {
        using var con = _db.Create();
        // GroupFlag is spliced in as a column name. Rows whose description is null or blank after
        // trimming are dropped.
        return con.Query<string>($"SELECT DESCR_GRUPPO FROM DOC_COMM_GROUPS WHERE {m.GroupFlag} = 'Y' ORDER BY SEQUENZA, DESCR_GRUPPO")
            .Select(g => g?.Trim()).Where(g => !string.IsNullOrEmpty(g)).Select(g => g!).ToList();
    }

    /// <summary>
    /// The group label falls back to RAGGRUPPA when the group id has no match, and MODIFICATO_DA
    /// falls back to the creator when no last modifier is set. ID_FILE DESC breaks ties between
    /// equal modification times.
    /// </summary>
    private static string SqlForModule(DocumentiModuleConfig m) => $"""
        SELECT f.ID_FILE, f.ESTENSIONE_FILE, f.DESCRIZIONE,
               COALESCE(dcg.DESCR_GRUPPO, f.RAGGRUPPA) AS RAGGRUPPA, f.DATA_ULTIMA_MOD,
               ISNULL(mu.DESCR_UTENTE, cu.DESCR_UTENTE) AS MODIFICATO_DA,
               f.ID_UTENTE_ESTR, eu.DESCR_UTENTE AS ESTRATTO_DA, ISNULL(f.ID_CREATORE, 0) AS ID_CREATORE,
               f.DATA_CREAZIONE, cu.DESCR_UTENTE AS INSERITO_DA, f.COMPUTER_NAME, f.DATA_ESTRAZIONE, df.FILE_SIZE
        FROM DOC_ALTRI_FILE f
        LEFT JOIN NGT_UTENTI cu ON cu.ID_UTENTE = f.ID_CREATORE
        LEFT JOIN NGT_UTENTI mu ON mu.ID_UTENTE = f.ID_UTENTE_ULT_MOD
        LEFT JOIN NGT_UTENTI eu ON eu.ID_UTENTE = f.ID_UTENTE_ESTR
        LEFT JOIN DOC_COMM_GROUPS dcg ON dcg.ID_DOC_COMM_GROUP = f.ID_DOC_COMM_GROUP
        LEFT JOIN DOC_FILES df ON df.ID_DOC_FILE = f.ID_DOC_FILE
        WHERE f.ID_ORIGINE = @origine AND f.{m.FkColumn} = @recordId
        ORDER BY f.DATA_ULTIMA_MOD DESC, f.ID_FILE DESC
        """;

    // canManageAny from the caller's servizio permissions (App.CanManageAnyFor) - this panel is
    // shared across clifor/personale/privati/funzioni/eventi, each with its own entity ceiling.
    // CanCheckout is fixed true for TQ's Azioni parity (see Documento.cs).
    public List<Documento> ForModule(DocumentiModuleConfig m, int recordId, int currentUserId, bool canManageAny = true)
    {
        using var con = _db.Create();
        // Dapper's dynamic rows implement IDictionary, which FromRow reads by column name.
        return con.Query<dynamic>(SqlForModule(m), new { origine = m.Origine, recordId })
            .Select(r => Documento.FromRow(DapperExtensions.AsDict((IDictionary<string, object?>)r), currentUserId, canManageAny)).ToList();
    }

    // Convenience for ClifordettTriadicDto.Documenti (its C2b render is CLIFOR-only for now).
    public List<Documento> ForClifor(int idConto, int currentUserId) => ForModule(DocumentiModules.Clifor, idConto, currentUserId);

    // Unlike TQ's Download (LEFT JOIN), C1 always joins file_attach to DOC_FILES - so a missed
    // join must NOT silently fall through to a 200-with-empty body; the null return lets the
    // /download endpoint log a precise diagnostic and 404 explicitly.
    public DocBlob? Download(DocumentiModuleConfig m, int recordId, int idFile)
    {
        using var con = _db.Create();
        // With an inner join, a row whose ID_DOC_FILE has no DOC_FILES match yields nothing, so
        // the method returns null. The raw literal ends at "f.", so the appended column forms e.g.
        // "f.ID_CONTO = @recordId".
        var row = con.Query(
            """
            SELECT df.DOCUMENT, df.IS_COMPRESSED, f.ESTENSIONE_FILE, f.DESCRIZIONE
            FROM DOC_ALTRI_FILE f JOIN DOC_FILES df ON df.ID_DOC_FILE = f.ID_DOC_FILE
            WHERE f.ID_FILE = @idFile AND f.ID_ORIGINE = @origine AND f.
            """ + m.FkColumn + " = @recordId",
            new { idFile, origine = m.Origine, recordId })
            .FirstOrDefault() as IDictionary<string, object?>;
        if (row is null) return null;
        if (row["DOCUMENT"] is not byte[] stored) return null;
        var isComp = (row.TryGetValue("IS_COMPRESSED", out var c) ? c : null)?.ToString()?.Trim();
        // Only a trimmed "Y" or "y" flag unzips; any other value returns the stored bytes
        // unchanged.
        if (isComp is "Y" or "y") stored = DocZip.Unzip(stored);
        var ext = (row.TryGetValue("ESTENSIONE_FILE", out var e) ? e : null)?.ToString()?.Trim();
        return new DocBlob(stored, ext, (row.TryGetValue("DESCRIZIONE", out var d) ? d : null)?.ToString());
    }

    // OnlyOffice working-copy ops (checkout/save/checkin/download-for-edit), 1:1 with TQ's
    // TabelleQualitaRepository equivalents but the FK/origine scoping differ per module.
    public AltriFileOnlyOfficeInfo? GetOnlyOfficeFile(DocumentiModuleConfig m, int recordId, int idFile, int userId)
    {
        using var con = _db.Create();
        var row = con.QueryFirstOrDefault<AltriFileOnlyOfficeRow>(
            "SELECT f.ID_DOC_FILE AS IdDocFile, f.ESTENSIONE_FILE AS Ext, f.DESCRIZIONE AS Descr, " +
            "       ISNULL(df.FILE_SIZE, 0) AS Size, ISNULL(f.ID_UTENTE_ESTR, 0) AS IdUtenteEstr, ISNULL(f.ID_CREATORE, 0) AS IdCreatore " +
            "FROM DOC_ALTRI_FILE f LEFT JOIN DOC_FILES df ON df.ID_DOC_FILE = f.ID_DOC_FILE " +
            "WHERE f.ID_FILE = @idFile AND f.ID_ORIGINE = @origine AND f." + m.FkColumn + " = @recordId",
            new { idFile, origine = m.Origine, recordId });
        if (row is null) return null;
        var ext = (row.Ext ?? "").Trim();
        // An empty title falls back to "documento" plus the id ("documento42" for file 42) before
        // the extension is ensured. An unlocked row reads ID_UTENTE_ESTR as 0.
        return new AltriFileOnlyOfficeInfo(row.IdDocFile, ext, DocFileNaming.EnsureExtension(string.IsNullOrWhiteSpace(row.Descr) ? "documento" + idFile : row.Descr, ext),
            row.Size, row.IdUtenteEstr == userId, row.IdCreatore);
    }

    public bool AcquireCheckout(int idFile, int userId) {
        using var con = _db.Create();
        // The IS NULL guard makes this a single test-and-set. It returns false when anyone, the
        // caller included, already holds the lock, or when the row is missing.
        return con.Execute(
            "UPDATE DOC_ALTRI_FILE SET ID_UTENTE_ESTR = @userId, DATA_ESTRAZIONE = GETDATE(), COMPUTER_NAME = 'web-oo', CHECKEDOUTFILE = 'D' "
          + "WHERE ID_FILE = @idFile AND ID_UTENTE_ESTR IS NULL", new { idFile, userId }) > 0;
    }

    public int SaveCheckedOutBlob(int idFile, string ext, byte[] bytes, int userId) {
        using var con = _db.Create();
        var zip = DocZip.Zip(bytes, idFile, ext);
        // Writes only while the caller holds the checkout and returns 0 otherwise. FILE_SIZE
        // records the uncompressed length.
        return con.Execute(
            "UPDATE df SET DOCUMENT = @zip, FILE_SIZE = @size, IS_COMPRESSED = 'Y' "
          + "FROM DOC_FILES df WHERE df.ID_DOC_FILE = @idFile "
          + "AND EXISTS (SELECT 1 FROM DOC_ALTRI_FILE f WHERE f.ID_FILE = @idFile AND f.ID_UTENTE_ESTR = @userId)",
            new { zip, size = bytes.Length, idFile, userId });
    }

    public void ReplaceBlob(int idFile, byte[] bytes, string newExtWithDot) {
        // Blob and extension change in one transaction: if either update throws, nothing is
        // committed and disposal rolls both back.
        using var con = _db.Create(); con.Open(); using var tx = con.BeginTransaction();
        var zip = DocZip.Zip(bytes, idFile, newExtWithDot);
        con.Execute("UPDATE DOC_FILES SET DOCUMENT = @zip, FILE_SIZE = @size, IS_COMPRESSED = 'Y' WHERE ID_DOC_FILE = @idFile",
            new { zip, size = bytes.Length, idFile }, tx);
        con.Execute("UPDATE DOC_ALTRI_FILE SET ESTENSIONE_FILE = @ext WHERE ID_FILE = @idFile",
            new { ext = newExtWithDot, idFile }, tx);
        tx.Commit();
    }

    // Variant of ReleaseCheckout keyed directly by the DOC_ALTRI_FILE row id rather than
    // (ID_DOC_FILE, userId): there can be several OnlyOffice-flow rows stamped to the same
    // physical blob (each gets its own browser tab / entry when clicked), so a per-blob key
    // cannot unambiguously release just the one the user actually saved/downloaded.
    public int ReleaseCheckoutById(int idFile, int userId) {
        using var con = _db.Create();
        // Only the lock holder can release, and releasing also stamps them as last modifier.
        // Returns 0 when the caller holds no lock on that row.
        return con.Execute(
            "UPDATE DOC_ALTRI_FILE SET ID_UTENTE_ESTR = NULL, DATA_ESTRAZIONE = NULL, COMPUTER_NAME = NULL, CHECKEDOUTFILE = NULL, "
          + "ID_UTENTE_ULT_MOD = @userId, DATA_ULTIMA_MOD = GETDATE() "
          + "WHERE ID_FILE = @idFile AND ID_UTENTE_ESTR = @userId", new { idFile, userId });
    }

    private sealed class AltriFileOnlyOfficeRow { public int IdDocFile { get; set; } public string? Ext { get; set; } public string? Descr { get; set; } public long Size { get; set; } public int IdUtenteEstr { get; set; } public int IdCreatore { get; set; } }
}
