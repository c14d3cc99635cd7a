/*
 * Writes checklist types (VIS_TIPI_CKLIST) and their questions (VIS_CKLIST), with each operation
 * running in its own connection and transaction. Create draws ids from the two sequences. Save
 * locks the header row, then either merges the header field by field or checks its version token.
 * It reconciles the submitted questions against the live rows into deletes, full updates,
 * position-only updates and inserts, and finally renumbers positions. Delete removes the questions
 * and then the header. The token column lists define which columns make up a row's version digest.
 */
using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Checklist;

/// <summary>
/// Scrittura dei tipi check list (VIS_TIPI_CKLIST) e delle loro domande (VIS_CKLIST).
/// </summary>
public class ChecklistWriteRepository
{
    /// <summary>
    /// Sequence for checklist header ids, read through Sequences.NextId inside the caller's
    /// transaction.
    /// </summary>
    public const string SeqTipo = "VISN_ID_TABELLE";
    /// <summary>
    /// Sequence for question ids; InsertDomanda draws one value from it per inserted question.
    /// </summary>
    public const string SeqRiga = "VISN_ID_CKLIST";

    // hashing-guard: RIF_NORMA,DESCR_DOMANDA
    internal static readonly IReadOnlyList<string> DomandaTokenColumns = ["RIF_NORMA", "DESCR_DOMANDA"];

    // hashing-guard: DESCR_TIPO_CKLIST,TIPOLOGIA
    internal static readonly IReadOnlyList<string> TestataTokenColumns = ["DESCR_TIPO_CKLIST", "TIPOLOGIA"];

    /// <summary>
    /// Header fields handed to FieldMerge.Merge, each keyed by name with its display label; the
    /// keys match the ChecklistTestata members read back after the merge.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> TestataFields = new Dictionary<string, string>
    {
        ["Descr"] = "Descrizione",
        ["Tipologia"] = "Tipologia",
    };

    /// <summary>
    /// Conflict texts passed to KnownRowsReconcile.Plan: the first concerns a question deleted
    /// elsewhere, the second a checklist changed elsewhere.
    /// </summary>
    private static readonly ReconcileConflictMessages DomandaConflict = new(
        "Una domanda è stata eliminata da un altro utente: ricarica la check list.",
        "La check list è stata modificata da un altro utente: ricarica la scheda.");

    private readonly IDbConnectionFactory _db;

    public ChecklistWriteRepository(IDbConnectionFactory db)
    {
        _db = db;
    }

    /// <summary>Inserisce testata + domande in SQL puro nella stessa transazione del prossimo id (Sequences).</summary>
    public virtual int Create(string descr, string tipologia, IReadOnlyList<ChecklistDomandaForm> domande)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // The id comes from the same connection and transaction, so if anything later fails the
        // header, questions and sequence draw are undone together.
        var id = Sequences.NextId(conn, tx, SeqTipo);
        conn.Execute(
            """
            INSERT INTO VIS_TIPI_CKLIST (ID_TIPO_CKLIST, DESCR_TIPO_CKLIST, TIPOLOGIA)
            VALUES (@id, @descr, @tipologia)
            """,
            new { id, descr, tipologia }, tx);
        // Position is derived from list order through ChecklistRules.SequenzaFor, so the stored
        // order follows the submitted order.
        for (var i = 0; i < domande.Count; i++)
        {
            InsertDomanda(conn, tx, id, domande[i], ChecklistRules.SequenzaFor(i));
        }

