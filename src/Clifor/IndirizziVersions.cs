/*
 * Reads the address rows of one account under an update lock and gives each a version token built
 * from a fixed column list. ReadForUpdate must run inside the transaction it is given, so the lock
 * lasts until commit.
 */
using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Clifor;

/// <summary>
/// Versioni delle righe di GCF_ANAGRAFICA_INDIRIZZI per il reconcile della scheda (sincronizzazione
/// concorrente degli indirizzi): il token è calcolato dai valori delle colonne di TokenColumns.
/// </summary>
public static class IndirizziVersions
{
    /// <summary>
    /// The SELECT and the token both come from this list, so any column added here is both read and
    /// versioned.
    /// </summary>
    public static readonly IReadOnlyList<string> TokenColumns = new[]
    {
        "ID_TIPO_INDIRIZZO", "RAGIONE_SOCIALE", "DESCR_INDIRIZZO", "INDIRIZZO", "CAP",
        "COMUNE", "COD_PROVINCIA", "COD_STATO", "TELEFONO", "FAX", "CELLULARE", "E_MAIL", "NOTE",
    };

    public static readonly ReconcileConflictMessages Conflict = new(
        "Un indirizzo è stato eliminato da un altro utente: ricarica la scheda.",
        "Record modificato da un altro utente: ricarica la scheda.");

    /// <summary>
    /// The alias is prepended as is, so it must carry its own dot: "i." gives "i.ID_TIPO_INDIRIZZO,
    /// i.RAGIONE_SOCIALE, …".
    /// </summary>
    public static string SelectList(string alias) =>
        string.Join(", ", TokenColumns.Select(c => alias + c));

    public static string ForUpdateSql() =>
        "SELECT ID_INDIRIZZO, " + SelectList("") +
        " FROM GCF_ANAGRAFICA_INDIRIZZI WITH (UPDLOCK) WHERE ID_CONTO = @idConto";

    public static string Token(IDictionary<string, object> row) => RowVersionToken.Of(row, TokenColumns);

    /// <summary>
    /// The result is keyed by address id, and a repeated id would make ToDictionary throw.
    /// </summary>
    public static Dictionary<int, VersionedRow> ReadForUpdate(IDbConnection conn, IDbTransaction tx, int idConto) =>
        conn.Query(ForUpdateSql(), new { idConto }, tx).Select(r => ((IDictionary<string, object>)r).AsDict())
            .Select(d => new VersionedRow(Cols.IntOr(d, "ID_INDIRIZZO"), Token(d), true, 0))
            .ToDictionary(v => v.Id);
}
