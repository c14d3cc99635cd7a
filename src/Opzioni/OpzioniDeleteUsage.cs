/*
 * Builds one SQL Server query that counts, for a row about to be deleted, the rows in other tables
 * that reference it through foreign keys, and turns those counts into an Italian refusal message.
 * Query walks the foreign-key metadata from the target table. Keys with delete action 0 add COUNT
 * columns, while keys with action 1 recurse into the child table, so blocking references of rows
 * that the delete would cascade away are counted too. Every count is tied back to the target row
 * by nested EXISTS clauses that end at the @k parameters, which must be bound in keyColumns order.
 * Message then sums Reference values per table and phrases them using Labels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Syrilio.Evento.Domain;

namespace Syrilio.Opzioni;

public static class OpzioniDeleteUsage
{
    public const string Field = "delete-in-use";
    private const int MaxCascadeDepth = 4;
    /// <summary>
    /// Child tables whose counts also get a second column counting only the rows that
    /// HiddenClass.RowVisible rejects. Lookup is by table name only, case-insensitive, ignoring
    /// schema.
    /// </summary>
    private static readonly HashSet<string> ClassRows = new(StringComparer.OrdinalIgnoreCase)
    {
        "EVA_TESTATA_EVENTO",
        "EVA_TEMPL_TESTATA"
    };

    /// <summary>
    /// Italian singular and plural nouns used by Describe, matched case-insensitively. Tables not
    /// listed here fall back to a generic phrase.
    /// </summary>
    private static readonly Dictionary<string, (string Singular, string Plural)> Labels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["EVA_TESTATA_EVENTO"] = ("evento", "eventi"),
        ["EVA_TEMPL_TESTATA"] = ("modello evento", "modelli evento"),
        ["EVA_ATTIVITA"] = ("disposizione", "disposizioni"),
        ["EVA_TEMPL_ATTIVITA"] = ("disposizione di modello", "disposizioni di modello"),
        ["EVA_RIGHE_EVENTO"] = ("riga evento", "righe evento"),
        ["EVA_TEMPL_RIGHE"] = ("riga di modello", "righe di modello"),
        ["EVA_COSTI"] = ("costo evento", "costi evento"),
        ["EVA_COUNTERS"] = ("contatore", "contatori"),
        ["EVA_DOMANDE_EVENTO"] = ("domanda di checklist", "domande di checklist"),
        ["EVA_TIPOLOGIE_EVENTO"] = ("tipologia", "tipologie"),
        ["EVA_TIPI_ATTIVITA"] = ("tipo disposizione", "tipi disposizione"),
        ["EVA_TIPI_RIGA_EVENTO"] = ("tipo riga", "tipi riga"),
        ["EVA_CLASSI_EVENTO"] = ("classe", "classi"),
        ["EVA_AMBITO_CLASSI"] = ("abbinamento ambito/classe", "abbinamenti ambito/classe"),
        ["EVA_GRAVITA_CLASSI"] = ("abbinamento esito/classe", "abbinamenti esito/classe"),
        ["EVA_STATI_CLASSI"] = ("abbinamento stato/classe", "abbinamenti stato/classe"),
        ["EVA_RUOLI_EVENTO"] = ("ruolo evento", "ruoli evento"),
        ["EVA_RUOLI_AMBITO"] = ("ruolo ambito", "ruoli ambito"),
        ["WKF_FLOW"] = ("passo di workflow", "passi di workflow"),
        ["GCF_ANAGRAFICA"] = ("cliente/fornitore", "clienti/fornitori"),
        ["GCF_ANAGRAFICA_INDIRIZZI"] = ("indirizzo", "indirizzi"),
        ["PER_ANAGRAFICA"] = ("persona del personale", "persone del personale"),
        ["PER_CARRIERE"] = ("voce di carriera", "voci di carriera"),
        ["ART_ANAGRAFICA"] = ("articolo", "articoli"),
        ["CES_ANAGRAFICA"] = ("cespite", "cespiti"),
        ["CIT_ANAGRAFICA"] = ("privato", "privati"),
        ["DOC_DOCUMENTI"] = ("documento", "documenti"),
        ["DOC_REVISIONI"] = ("revisione di documento", "revisioni di documento"),
        ["PRG_PROGETTI"] = ("progetto", "progetti"),
        ["PRG_FASI"] = ("fase di progetto", "fasi di progetto"),
        ["PRG_ATTIVITA"] = ("attività di progetto", "attività di progetto"),
        ["MAN_TESTATA_OPERAZIONI"] = ("intervento", "interventi"),
        ["MAN_PRG_OPERAZIONI"] = ("operazione programmata", "operazioni programmate"),
        ["DIS_PROMEMORIA"] = ("promemoria", "promemoria"),
        ["MSG_MESSAGGI"] = ("messaggio", "messaggi"),
        ["NGT_UTENTI"] = ("utente", "utenti"),
        ["NGT_MENUITEMS"] = ("elemento di menu", "elementi di menu"),
        ["IND_INDICATORS"] = ("indicatore", "indicatori")
    };

    /// <summary>
    /// Tables for which PrecheckOnValidate returns false.
    /// </summary>
    private static readonly HashSet<string> DedicatedDelete = new(StringComparer.OrdinalIgnoreCase)
    {
        "NGT_UTENTI",
        "PRO_SHARED_EXTERNAL",
        "NGT_APPLICAZIONI"
    };

    /// <summary>
    /// One row per column of a foreign key. Rows sharing the same ForeignKey value form one
    /// composite key, and Exists groups them that way.
    /// </summary>
    public sealed record ForeignKeyColumn(
        int ForeignKey,
        string ChildSchema,
        string ChildTable,
        string ChildColumn,
        string ParentTable,
        string ParentColumn,
        int DeleteAction);

    public sealed record Reference(string Table, int Count, int Hidden = 0);

    /// <summary>
    /// Tables[i] matches result column c{i}, and also h{i} when Visibility is true.
    /// </summary>
    public sealed record UsageQuery(string Sql, IReadOnlyList<(string Table, bool Visibility)> Tables);

    public static UsageQuery? Query(
        string table,
        IReadOnlyList<string> keyColumns,
        IReadOnlyList<ForeignKeyColumn> keys)
    {
        var columns = new List<string>();
        var tables = new List<(string Table, bool Visibility)>();
        // Shared by every recursive Visit call so that each subquery alias is unique. The root is
        // u0 and the first child gets u1.
        var aliases = 0;
        // For keyColumns ["ID","SUB"] this gives "u0.[ID]=@k0 AND u0.[SUB]=@k1".
        var rootWhere = string.Join(" AND ", keyColumns.Select((column, i) => "u0." + Q(column) + "=@k" + i.ToString(CultureInfo.InvariantCulture)));

        // DeleteAction 0 = NO_ACTION: record non eliminabile. 1 = CASCADE: il
        // requisito scende nelle tabelle figlie (transitivo, fino a MaxCascadeDepth).
        void Visit(string parentTable, string parentFrom, string parentAlias, string parentWhere, int depth, HashSet<string> path)
        {
            // Groups by child table so each visit makes at most one count per child table, even
            // when several foreign keys point at the parent. Delete actions other than 0 and 1 are
            // skipped.
            foreach (var group in keys.Where(k => Eq(k.ParentTable, parentTable) && (k.DeleteAction == 0 || k.DeleteAction == 1)).GroupBy(k => (k.ChildSchema, k.ChildTable)))
            {
                var alias = "u" + (++aliases).ToString(CultureInfo.InvariantCulture);
                var child = Q(group.Key.ChildSchema) + "." + Q(group.Key.ChildTable);
                var prevent = group.Where(k => k.DeleteAction == 0).ToList();
                if (prevent.Count > 0)
                {
                    // Read before tables.Add, so the c/h suffix equals this entry's position in
                    // tables.
                    var index = tables.Count.ToString(CultureInfo.InvariantCulture);
                    var exists = Exists(alias, prevent);
                    // For B.A_ID referencing A.ID this reads "(SELECT COUNT(*) FROM [dbo].[B] u1
                    // WHERE EXISTS (SELECT 1 FROM [A] u0 WHERE u0.[ID]=@k0 AND
                    // ((u1.[A_ID]=u0.[ID])))) AS c0".
                    columns.Add($"(SELECT COUNT(*) FROM {child} {alias} WHERE {exists}) AS c{index}");
                    var classRow = ClassRows.Contains(group.Key.ChildTable);
                    if (classRow)
                    {
                        // Conteggio del dato non visibile: solo le righe NON visibili.
                        columns.Add($"(SELECT COUNT(*) FROM {child} {alias} WHERE {exists} " +
                            $"AND NOT ({HiddenClass.RowVisible(alias)})) AS h{index}");
                    }
                    tables.Add((group.Key.ChildTable, classRow));
                }

                var cascade = group.Where(k => k.DeleteAction == 1).ToList();
                // Recursion stops at depth 4, so a Visit at that depth still counts its blocking
                // children but goes no deeper. The path set holds the tables on the current chain,
                // which stops cycles.
                if (cascade.Count > 0 && depth < MaxCascadeDepth && !path.Contains(group.Key.ChildTable))
                {
                    // The child's EXISTS becomes the where clause for its own children, chaining
                    // each deeper count back to the root row. The path set is copied so sibling
                    // branches do not affect each other.
                    Visit(group.Key.ChildTable, child, alias, Exists(alias, cascade), depth + 1, new HashSet<string>(path, StringComparer.OrdinalIgnoreCase) { group.Key.ChildTable });
                }
            }

            string Exists(string alias, IEnumerable<ForeignKeyColumn> fks)
            {
                // Columns of one foreign key are joined with AND, and separate foreign keys with
                // OR. Two keys on the same child give "(a=x) OR (b=y AND c=z)".
                var join = string.Join(" OR ", fks
                    .GroupBy(k => k.ForeignKey)
                    .Select(fk => "(" + string.Join(" AND ", fk.Select(c => $"{alias}.{Q(c.ChildColumn)}={parentAlias}.{Q(c.ParentColumn)}")) + ")"));
                return $"EXISTS (SELECT 1 FROM {parentFrom} {parentAlias} WHERE {parentWhere} AND (" + join + "))";
            }
        }

        Visit(table, Q(table), "u0", rootWhere, 0, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { table });
        // Null means no foreign key with action 0 was found anywhere in the walk.
        return columns.Count == 0 ? null : new UsageQuery("SELECT " + string.Join(", ", columns), tables);
    }

    public static string? Message(string? rowLabel, IEnumerable<Reference> references)
    {
        // The same table can appear several times, once per path or per query. Counts and hidden
        // counts are summed case-insensitively, the first spelling is kept, and tables with a zero
        // total are dropped.
        var used = references
            .GroupBy(r => r.Table, StringComparer.OrdinalIgnoreCase)
            .Select(g => new Reference(g.First().Table, g.Sum(r => r.Count), g.Sum(r => r.Hidden)))
            .Where(r => r.Count > 0)
            .ToList();
        if (used.Count == 0)
        {
            return null;
        }
        var parts = used.Select(Describe).ToList();
        // Three parts give "A, B e C"; one part is used as it is.
        var list = parts.Count == 1 ? parts[0] : string.Join(", ", parts.Take(parts.Count - 1)) + " e " + parts[^1];
        var row = rowLabel == null ? "la riga" : "«" + rowLabel + "»";
        var text = $"Non è possibile eliminare {row} perché è in uso in {list}.";
        // Added once if any remaining table has hidden rows.
        if (used.Any(r => r.Hidden > 0))
        {
            text += " Il record è collegato anche ad altri record non visibili.";
        }
        return text;
    }

    private static string Describe(Reference reference)
    {
        var count = reference.Count.ToString(CultureInfo.InvariantCulture);
        // Count is never 0 here because Message filters those out. A count of 1 picks the
        // singular, for example "1 costo evento" versus "3 eventi".
        return Labels.TryGetValue(reference.Table, out var label)
            ? count + " " + (reference.Count == 1 ? label.Singular : label.Plural)
            : count + " record della tabella " + reference.Table;
    }

    // "DESCR_" e' la descrizione per convenzione (DESCR_TIP,
    // DESCR_GRV, DESCR_SUBCLASS_VALUE, DESCR_SIN...).
    public static string? RowLabel(IEnumerable<KeyValuePair<string, object?>> row)
        => row.Where(pair => pair.Key.StartsWith("DESCR_", StringComparison.OrdinalIgnoreCase))
            .Select(pair => Convert.ToString(pair.Value, CultureInfo.InvariantCulture)?.Trim())
            .FirstOrDefault(text => !string.IsNullOrEmpty(text));

    /// <summary>
    /// False for the DedicatedDelete tables and for any table where
    /// CustomDataDeleteCascade.HasImpact is true.
    /// </summary>
    public static bool PrecheckOnValidate(string table)
        => !DedicatedDelete.Contains(table) && !CustomDataDeleteCascade.HasImpact(table);

    private static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Bracket-quotes an identifier, doubling any ']' inside it, so "a]b" becomes "[a]]b]".
    /// </summary>
    private static string Q(string identifier) => "[" + identifier.Replace("]", "]]", StringComparison.Ordinal) + "]";
}
