/*
 * Builds search lists for form pickers by querying the database through Dapper. Destinations reads
 * a reference type's module code and common flag, resolves that module's table and columns, then
 * runs a filtered search over that table. Contacts lists the active contacts of a destination.
 * Interventi lists operations on a destination asset, but only when the reference type and the
 * user's privileges allow it. Each method opens its own connection from the factory, disposes it
 * before returning, and turns rows into dictionaries before mapping them to items.
 */
using Dapper;
using Syrilio.Config;
using Syrilio.Common;
using Syrilio.Common.Visibility;
using Syrilio.Riferimenti.Domain;

namespace Syrilio.Riferimenti;

/// <summary>
/// Cercatori assistiti delle maschere: destinazioni, contatti e interventi.
/// </summary>
public sealed class RiferimentiLookupRepository
{
    /// <summary>
    /// Connection factory; no connection is kept open between calls.
    /// </summary>
    private readonly IDbConnectionFactory _db;
    public RiferimentiLookupRepository(IDbConnectionFactory db) { _db = db; }

    /// <summary>
    /// Returns at most 200 matches ordered by description, or an empty list when the type does not
    /// exist or its module code cannot be resolved.
    /// </summary>
    public IReadOnlyList<LookupItem> Destinations(int typeId, string? q, VisibilityContext ctx)
    {
        using var conn = _db.Create();
        var t = conn.QueryFirstOrDefault(
            "SELECT KORD_APP, RTRIM(ISNULL(IS_COMMON,'N')) AS IS_COMMON FROM EVA_REFERENCE_TYPES WHERE ID_EVA_REFERENCE_TYPES = @typeId",
            new { typeId });
        if (t == null) return new List<LookupItem>();
        var td = DapperExtensions.AsDict((IDictionary<string, object>)t);
        int kordApp = Cols.IntOr(td, "KORD_APP");
        // A missing IS_COMMON counts as 'N', so only an explicit 'Y' (after trimming) marks the
        // type as common.
        bool isCommon = Cols.Str(td, "IS_COMMON") == "Y";
        if (!DestinationModule.TryResolve(kordApp, out var d)) return new List<LookupItem>();

        // An empty or blank query matches every row, while " pump " becomes "%pump%", a contains
        // match on the description expression.
        string pat = string.IsNullOrWhiteSpace(q) ? "%" : $"%{q!.Trim()}%";
        // Common types, and modules without a type column, skip the restriction to the module
        // types linked to this reference type.
        string typeScope = (!isCommon && d.TipoCol != null)
            ? $" AND {d.TipoCol} IN (SELECT ID_TIPO FROM EVA_REF_MODULE_TYPE WHERE ID_EVA_REFERENCE_TYPES = @typeId)" : "";
        // Picker: limiti anagrafiche (PickerScope) e visibilità del modulo.
        var pickerScope = PickerScope.AndWhere(kordApp, d.Table);
        var visWhere = ModuleVisibility.AndWhere(kordApp, d.Table, ctx);
        // Table and column names come from the resolved module descriptor and are interpolated
        // into the SQL, while the search text, type id and visibility context values are passed as
        // parameters.
        var rows = conn.Query($@"SELECT TOP 200 {d.IdCol} AS ID, {d.DescrExpr} AS DESCR
               FROM {d.Table}
               WHERE {d.DescrExpr} LIKE @like{typeScope}{pickerScope}{visWhere}
               ORDER BY DESCR", ctx.ParametersWith(new { like = pat, typeId })).Select(r => DapperExtensions.AsDict((IDictionary<string, object>)r));
        return rows.Select(d => new LookupItem(Cols.IntOr(d, "ID"), Cols.Str(d, "DESCR") ?? "")).ToList();
    }

    /// <summary>
    /// Lists only the active contacts of the account, sorted by surname then name; the trim removes
    /// the stray space left when either name part is null.
    /// </summary>
    public IReadOnlyList<ContactItem> Contacts(int destinationId)
    {
        using var conn = _db.Create();
        var rows = conn.Query(@"
            SELECT ID_CONTATTO,
                   LTRIM(RTRIM(ISNULL(COGNOME,'') + ' ' + ISNULL(NOME,''))) AS DESCR,
                   ATTIVO
            FROM GCF_CONTATTI
            WHERE ID_CONTO = @destinationId AND ATTIVO = 'Y'
            ORDER BY COGNOME, NOME", new { destinationId }).Select(r => DapperExtensions.AsDict((IDictionary<string, object>)r));
        return rows.Select(d => new ContactItem(Cols.IntOr(d, "ID_CONTATTO"), Cols.Str(d, "DESCR") ?? "", Cols.IsY(d, "ATTIVO"))).ToList();
    }

    public IReadOnlyList<LookupItem> Interventi(int typeId, int destinationId, VisibilityContext ctx)
    {
        // The admin flag is passed as 1 or 2, so the "1 = @amministratore" test holds only for
        // admins. Results come newest first, dated by the first non-null of closing date, actual
        // start, planned date or base date, with the id breaking ties.
        using var conn = _db.Create();
        // Modulo 22 e relazionabile solo se interventi abilitati e target senza modulo(>2) ammesso
        // dal tipo riferimento; privilegio (permessi/resp/referente/admin).
        var rows = conn.Query(@"
            SELECT MTO.ID_TESTATA_OP AS ID,
                   ISNULL(MTO.DESCR_TITOLO_OPERAZIONE, MPO.DESCR_TITOLO_OPERAZIONE)
                   + CASE WHEN MTO.ID_TIPO_ESITO IS NOT NULL
                          THEN ' (' + ISNULL(MTEO.DESCR_TIPO_ESITO, '') + ')'
                          ELSE '' END AS DESCR
            FROM MAN_TESTATA_OPERAZIONI MTO
            JOIN CES_ANAGRAFICA CA ON CA.ID_CESPITE = MTO.ID_CESPITE
            LEFT JOIN MAN_PRG_OPERAZIONI MPO ON MPO.ID_PROG_OPERAZIONE = MTO.ID_PROG_OPERAZIONE
            LEFT JOIN MAN_TIPI_ESITO_OP MTEO ON MTEO.ID_TIPO_ESITO = MTO.ID_TIPO_ESITO
            LEFT JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = MTO.ID_RESPONSABILE
            LEFT JOIN V_UTENTI_DIPENDENTI VUD2 ON VUD2.ID_DIPENDENTE = CA.ID_RESPONSABILE
            WHERE MTO.ID_CESPITE = @destinationId
              AND EXISTS (SELECT 1 FROM TAB_PARAMETRI_1 WHERE RTRIM(SHOW_DETAIL_IS_ONLY) = 'Y')
              AND EXISTS (SELECT 1 FROM EVA_REFERENCE_TYPES T
                          WHERE T.ID_EVA_REFERENCE_TYPES = @typeId AND T.KORD_APP = 22)
              AND NOT EXISTS (
                  SELECT 1
                  FROM EVA_REF_MODULE_TYPE ERMT
                  JOIN CES_TIPI_CESPITE CTC ON CTC.ID_TIPI_INFRSTR = ERMT.ID_TIPO
                  WHERE ERMT.ID_EVA_REFERENCE_TYPES = @typeId
                    AND CTC.ID_TIPO_CESPITE > 2)
              AND (EXISTS (SELECT 1 FROM CES_PERMESSI CP
                           WHERE CP.ID_CESPITE = CA.ID_CESPITE AND CP.ID_UTENTE = @idUtente
                             AND CP.V = 'Y' AND CP.I = 'Y')
                   OR 1 = @amministratore
                   OR CA.ID_REFERENTE = @idUtente
                   OR VUD2.ID_UTENTE = @idUtente
                   OR MTO.ID_UTENTE_RESPONSABILE = @idUtente
                   OR VUD.ID_UTENTE = @idUtente)
            ORDER BY ISNULL(MTO.DATA_CHIUSURA,
                            ISNULL(MTO.DATA_INIZIO_EFFETTIVO,
                                   ISNULL(MTO.DATA_PREVISTA, MTO.DATA))) DESC,
                     MTO.ID_TESTATA_OP DESC",
            new { typeId, destinationId, idUtente = ctx.IdUtente, amministratore = ctx.CespitiAdmin ? 1 : 2 })
            .Select(r => DapperExtensions.AsDict((IDictionary<string, object>)r));
        // Row order from the query is kept, and a null description becomes an empty string.
        return rows.Select(d => new LookupItem(Cols.IntOr(d, "ID"), Cols.Str(d, "DESCR") ?? "")).ToList();
    }
}