        // Nothing is committed until every insert succeeds; an exception leaves the transaction to
        // be disposed without commit, so no half-built checklist remains.
        tx.Commit();
        return id;
    }

    /// <summary>Digest delle colonne della domanda usate come versione della riga.</summary>
    public static string DomandaToken(IDictionary<string, object?> row) => RowVersionToken.Of(row, DomandaTokenColumns);

    public static string TestataToken(IDictionary<string, object?> row) => RowVersionToken.Of(row, TestataTokenColumns);

    /// <summary>
    /// Salva testata + domande nella stessa transazione, riconciliando le domande caricate (<paramref name="known"/>)
    /// con quelle presenti sul database; <paramref name="testataChanged"/>/<paramref name="testataVersion"/> governano
    /// l'aggiornamento dell'intestazione.
    /// </summary>
    public virtual void Save(
        int id,
        string descr,
        string tipologia,
        IReadOnlyList<ChecklistDomandaForm> domande,
        IReadOnlyList<KnownRow> known,
        bool testataChanged,
        string? testataVersion,
        ChecklistTestata? loadedTestata = null)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();

        // UPDLOCK holds the header row until commit, so two saves on the same checklist run one
        // after the other. A missing row means another user deleted it, which is reported as a
        // conflict.
        var tipo = conn.Query("SELECT DESCR_TIPO_CKLIST, TIPOLOGIA FROM VIS_TIPI_CKLIST WITH (UPDLOCK) WHERE ID_TIPO_CKLIST=@id", new { id }, tx)
            .Select(r => DapperExtensions.AsDict((IDictionary<string, object?>)r)).FirstOrDefault()
            ?? throw ApiException.Conflict("La check list è stata eliminata da un altro utente.");

        if (testataChanged)
        {
            // Merge per-campo della testata contro l'intestazione caricata (vedi FieldMerge).
            if (loadedTestata != null)
            {
                // Three-way merge: the user's values, the header as loaded by the client, and the
                // current database row. The result replaces descr and tipologia, with nulls stored
                // as empty strings.
                var merged = FieldMerge.Merge(
                    new ChecklistTestata(descr, tipologia),
                    loadedTestata,
                    new ChecklistTestata(Cols.Str(tipo, "DESCR_TIPO_CKLIST"), Cols.Str(tipo, "TIPOLOGIA")),
                    TestataFields);
                descr = merged.Descr ?? "";
                tipologia = merged.Tipologia ?? "";
            }
            else if (testataVersion != null && testataVersion != TestataToken(tipo))
            {
                // This token check applies only when the client sent no loaded header. A null
                // testataVersion skips it and the header is overwritten.
                throw ApiException.Conflict("L'intestazione della check list è stata modificata da un altro utente: ricarica la scheda.");
            }

            conn.Execute(
                "UPDATE VIS_TIPI_CKLIST SET DESCR_TIPO_CKLIST=@descr, TIPOLOGIA=@tipologia WHERE ID_TIPO_CKLIST=@id",
                new { id, descr, tipologia }, tx);
        }

        // Live questions are keyed by id, each paired with a token digest of RIF_NORMA and
        // DESCR_DOMANDA, for the reconcile plan to compare with what the client loaded.
        var liveVersions = conn.Query("SELECT ID_CKLIST, RIF_NORMA, DESCR_DOMANDA FROM VIS_CKLIST WHERE ID_TIPO_CKLIST=@id", new { id }, tx)
            .Select(r => DapperExtensions.AsDict((IDictionary<string, object?>)r))
            .ToDictionary(r => Cols.IntOr(r, "ID_CKLIST", 0), r => new VersionedRow(Cols.IntOr(r, "ID_CKLIST", 0), DomandaToken(r), true, 0));

        // Builds the plan from the submitted ids, the client's known rows and the live rows,
        // handing over the conflict messages for it to use.
        var plan = KnownRowsReconcile.Plan(domande.Select(q => q.Id), known, liveVersions, DomandaConflict);

        foreach (var riga in plan.Deletes)
        {
            // The delete also filters on the checklist id, so a question id belonging to another
            // checklist touches nothing.
            conn.Execute("DELETE FROM VIS_CKLIST WHERE ID_CKLIST=@rigaId AND ID_TIPO_CKLIST=@id", new { rigaId = riga, id }, tx);
        }

        for (var i = 0; i < domande.Count; i++)
        {
            var d = domande[i];
            var seq = ChecklistRules.SequenzaFor(i);
            // Ids of 0 or below mark new questions, which are inserted at their position with a
            // fresh sequence id.
            if (d.Id <= 0)
            {
                InsertDomanda(conn, tx, id, d, seq);
                continue;
            }

            // Only questions in the plan's FullUpdates get their text rewritten. The others only
            // have their position updated, and only when it differs; ISNULL makes a null SEQUENZA
            // count as different from any non-negative seq.
            if (plan.FullUpdates.Contains(d.Id))
            {
                conn.Execute(
                    "UPDATE VIS_CKLIST SET RIF_NORMA=@rif, DESCR_DOMANDA=@descr, SEQUENZA=@seq "
                    + "WHERE ID_CKLIST=@rigaId AND ID_TIPO_CKLIST=@id",
                    new { rigaId = d.Id, id, rif = ChecklistRules.ClampRiferimenti(d.Riferimenti), descr = d.Descrizione, seq }, tx);
            }
            else
            {
                conn.Execute(
                    "UPDATE VIS_CKLIST SET SEQUENZA=@seq "
                    + "WHERE ID_CKLIST=@rigaId AND ID_TIPO_CKLIST=@id AND ISNULL(SEQUENZA,-1)<>@seq",
                    new { rigaId = d.Id, id, seq }, tx);
            }
        }

        // Runs after all deletes, inserts and updates, renumbering SEQUENZA only within this
        // checklist's questions so positions end up consistent.
        PositionRenumber.Run(conn, tx, "VIS_CKLIST", "SEQUENZA", "ID_CKLIST", "ID_TIPO_CKLIST=@id", new { id });
        tx.Commit();
    }

    /// <summary>
    /// References are clamped by ChecklistRules.ClampRiferimenti before storing, and each row takes
    /// its id from SeqRiga in the caller's transaction.
    /// </summary>
    private static void InsertDomanda(IDbConnection conn, IDbTransaction tx, int idTipo, ChecklistDomandaForm d, int seq) => conn.Execute(
        """
        INSERT INTO VIS_CKLIST (ID_CKLIST, ID_TIPO_CKLIST, RIF_NORMA, DESCR_DOMANDA, SEQUENZA)
        VALUES (@rigaId, @idTipo, @rif, @descr, @seq)
        """,
        new { rigaId = Sequences.NextId(conn, tx, SeqRiga), idTipo, rif = ChecklistRules.ClampRiferimenti(d.Riferimenti), descr = d.Descrizione, seq }, tx);

    /// <summary>Cancella testata e domande della check list in SQL puro nella stessa transazione.</summary>
    public virtual bool Delete(int id)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // Questions go first, then the header, both in one transaction, so a failure leaves both
        // tables as they were.
        conn.Execute("DELETE FROM VIS_CKLIST WHERE ID_TIPO_CKLIST=@id", new { id }, tx);
        var n = conn.Execute("DELETE FROM VIS_TIPI_CKLIST WHERE ID_TIPO_CKLIST=@id", new { id }, tx);
        tx.Commit();
        // True only when a header row was actually removed; false lets the caller report the
        // checklist as not found.
        return n > 0;
    }
}
