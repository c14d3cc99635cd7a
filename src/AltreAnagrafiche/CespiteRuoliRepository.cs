/*
 * Reads and saves the per-user role flags (V, O, I, A, M) of an asset record in CES_PERMESSI and
 * works out what the calling user may do with them. Access, Ruoli, Editor and Candidati each open
 * their own connection from the injected factory, while the private static readers take a
 * connection and an optional transaction so Save can reuse them. Save runs everything in one
 * transaction: it re-reads access with a row lock, builds the set of users it will accept from the
 * same listing queries, and checks a version token. It then optionally replaces the record's rows
 * with the parent's and runs a stored procedure for each submitted row.
 */
using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.AltreAnagrafiche;

/// <summary>Ruoli di accesso sulle Altre Anagrafiche — CES_PERMESSI e la finestra del documento.</summary>
public class CespiteRuoliRepository
{
    internal const string AccessSql = """

        SELECT CA.ID_CESPITE_PADRE, CA.ISLOCKED,
               CASE WHEN CA.ID_TEMPLATE IS NULL THEN 0 ELSE 1 END AS IS_TEMPLATE,
               CASE WHEN @pers1 = 1 OR ISNULL(CP.A,'N') = 'Y' THEN 1 ELSE 0 END AS CAN_ADMIN,
               CASE WHEN @pers1 = 1 OR ISNULL(CP.V,'N') = 'Y' OR CA.ID_REFERENTE = @idUtente
                         OR EXISTS (SELECT 1 FROM V_UTENTI_DIPENDENTI VUD
                                    WHERE VUD.ID_DIPENDENTE = CA.ID_RESPONSABILE AND VUD.ID_UTENTE = @idUtente)
                    THEN 1 ELSE 0 END AS CAN_SEE
        FROM CES_ANAGRAFICA CA {LOCK}
          LEFT JOIN CES_PERMESSI CP ON CP.ID_CESPITE = CA.ID_CESPITE AND CP.ID_UTENTE = @idUtente
        WHERE CA.ID_CESPITE = @id AND CA.PROF_ID = 0
        """;

    private const string ScopeFilter = """

          AND (@scope = 0 OR NU.ID_UTENTE IN (
                SELECT ER.ID_UTENTE FROM EVA_RUOLI_AMBITO ER WHERE ER.ID_AMBITO IN (
                  SELECT EAE.ID_AMBITO FROM EVA_AMBITI_EVENTO EAE
                    INNER JOIN EVA_RUOLI_AMBITO ERA ON ERA.ID_AMBITO = EAE.ID_AMBITO
                  WHERE ERA.ID_UTENTE = @idUtente AND ERA.VISUALIZZA = 'Y')))
        """;

    private const string RuoliSql = """

        SELECT CP.ID_UTENTE, NU.DESCR_UTENTE, NR.DESCR_REPARTO, NU.ATTIVO, CP.V, CP.O, CP.I, CP.A, CP.M,
               CASE WHEN @scope = 1 THEN dbo.sf_GetAmbitiList(NU.ID_UTENTE) ELSE '' END AS AMBITI
        FROM CES_PERMESSI CP
          INNER JOIN NGT_UTENTI NU ON NU.ID_UTENTE = CP.ID_UTENTE
          LEFT JOIN NGT_REPARTI NR ON NR.ID_REPARTO = NU.ID_REPARTO
        WHERE CP.ID_CESPITE = @id
          AND (@scope = 0 OR NU.ID_UTENTE IN (
                SELECT ER.ID_UTENTE FROM EVA_RUOLI_AMBITO ER WHERE ER.ID_AMBITO IN (
                  SELECT EAE.ID_AMBITO FROM EVA_AMBITI_EVENTO EAE
                    INNER JOIN EVA_RUOLI_AMBITO ERA ON ERA.ID_AMBITO = EAE.ID_AMBITO
                  WHERE ERA.ID_UTENTE = @idUtente AND ERA.VISUALIZZA = 'Y')))
        ORDER BY NR.DESCR_REPARTO, NU.DESCR_UTENTE
        """;

