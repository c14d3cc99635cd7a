/*
 * Reads event activity rows (EVA_ATTIVITA) and their question rows (EVA_DOMANDE_EVENTO) and gives
 * each a concurrency token from RowVersionToken.Of over a fixed column list. There are two paths.
 * AttivitaSql/DomandeSql plus ReadAttivita/ReadDomande run standalone queries, with optional
 * update locks, and return VersionedRow entries keyed by row id.
 * AttivitaTokenSelect/DomandaTokenSelect instead add TKN_-aliased columns to another query, and
 * the *TokenOfSelect methods read the token back from those aliases.
 */
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Evento;

/// <summary>
/// Token di concorrenza per-riga delle disposizioni evento (EVA_ATTIVITA / EVA_DOMANDE_EVENTO),
/// calcolato sulle colonne elencate in <see cref="AttivitaTokenColumns"/> e <see cref="DomandaTokenColumns"/>.
/// </summary>
public static class DisposizioniVersions
{
    /// <summary>
    /// The prefix keeps token columns apart from same-named columns of the host query. For example,
    /// AttivitaTokenSelect("a") begins "a.ID_TIPO_ATTIVITA AS TKN_ID_TIPO_ATTIVITA,
    /// a.DESCR_ATTIVITA AS TKN_DESCR_ATTIVITA".
    /// </summary>
    public const string TokenPrefix = "TKN_";

    /// <summary>
    /// This list is passed in order to the token computation, so adding, removing or reordering
    /// columns changes every activity token.
    /// </summary>
    public static readonly IReadOnlyList<string> AttivitaTokenColumns =
    [
        "ID_TIPO_ATTIVITA","DESCR_ATTIVITA","DATA_PREVISTA","ORE","ID_RESP_ATTIVITA","IS_FUNCTION",
        "ORA_PREVISTA","ORARIO_FINE","NOTIFICA","NOTIFY_RESPONSIBLE","NOTIFY_EXECUTOR","NOTIFY_INS_USER",
        "NOTIFY_PER_REFERENCE","NOTIFY_CLIFOR_REFERENCE","NOTIFY_OTHERS","NOTIFY_INADVANCE","NOTIFY_ADVANCE_DAYS",
        "NOTIFY_DELAYS","NOTIFY_DELAYS_DAYS","NOTIFY_DELAYS_CONTINUE","NOTIFY_DELAYS_CONTINUE_DAYS",
        "NOTIFY_ONCLOSE","NOTIFY_ONEXECUTION","DATA_EFFETTIVA","ESITO","ID_STEP",
    ];

    public static readonly IReadOnlyList<string> DomandaTokenColumns =
        ["RIFERIMENTI", "DESCR_DOMANDA", "MANDATORY", "ID_EVA_RESULTS_TYPE", "NOTE", "ID_EVENTO_CHILD"];

    /// <summary>
    /// Prefixed names are built once, in the same order as the base list, so both read paths use
    /// matching column sequences.
    /// </summary>
    private static readonly IReadOnlyList<string> AttivitaPrefixed =
        [.. AttivitaTokenColumns.Select(c => TokenPrefix + c)];

    private static readonly IReadOnlyList<string> DomandaPrefixed =
        [.. DomandaTokenColumns.Select(c => TokenPrefix + c)];

    /// <summary>Select delle colonne token con alias prefissato, da includere in una query esistente.</summary>
    public static string AttivitaTokenSelect(string alias) => PrefixedSelect(alias, AttivitaTokenColumns);

    public static string DomandaTokenSelect(string alias) => PrefixedSelect(alias, DomandaTokenColumns);

    public static string AttivitaTokenOfSelect(IDictionary<string, object?> row) =>
        RowVersionToken.Of(row, AttivitaPrefixed);

    public static string DomandaTokenOfSelect(IDictionary<string, object?> row) =>
        RowVersionToken.Of(row, DomandaPrefixed);

    private static string PrefixedSelect(string alias, IReadOnlyList<string> columns) =>
        string.Join(", ", columns.Select(c => $"{alias}.{c} AS {TokenPrefix}{c}"));

    // ---- Lettura delle righe con token: attività per evento, domande per attività ----

    public static string AttivitaSql(bool forUpdate) =>
        $"SELECT ID_ATTIVITA, NRO_RIGA, {string.Join(", ", AttivitaTokenColumns)} " +
        $"FROM EVA_ATTIVITA{(forUpdate ? " WITH (UPDLOCK)" : "")} WHERE ID_EVENTO = @idEvento";

    /// <summary>
    /// When forUpdate is set, the SQL Server UPDLOCK hint locks the read rows for the duration of
    /// the caller's transaction.
    /// </summary>
    public static string DomandeSql(bool forUpdate) =>
        $"SELECT ID_DOMANDA, NRO_RIGA, {string.Join(", ", DomandaTokenColumns)} " +
        $"FROM EVA_DOMANDE_EVENTO{(forUpdate ? " WITH (UPDLOCK)" : "")} WHERE ID_ATTIVITA = @idAttivita";

    public static string AttivitaToken(IDictionary<string, object?> row) => RowVersionToken.Of(row, AttivitaTokenColumns);

    public static string DomandaToken(IDictionary<string, object?> row) => RowVersionToken.Of(row, DomandaTokenColumns);

    /// <summary>
    /// The third VersionedRow argument is true only when DATA_EFFETTIVA is null. ToDictionary
    /// throws if two rows share an ID_ATTIVITA.
    /// </summary>
    public static Dictionary<int, VersionedRow> ReadAttivita(
        System.Data.IDbConnection conn, System.Data.IDbTransaction? tx, int idEvento, bool forUpdate) =>
        conn.Query(AttivitaSql(forUpdate), new { idEvento }, tx)
            .Select(r => ((IDictionary<string, object?>)r).AsDict())
            .Select(d => new VersionedRow(
                Cols.IntOr(d, "ID_ATTIVITA"), AttivitaToken(d), d.GetValueOrDefault("DATA_EFFETTIVA") is null, Cols.IntOr(d, "NRO_RIGA")))
            .ToDictionary(v => v.Id);

    /// <summary>
    /// Unlike activities, every question row gets true as the third VersionedRow argument.
    /// </summary>
    public static Dictionary<int, VersionedRow> ReadDomande(
        System.Data.IDbConnection conn, System.Data.IDbTransaction? tx, int idAttivita, bool forUpdate) =>
        conn.Query(DomandeSql(forUpdate), new { idAttivita }, tx)
            .Select(r => ((IDictionary<string, object?>)r).AsDict())
            .Select(d => new VersionedRow(Cols.IntOr(d, "ID_DOMANDA"), DomandaToken(d), true, Cols.IntOr(d, "NRO_RIGA")))
            .ToDictionary(v => v.Id);
}
