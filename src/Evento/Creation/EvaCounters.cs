/*
 * Hands out sequential event numbers from EVA_COUNTERS and can take back the last one issued. Next
 * increments the counter row for the class, plus the scope or type when the code option asks for
 * it and the year when required. If no row exists, it inserts one at 1 under a locked existence
 * check and falls back to incrementing if another transaction inserted it first. TryRewindLast
 * reads the event and its class options under lock, and decrements only if one counter row
 * matches, the event's number suffix equals the counter, and no later event shares the key.
 */
using System.Data;
using System.Globalization;
using Dapper;

namespace Syrilio.Evento.Creation;

/// <summary>
///     Distribuzione del numero evento da EVA_COUNTERS: progressivo per
///     (classe, ambito?, tipologia?, anno?), riga creata a 1 se assente.
/// </summary>
public static class EvaCounters
{
    private sealed class EventCounterContext
    {
        public int ID_CLASSE { get; init; }
        public int? ID_AMBITO { get; init; }
        public int? ID_TIPOLOGIA { get; init; }
        public DateTime DATA_EVENTO { get; init; }
        public string? NRO_EVENTO { get; init; }
        public string? OPZIONI_CODICE { get; init; }
        public string? COD_ANNO { get; init; }
    }

    private sealed class CounterRow
    {
        public int ID_COUNTER { get; init; }
        public int COUNTER { get; init; }
    }

    public static int Next(IDbConnection conn, IDbTransaction? tx, int idClasse, string opzioniCodice,
        bool codAnno, int? idAmbito, int? idTipologia, int anno)
    {
        // Only option "A" keys the counter by scope; otherwise only rows with a null or zero scope
        // match, so any idAmbito passed in is ignored.
        var ambitoFilter = opzioniCodice == "A" ? "ID_AMBITO = @idAmbito" : "(ID_AMBITO IS NULL OR ID_AMBITO = 0)";
        var tipoFilter = opzioniCodice == "T" ? "ID_TIPOLOGIA = @idTipologia" : "(ID_TIPOLOGIA IS NULL OR ID_TIPOLOGIA = 0)";
        // Without codAnno the year is not part of the key, so one row serves every year.
        var annoFilter = codAnno ? " AND ANNO = @anno" : "";
        // OUTPUT returns the incremented value, or null when no row matched.
        var updated = conn.ExecuteScalar<int?>(
            $"UPDATE EVA_COUNTERS SET COUNTER = COUNTER + 1 OUTPUT inserted.COUNTER " +
            $"WHERE ID_CLASSE = @idClasse AND {ambitoFilter} AND {tipoFilter}{annoFilter}",
            new { idClasse, idAmbito, idTipologia, anno }, tx);
        // No matching row means this is the first number for the key; the insert below creates it
        // at 1 only if no row exists yet, otherwise the existing row is incremented.
        if (updated.HasValue) return updated.Value;

        // Only the dimension selected by the option is stored, and the others become NULL, which
        // the filters match. UPDLOCK with HOLDLOCK makes a concurrent insert for the same key wait
        // on this check.
        var inserted = conn.Execute(
            $"INSERT INTO EVA_COUNTERS (ID_CLASSE, ID_AMBITO, ID_TIPOLOGIA, COUNTER, ANNO) SELECT @idClasse, @a, @t, 1, @anno " +
            $"WHERE NOT EXISTS (SELECT 1 FROM EVA_COUNTERS WITH (UPDLOCK, HOLDLOCK) " +
            $"WHERE ID_CLASSE = @idClasse AND {ambitoFilter} AND {tipoFilter}{annoFilter})",
            new
            {
                idClasse,
                a = opzioniCodice == "A" ? idAmbito : null,
                t = opzioniCodice == "T" ? idTipologia : null,
                idAmbito,
                idTipologia,
                anno
            }, tx);
        // Zero inserted rows means another transaction created the row after the first update, so
        // it is incremented instead.
        if (inserted == 0)
            return conn.ExecuteScalar<int>(
                $"UPDATE EVA_COUNTERS SET COUNTER = COUNTER + 1 OUTPUT inserted.COUNTER " +
                $"WHERE ID_CLASSE = @idClasse AND {ambitoFilter} AND {tipoFilter}{annoFilter}",
                new { idClasse, idAmbito, idTipologia, anno }, tx);
        // 1 is the value the new row was inserted with.
        return 1;
    }