    private const string CandidatiSql = """

        SELECT NU.ID_UTENTE, NU.DESCR_UTENTE, NR.DESCR_REPARTO, NU.ATTIVO,
               CASE WHEN @scope = 1 THEN dbo.sf_GetAmbitiList(NU.ID_UTENTE) ELSE '' END AS AMBITI
        FROM NGT_UTENTI NU
          INNER JOIN NGT_REPARTI NR ON NR.ID_REPARTO = NU.ID_REPARTO
        WHERE NU.ATTIVO = 'Y'
          AND NU.ID_UTENTE NOT IN (SELECT ID_UTENTE FROM CES_PERMESSI WHERE ID_CESPITE = @id)
          AND (@padre IS NULL OR NU.ID_UTENTE IN (SELECT ID_UTENTE FROM CES_PERMESSI WHERE ID_CESPITE = @padre))
          AND (@scope = 0 OR NU.ID_UTENTE IN (
                SELECT ER.ID_UTENTE FROM EVA_RUOLI_AMBITO ER WHERE ER.ID_AMBITO IN (
                  SELECT EAE.ID_AMBITO FROM EVA_AMBITI_EVENTO EAE
                    INNER JOIN EVA_RUOLI_AMBITO ERA ON ERA.ID_AMBITO = EAE.ID_AMBITO
                  WHERE ERA.ID_UTENTE = @idUtente AND ERA.VISUALIZZA = 'Y')))
        ORDER BY NR.DESCR_REPARTO, NU.DESCR_UTENTE
        """;

    /// <summary>
    /// Version query over the record's CES_PERMESSI rows and the listed columns, so a change to any
    /// flag changes the token.
    /// </summary>
    private static readonly string VersionSql = ChildListVersion.Sql(
        "CES_ANAGRAFICA", "ID_CESPITE", "ID_UTENTE, V, O, I, A, M", "CES_PERMESSI");
    private static readonly string CopyVersionSql = VersionSql + "; " +
        ChildListVersion.Sql("CES_ANAGRAFICA", "ID_CESPITE", "ID_UTENTE, V, O, I, A, M", "CES_PERMESSI").Replace("@id", "@padre");
    private readonly IDbConnectionFactory _db;
    public CespiteRuoliRepository(IDbConnectionFactory db) { _db = db; }

    /// <summary>
    /// With a parent the token also covers the parent's rows, which matches the query Save checks
    /// against when copying.
    /// </summary>
    private static string VersionOf(IDbConnection conn, IDbTransaction? tx, int id, int? padre)
        => padre is { } p ? DataVersion.Read(conn, tx, CopyVersionSql, new { id, padre = p })
                          : DataVersion.Read(conn, tx, VersionSql, new { id });

    public virtual CespiteRuoliAccess? Access(int id, int idUtente, bool pers1)
    {
        using var conn = _db.Create();
        return ReadAccess(conn, null, id, idUtente, pers1, false);
    }

    private static CespiteRuoliAccess? ReadAccess(IDbConnection conn, IDbTransaction? tx, int id,
        int idUtente, bool pers1, bool lockRow)
    {
        // The lock is used only inside Save's transaction, where the row stays held until commit
        // so concurrent saves on the same record run one after another.
        var sql = AccessSql.Replace("{LOCK}", lockRow ? "WITH (UPDLOCK, HOLDLOCK)" : "");
        var row = conn.Query(sql, new { id, idUtente, pers1 = pers1 ? 1 : 0 }, tx).FirstOrDefault();
        // A missing record, or one with PROF_ID other than 0, gives null; callers treat that as
        // not found.
        if (row is null) return null;
        var r = DapperExtensions.AsDict((IDictionary<string, object>)row);
        if (Cols.IntOr(r, "IS_TEMPLATE", 0) == 1) return null;   // i template non portano ruoli
        var parentId = Cols.Integer(r, "ID_CESPITE_PADRE");
        // A lock flag counts only on a record without a parent.
        var locked = Cols.IsY(r, "ISLOCKED") && parentId is null;
        var cred = Cols.IntOr(r, "CAN_ADMIN", 0) == 1;
        // CanCopia receives the raw parent id, while ParentId turns 0 or negative values into
        // null.
        return new CespiteRuoliAccess(
            CanSee: Cols.IntOr(r, "CAN_SEE", 0) == 1,
            CanAssegna: AltreAnagrafichePolicy.CanAssegnaRuoli(cred, locked),
            CanCopia: AltreAnagrafichePolicy.CanCopiaRuoli(pers1, parentId),
            ParentId: parentId is > 0 ? parentId : null);
    }

