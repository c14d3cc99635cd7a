/*
 * Gathers, inside the caller's transaction, the data needed to fill the tags of one document
 * revision. It reads the revision, its document, type, author, approver and company name; then the
 * verifications, the document's revision history, per-role user lists for the folder, and the
 * linked documents. The first query must run first, because its document id and folder id key the
 * later queries; if it finds no row, Load returns null and no other query runs. The results go
 * into a DocTagContext, which is wrapped with the file ids, extension, auto-substitute flag and
 * print logo in DocSubstitutionData.
 */
using Dapper;
using System.Data;

namespace Syrilio.Documenti;

public static class DocSubstitutionLoader
{
    public static DocSubstitutionData? Load(IDbConnection conn, IDbTransaction tx, int idRevisione)
    {
        // Inner joins to the document and its type mean that a revision whose document or type row
        // is missing also yields null. Left joins leave the author or approver null when unset.
        // ISNULL turns missing file ids into 0. The company name comes from the first parameters
        // row.
        var head = conn.QueryFirstOrDefault<HeadRow>(@"
            SELECT DR.NRO_REVISIONE, DR.NOTE, DR.DATA_CREAZIONE, DR.DATA_APPROVAZIONE, DR.DATA_ULTIMA_MOD,
                   DR.ID_DOCUMENTO, DD.ID_CARTELLA, DD.COD_DOCUMENTO, DD.DESCR_DOCUMENTO,
                   DTD.DESCR_TIPO_DOCUMENTO,
                   NUR.DESCR_UTENTE AS REDATTORE, NUA.DESCR_UTENTE AS APPROVATORE,
                   DTD.AUTO_SUBSTITUTE,
                   ISNULL(DR.ID_DOC_FILE,0) AS SOURCE_FILE_ID, DR.ESTENSIONE_FILE AS SOURCE_EXT,
                   ISNULL(DR.ID_DOC_TAGS,0) AS TAG_FILE_ID,
                   (SELECT TOP 1 DESCR_DITTA_1 FROM TAB_PARAMETRI_1) AS DESCR_DITTA
            FROM DOC_REVISIONI DR
              INNER JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO = DR.ID_DOCUMENTO
              INNER JOIN DOC_TIPI_DOCUMENTO DTD ON DTD.ID_TIPO_DOCUMENTO = DD.ID_TIPO_DOCUMENTO
              LEFT JOIN NGT_UTENTI NUR ON NUR.ID_UTENTE = DR.ID_REDATTORE
              LEFT JOIN NGT_UTENTI NUA ON NUA.ID_UTENTE = DR.ID_APPROVATORE
            WHERE DR.ID_REVISIONE = @idRevisione", new { idRevisione }, tx);
        if (head is null) return null;

        // Verifications come newest first, ordered by date.
        var verifiche = conn.Query<VerRow>(@"
            SELECT NU.DESCR_UTENTE AS Verificatore, V.DATA_VERIFICA AS Data
            FROM DOC_VERIFICHE V LEFT JOIN NGT_UTENTI NU ON NU.ID_UTENTE = V.ID_VERIFICATORE
            WHERE V.ID_REVISIONE = @idRevisione ORDER BY V.DATA_VERIFICA DESC",
            new { idRevisione }, tx)
            .Select(v => new DocTagVerifica(v.Verificatore, v.Data)).ToList();

        // History lists every revision of the same document, the current one included, highest
        // number first.
        var hist = conn.Query<HistRow>(@"
            SELECT NRO_REVISIONE AS NroRevisione, DATA_APPROVAZIONE AS DataApprovazione, NOTE
            FROM DOC_REVISIONI WHERE ID_DOCUMENTO = @idDoc ORDER BY NRO_REVISIONE DESC",
            new { idDoc = head.ID_DOCUMENTO }, tx)
            .Select(r => new DocTagRevHistItem(r.NroRevisione, r.DataApprovazione, r.Note)).ToList();

        // Only active users with a permission row on the document's folder are read, sorted by
        // name; BuildRoles turns their flags into lists.
        var roleRows = conn.Query<RoleRow>(@"
            SELECT NU.DESCR_UTENTE, DP.R, DP.L, DP.INS, DP.REV, DP.V, DP.A, DP.D, DP.M
            FROM DOC_PERMESSI DP INNER JOIN NGT_UTENTI NU ON NU.ID_UTENTE = DP.ID_UTENTE
            WHERE DP.ID_CARTELLA = @idCartella AND NU.ATTIVO = 'Y'
            ORDER BY NU.DESCR_UTENTE", new { idCartella = head.ID_CARTELLA }, tx).ToList();
        var ruoli = BuildRoles(roleRows);

        var colls = conn.Query<CollRow>(@"
            SELECT DD.COD_DOCUMENTO AS Cod, DD.DESCR_DOCUMENTO AS Descr
            FROM DOC_COLLEGATI DC INNER JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO = DC.ID_DOCUMENTO
            WHERE DC.ID_DOC = @idDoc ORDER BY DD.COD_DOCUMENTO",
            new { idDoc = head.ID_DOCUMENTO }, tx).ToList();
        // Joins the links into one string with one "code - description" per line: two rows give
        // "A1 - Foo\nB2 - Bar", no rows give an empty string.
        var collegati = string.Join("\n", colls.Select(cc => cc.Cod + " - " + cc.Descr));

        var ctx = new DocTagContext
        {
            NroRevisione = head.NRO_REVISIONE,
            CodDocumento = head.COD_DOCUMENTO, DescrDocumento = head.DESCR_DOCUMENTO,
            TipoDocumento = head.DESCR_TIPO_DOCUMENTO, DescrDitta = head.DESCR_DITTA,
            Note = head.NOTE, DocCollegati = collegati,
            DataInserimento = head.DATA_CREAZIONE, UtenteInserimento = head.REDATTORE,
            DataApprovazione = head.DATA_APPROVAZIONE, UtenteApprovatore = head.APPROVATORE,
            DataUltimaMod = head.DATA_ULTIMA_MOD,
            Verifiche = verifiche, StoricoRevisioni = hist, Ruoli = ruoli,
        };
        // The logo is read in the same transaction as the other queries.
        var (printLogo, printLogoExt) = LoadLogo(conn, tx);
        // A null source extension becomes "", and auto-substitution is on only when the type flag
        // is exactly "Y".
        return new DocSubstitutionData(ctx, head.ID_DOCUMENTO, head.SOURCE_FILE_ID,
            head.SOURCE_EXT ?? "", head.AUTO_SUBSTITUTE == "Y", head.TAG_FILE_ID, printLogo, printLogoExt);
    }

    /// <summary>
    /// Each list holds the names of users whose matching flag is exactly "Y"; any other value, null
    /// included, leaves the user out. A user can appear in several lists, in the query's name
    /// order.
    /// </summary>
    private static DocTagRoleUsers BuildRoles(List<RoleRow> rows)
    {
        return new DocTagRoleUsers
        {
            Modifica      = names(r => r.R),
            Lettura       = names(r => r.L),
            Inserimento   = names(r => r.INS),
            Revisione     = names(r => r.REV),
            Verifica      = names(r => r.V),
            Approvazione  = names(r => r.A),
            Distribuzione = names(r => r.D),
            Admin         = names(r => r.M),
        };

        // Rows with a null or empty name are skipped. The flag-to-list pairing is fixed above: R
        // fills Modifica and M fills Admin, for example.
        List<string> names(Func<RoleRow, string?> flag) =>
            rows.Where(r => flag(r) == "Y" && !string.IsNullOrEmpty(r.DESCR_UTENTE))
                .Select(r => r.DESCR_UTENTE!).ToList();
    }

    /// <summary>
    /// Logo di stampa del documento: TAB_PARAMETRI_1.PRINT_LOGO (+ estensione).
    /// </summary>
    public static (byte[]? Bytes, string? Ext) LoadPrintLogo(IDbConnection conn) =>
        LoadLogo(conn, tx: null);

    /// <summary>
    /// Takes the first parameters row with no ORDER BY and returns (null, null) when the table is
    /// empty. The dynamic row is read as a dictionary, so a missing column or a value of another
    /// type yields null instead of throwing.
    /// </summary>
    private static (byte[]? Bytes, string? Ext) LoadLogo(IDbConnection conn, IDbTransaction? tx)
    {
        var row = conn.QueryFirstOrDefault("SELECT TOP 1 PRINT_LOGO, PRINT_LOGO_EXT FROM TAB_PARAMETRI_1",
            transaction: tx);
        if (row is null) return (null, null);
        var d = (IDictionary<string, object?>)row;
        return (d.TryGetValue("PRINT_LOGO", out var v) ? v as byte[] : null,
                d.TryGetValue("PRINT_LOGO_EXT", out var e) ? e as string : null);
    }

    // --- Dapper row DTOs ---
    private sealed class HeadRow
    {
        public int NRO_REVISIONE { get; set; } public string? NOTE { get; set; }
        public DateTime? DATA_CREAZIONE { get; set; } public DateTime? DATA_APPROVAZIONE { get; set; }
        public DateTime? DATA_ULTIMA_MOD { get; set; }
        public int ID_DOCUMENTO { get; set; } public int ID_CARTELLA { get; set; }
        public string? COD_DOCUMENTO { get; set; } public string? DESCR_DOCUMENTO { get; set; } public string? DESCR_TIPO_DOCUMENTO { get; set; }
        public string? REDATTORE { get; set; } public string? APPROVATORE { get; set; } public string? DESCR_DITTA { get; set; }
        public int SOURCE_FILE_ID { get; set; } public string? SOURCE_EXT { get; set; }
        /// <summary>
        /// Defaults to "N"; Load treats anything other than "Y" as off.
        /// </summary>
        public int TAG_FILE_ID { get; set; } public string? AUTO_SUBSTITUTE { get; set; } = "N";
    }
    private sealed class VerRow { public string? Verificatore { get; set; } public DateTime? Data { get; set; } }
    private sealed class CollRow { public string? Cod { get; set; } public string? Descr { get; set; } }
    private sealed class HistRow { public int NroRevisione { get; set; } public DateTime? DataApprovazione { get; set; } public string? Note { get; set; } }
    private sealed class RoleRow
    {
        public string? DESCR_UTENTE { get; set; }
        public string? R { get; set; } public string? L { get; set; } public string? INS { get; set; }
        public string? REV { get; set; } public string? V { get; set; } public string? A { get; set; }
        public string? D { get; set; } public string? M { get; set; }
    }
}