    public static bool TryRewindLast(IDbConnection conn, IDbTransaction? tx, int idEvento)
    {
        var ctx = conn.QuerySingleOrDefault<EventCounterContext>(@"
            SELECT E.ID_CLASSE, E.ID_AMBITO, E.ID_TIPOLOGIA, E.DATA_EVENTO, E.NRO_EVENTO,
                   C.OPZIONI_CODICE, C.COD_ANNO
            FROM EVA_TESTATA_EVENTO E WITH (UPDLOCK, HOLDLOCK)
            JOIN EVA_CLASSI_EVENTO C ON C.ID_CLASSE = E.ID_CLASSE
            WHERE E.ID_EVENTO = @idEvento", new { idEvento }, tx);
        if (ctx is null) return false;

        // A null option becomes "N", which matches neither "A" nor "T", and the year counts only
        // when COD_ANNO trims to exactly "Y".
        var opzioni = (ctx.OPZIONI_CODICE ?? "N").Trim();
        var codAnno = string.Equals((ctx.COD_ANNO ?? "N").Trim(), "Y", StringComparison.Ordinal);
        var ambitoFilter = opzioni == "A" ? "ID_AMBITO = @idAmbito" : "(ID_AMBITO IS NULL OR ID_AMBITO = 0)";
        var tipoFilter = opzioni == "T" ? "ID_TIPOLOGIA = @idTipologia" : "(ID_TIPOLOGIA IS NULL OR ID_TIPOLOGIA = 0)";
        var annoFilter = codAnno ? " AND ANNO = @anno" : "";

        var args = new
        {
            idEvento,
            idClasse = ctx.ID_CLASSE,
            idAmbito = ctx.ID_AMBITO,
            idTipologia = ctx.ID_TIPOLOGIA,
            anno = ctx.DATA_EVENTO.Year
        };

        // TOP 2 is enough to tell one row from several, and exactly one is required.
        var counters = conn.Query<CounterRow>(
            $"SELECT TOP 2 ID_COUNTER, COUNTER FROM EVA_COUNTERS WITH (UPDLOCK, HOLDLOCK) " +
            $"WHERE ID_CLASSE = @idClasse AND {ambitoFilter} AND {tipoFilter}{annoFilter} ORDER BY ID_COUNTER",
            args, tx).ToList();
        if (counters.Count != 1 || counters[0].COUNTER <= 0 ||
            !ReferenceMatchesCounter(ctx.NRO_EVENTO, counters[0].COUNTER)) return false;

        // Here a dimension the counter does not key on matches any value, not only null or zero.
        var laterFilter = opzioni == "A" ? "ID_AMBITO = @idAmbito" : "1 = 1";
        var laterTipoFilter = opzioni == "T" ? "ID_TIPOLOGIA = @idTipologia" : "1 = 1";
        var laterYear = codAnno ? " AND YEAR(DATA_EVENTO) = @anno" : "";
        var laterId = conn.ExecuteScalar<int?>(
            $"SELECT TOP 1 1 FROM EVA_TESTATA_EVENTO WITH (UPDLOCK, HOLDLOCK) " +
            $"WHERE ID_EVENTO > @idEvento AND ID_CLASSE = @idClasse AND {laterFilter} AND {laterTipoFilter}{laterYear}",
            args, tx);
        // Any newer event under the same key blocks the rewind.
        if (laterId != null) return false;

        // The COUNTER condition decrements only if the value is unchanged since it was read.
        return conn.Execute(
            "UPDATE EVA_COUNTERS SET COUNTER = COUNTER - 1 WHERE ID_COUNTER = @id AND COUNTER = @counter",
            new { id = counters[0].ID_COUNTER, counter = counters[0].COUNTER }, tx) == 1;
    }

    /// <summary>
    /// Compares the digits after the last '/' with the counter. For example "X/17" matches 17,
    /// while "17" with no slash, "X/+17" or "X/" do not, because NumberStyles.None rejects signs.
    /// </summary>
    internal static bool ReferenceMatchesCounter(string? reference, int counter)
    {
        if (string.IsNullOrWhiteSpace(reference) || counter <= 0) return false;
        var separator = reference.LastIndexOf('/');
        return separator >= 0 &&
               int.TryParse(reference.AsSpan(separator + 1).Trim(), NumberStyles.None,
                   CultureInfo.InvariantCulture, out var referenced) && referenced == counter;
    }
}