    public virtual List<CespiteRuolo> Ruoli(int id, int idUtente)
    {
        using var conn = _db.Create();
        return ReadRuoli(conn, null, id, idUtente, ScopeVisibilityFlag.Read(conn, null));
    }

    public virtual CespiteRuoliEditor Editor(int id, int? padre, int idUtente, bool canPropagaTutti, out string version)
    {
        using var conn = _db.Create();
        // The version is read before the rows, from the same connection, so the caller sends it
        // back to Save as expectedVersion.
        version = VersionOf(conn, null, id, padre);
        var scope = ScopeVisibilityFlag.Read(conn, null);
        // Sotto-anagrafica: le assegnazioni sono quelle del padre, da leggere con id = padre.
        return new CespiteRuoliEditor(scope, canPropagaTutti, ReadRuoli(conn, null, padre ?? id, idUtente, scope));
    }

    /// <summary>
    /// AMBITI is passed through NullIfBlank, so with scope off it arrives as null rather than ''.
    /// </summary>
    private static List<CespiteRuolo> ReadRuoli(IDbConnection conn, IDbTransaction? tx, int id,
        int idUtente, bool scope)
        => conn.Query(RuoliSql, new { id, idUtente, scope = scope ? 1 : 0 }, tx)
            .Select(x => DapperExtensions.AsDict((IDictionary<string, object>)x)).Select(r => new CespiteRuolo(
            Cols.IntOr(r, "ID_UTENTE", 0), Cols.Str(r, "DESCR_UTENTE"), Cols.Str(r, "DESCR_REPARTO"),
            Cols.IsY(r, "ATTIVO"), Cols.IsY(r, "V"), Cols.IsY(r, "O"), Cols.IsY(r, "M"), Cols.IsY(r, "I"),
            Cols.IsY(r, "A"), NullIfBlank(Cols.Str(r, "AMBITI")))).ToList();

    /// <summary>
    /// The scope flag is read on each call, so listings follow the current setting.
    /// </summary>
    public virtual List<CespiteRuoloCandidato> Candidati(int id, int? parentId, int idUtente)
    {
        using var conn = _db.Create();
        return ReadCandidati(conn, null, id, parentId, idUtente, ScopeVisibilityFlag.Read(conn, null));
    }

    private static List<CespiteRuoloCandidato> ReadCandidati(IDbConnection conn, IDbTransaction? tx, int id,
        int? parentId, int idUtente, bool scope)
        => conn.Query(CandidatiSql, new { id, padre = parentId, idUtente, scope = scope ? 1 : 0 }, tx)
            .Select(x => DapperExtensions.AsDict((IDictionary<string, object>)x))
            .Select(r => new CespiteRuoloCandidato(
                Cols.IntOr(r, "ID_UTENTE", 0), Cols.Str(r, "DESCR_UTENTE"), Cols.Str(r, "DESCR_REPARTO"),
                Cols.IsY(r, "ATTIVO"), NullIfBlank(Cols.Str(r, "AMBITI")))).ToList();

    /// <summary>Salva i ruoli in una transazione con lock di riga: verifica i diritti, gli utenti ammessi
    /// e la versione; con la copia dal padre svuota e ricopia i ruoli del padre, poi applica ogni riga con
    /// sp_UpdatePermessiCespite. Il risultato indica se una riga ha restituito @NOCHANGE = 1.</summary>
    public CespiteRuoliResult Save(int id, CespiteRuoliInput input, int idUtente, bool pers1,
        string? expectedVersion, out string version)
    {
        using var conn = _db.Create();
        // Opened explicitly because a transaction is started on it next.
        conn.Open();
        using var tx = conn.BeginTransaction();
        // Access is re-read inside the transaction rather than trusted from an earlier Access
        // call, so rights and lock reflect the state being written.
        var access = ReadAccess(conn, tx, id, idUtente, pers1, true)
            ?? throw ApiException.NotFound("Altra anagrafica non trovata");
        if (input.CopiaDaPadre ? !access.CanCopia : !access.CanAssegna)
            throw ApiException.Forbidden("Non si dispone dei diritti necessari per assegnare i ruoli");
        // When copying, the parent id comes from the locked access row, not from the input.
        var padre = input.CopiaDaPadre ? access.ParentId!.Value : (int?)null;
        var scope = ScopeVisibilityFlag.Read(conn, tx);
        // Accepted users are the current holders of the source record (the parent when copying).
        // For a plain save, the candidates for this record are added; these are limited to the
        // parent's users when a parent exists.
        var allowed = ReadRuoli(conn, tx, padre ?? id, idUtente, scope).Select(r => r.IdUtente).ToHashSet();
        if (padre is null) allowed.UnionWith(ReadCandidati(conn, tx, id, access.ParentId, idUtente, scope).Select(c => c.IdUtente));
        var righe = input.Righe ?? [];
        // For example, ids [5, 7, 5] give 2 distinct against 3 rows and are rejected. A null list
        // becomes empty and passes.
        if (righe.Select(r => r.IdUtente).Distinct().Count() != righe.Count)
            throw ApiException.Validation("righe", "Lo stesso utente compare più volte");
        if (righe.Any(r => !allowed.Contains(r.IdUtente)))
            throw ApiException.Validation("righe", "Utente non assegnabile a questa anagrafica");
        // Checked after validation but before any write, so a stale token aborts with nothing
        // changed.
        DataVersion.Check(conn, tx, padre is null ? VersionSql : CopyVersionSql, new { id, padre }, expectedVersion,
            "I ruoli sono stati modificati da un altro utente: riaprire la finestra.");
        // The delete and insert run even when righe is empty, so a copy with no rows still
        // replaces the record's rows with the parent's.
        if (padre is not null)
        {
            // Copia dal padre: svuota e ricopia i ruoli del ciclo-padre.
            conn.Execute("DELETE FROM CES_PERMESSI WHERE ID_CESPITE = @id", new { id }, tx);
            conn.Execute("""
                INSERT INTO CES_PERMESSI (ID_UTENTE, ID_CESPITE, V, O, I, A, M)
                SELECT ID_UTENTE, @id, V, O, I, A, M FROM CES_PERMESSI WHERE ID_CESPITE = @padre
                """, new { id, padre }, tx);
        }
        var changed = false;
        foreach (var r in righe)
        {
            var p = new DynamicParameters();
            p.Add("@RECUR", YN(r.Propaga)); p.Add("@ID_CESPITE", id); p.Add("@ID_UTENTE", r.IdUtente);
            p.Add("@V", YN(r.V)); p.Add("@O", YN(r.O)); p.Add("@I", YN(r.I));
            p.Add("@A", YN(r.A)); p.Add("@M", YN(r.M));
            // Starts at 0, so a procedure that leaves it untouched does not set changed.
            p.Add("@NOCHANGE", 0, DbType.Int32, ParameterDirection.InputOutput);
            conn.Execute("sp_UpdatePermessiCespite", p, tx, commandType: CommandType.StoredProcedure);
            if (p.Get<int?>("@NOCHANGE") == 1) changed = true;
        }
        // The returned token is read with VersionSql over the record only, after all writes and
        // before commit.
        version = DataVersion.Read(conn, tx, VersionSql, new { id });
        tx.Commit();
        return new CespiteRuoliResult(changed);
    }

    private static string YN(bool b) => b ? "Y" : "N";
    /// <summary>
    /// Whitespace-only input gives null; otherwise the value is trimmed, so " x " becomes "x".
    /// </summary>
    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
