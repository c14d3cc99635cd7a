/*
 * Reads organization charts and their function nodes from the database through Dapper, opening one
 * connection per call from the injected factory. Each query's dynamic rows are cast to
 * string-keyed dictionaries and mapped by the FromRow helpers, OrgNode construction or tuple
 * projection. Grafico runs two queries on the same connection: first the chart's nodes, then the
 * active members of the distinct functions those nodes reference, which are grouped in memory and
 * attached to each node. GraficoVersion reads a version over the same node columns, and the pair
 * methods return bare id/parent links. All public methods are virtual, so subclasses can override
 * them.
 */
using System.Data;
using Dapper;
using Syrilio.Config;
using Syrilio.Common;

namespace Syrilio.Organigrammi
{
    public class OrganigrammaRepository
    {
        private readonly IDbConnectionFactory _db;
        public OrganigrammaRepository(IDbConnectionFactory db) { _db = db; }

        /// <summary>
        /// Only charts whose PROF_ID is null or zero are listed, sorted by description;
        /// HAS_CHILDREN is 1 when any row of MSQ_ORGANIGRAMMI names this chart as parent, with no
        /// PROF_ID filter in that subquery.
        /// </summary>
        private const string SqlTree = @"
        SELECT o.ID_ORGANIGRAMMA, o.ID_ORGANIG_PADRE, o.DESCR_ORGANIGRAMMA, o.ATTIVO,
               CASE WHEN EXISTS (SELECT 1 FROM MSQ_ORGANIGRAMMI c WHERE c.ID_ORGANIG_PADRE = o.ID_ORGANIGRAMMA)
                    THEN 1 ELSE 0 END AS HAS_CHILDREN
        FROM MSQ_ORGANIGRAMMI o
        WHERE ISNULL(o.PROF_ID, 0) = 0
        ORDER BY o.DESCR_ORGANIGRAMMA";

        public virtual List<OrganigrammaNode> Tree()
        {
            using IDbConnection cn = _db.Create();
            return cn.Query(SqlTree).Select(r => OrganigrammaNode.FromRow(((IDictionary<string, object>)r).AsDict())).ToList();
        }

        private const string SqlHeader = @"
        SELECT ID_ORGANIGRAMMA, ID_ORGANIG_PADRE, DESCR_ORGANIGRAMMA, ATTIVO, DESCR_REVISIONE
        FROM MSQ_ORGANIGRAMMI WHERE ID_ORGANIGRAMMA = @id";

        public virtual OrganigrammaHeader? Header(int id)
        {
            using IDbConnection cn = _db.Create();
            var row = cn.Query(SqlHeader, new { id }).FirstOrDefault();
            // Only the first matching row is used, and null is returned when the id matches
            // nothing.
            return row == null ? null : OrganigrammaHeader.FromRow(((IDictionary<string, object>)row).AsDict());
        }

        /// <summary>
        /// Rows come grouped by parent and, within a parent, by SEQUENZA then node id, and Grafico
        /// keeps this order in its result.
        /// </summary>
        private const string SqlGrafico = @"
        SELECT n.ID_ORG_FUNZIONE, n.ID_ORG_FUNZIONE_PADRE, n.SEQUENZA, n.ID_FUNZIONE,
               f.COD_FUNZIONE, f.DESCR_FUNZIONE, f.COLORE, n.TEAM, f.VISUALIZZA_MEMBRI
        FROM MSQ_ORG_FUNZIONI n
        JOIN MSQ_FUNZIONI f ON f.ID_FUNZIONE = n.ID_FUNZIONE
        WHERE n.ID_ORGANIGRAMMA = @id
        ORDER BY n.ID_ORG_FUNZIONE_PADRE, n.SEQUENZA, n.ID_ORG_FUNZIONE";

        /// <summary>
        /// Only employees with STATO '1' count; within a function, higher PRIORITY_MEMBER comes
        /// first, then names alphabetically, and Grafico appends names in this order.
        /// </summary>
        private const string SqlMembers = @"
        SELECT mpf.ID_FUNZIONE, vud.DESCR_DIPENDENTE, mpf.PRIORITY_MEMBER
        FROM MSQ_PERS_FUNZIONI mpf
        JOIN V_UTENTI_DIPENDENTI vud ON vud.ID_DIPENDENTE = mpf.ID_DIPENDENTE
        WHERE vud.STATO = '1' AND mpf.ID_FUNZIONE IN @ids
        ORDER BY mpf.ID_FUNZIONE, mpf.PRIORITY_MEMBER DESC, vud.DESCR_DIPENDENTE";

        /// <remarks>Version = id+padre+funzione+sequenza+team.</remarks>
        public virtual string GraficoVersion(int idOrg)
            => DataVersion.Read(_db, @"
        SELECT ID_ORG_FUNZIONE, ID_ORG_FUNZIONE_PADRE, ID_FUNZIONE, SEQUENZA, TEAM
        FROM MSQ_ORG_FUNZIONI{LOCK} WHERE ID_ORGANIGRAMMA = @idOrg", new { idOrg });

        public virtual List<OrgNode> Grafico(int idOrg)
        {
            using IDbConnection cn = _db.Create();
            var rows = cn.Query(SqlGrafico, new { id = idOrg }).Select(r => ((IDictionary<string, object>)r).AsDict()).ToList();

            var ids = rows.Select(r => r.IntOr("ID_FUNZIONE")).Distinct().ToList();
            var membersByFun = new Dictionary<int, List<string>>();
            // The member query runs only when the chart has at least one node; with no nodes every
            // function simply gets no members.
            if (ids.Count > 0)
                foreach (var r in cn.Query(SqlMembers, new { ids }).Select(r => ((IDictionary<string, object>)r).AsDict()))
                {
                    int idf = r.IntOr("ID_FUNZIONE");
                    string name = r.Str("DESCR_DIPENDENTE");
                    // Rows with a null or empty name are skipped, so they add neither to the names
                    // nor to the member count.
                    if (string.IsNullOrEmpty(name)) continue;
                    // The first row of a function creates its list and stores it in the map in one
                    // step; later rows append to it.
                    if (!membersByFun.TryGetValue(idf, out var l)) membersByFun[idf] = l = new List<string>();
                    l.Add(name);
                }

            return rows.Select(r =>
            {
                int fun = r.IntOr("ID_FUNZIONE");
                // A function with no active members gets an empty list, giving a member count of
                // 0.
                var people = membersByFun.TryGetValue(fun, out var l) ? l : new List<string>();
                // TEAM defaults to 1 when missing, and only the value 2 marks a team node, so TEAM
                // 3 gives false.
                int team = r.IntOr("TEAM", 1);
                bool showMembers = r.IsY("VISUALIZZA_MEMBRI");
                // With VISUALIZZA_MEMBRI off the names are hidden, but people.Count is still
                // passed, so the node keeps its member total; nodes sharing a function share one
                // list.
                var names = showMembers ? (IReadOnlyList<string>)people : new List<string>();
                return new OrgNode(
                    r.IntOr("ID_ORG_FUNZIONE"), r.Integer("ID_ORG_FUNZIONE_PADRE"), r.IntOr("SEQUENZA"),
                    fun, r.Str("COD_FUNZIONE"), r.Str("DESCR_FUNZIONE"),
                    OrganigrammiColor.ToHex(r.IntOr("COLORE", 0xFFFFFF)),
                    team == 2, showMembers, names, people.Count);
            }).ToList();
        }

        /// <summary>
        /// Offers active functions with null or zero PROF_ID that are not yet placed in the given
        /// chart, so one function appears at most once per chart.
        /// </summary>
        private const string SqlFunzioniDisponibili = @"
        SELECT f.ID_FUNZIONE, f.COD_FUNZIONE, f.DESCR_FUNZIONE
        FROM MSQ_FUNZIONI f
        WHERE f.ATTIVA = 'Y' AND ISNULL(f.PROF_ID, 0) = 0
          AND NOT EXISTS (SELECT 1 FROM MSQ_ORG_FUNZIONI n
                          WHERE n.ID_ORGANIGRAMMA = @id AND n.ID_FUNZIONE = f.ID_FUNZIONE)
        ORDER BY f.COD_FUNZIONE, f.DESCR_FUNZIONE";

        public virtual List<FunzioneDisponibile> FunzioniDisponibili(int idOrg)
        {
            using IDbConnection cn = _db.Create();
            return cn.Query(SqlFunzioniDisponibili, new { id = idOrg })
                     .Select(r => FunzioneDisponibile.FromRow(((IDictionary<string, object>)r).AsDict())).ToList();
        }

        public virtual List<(int id, int? padre)> TreePairs()
        {
            using IDbConnection cn = _db.Create();
            // Uses the same PROF_ID filter as Tree, so the pairs cover the same charts.
            return cn.Query("SELECT ID_ORGANIGRAMMA AS Id, ID_ORGANIG_PADRE AS IdPadre FROM MSQ_ORGANIGRAMMI WHERE ISNULL(PROF_ID,0)=0")
                     .Select<dynamic, (int, int?)>(Pair).ToList();
        }

        public virtual List<(int id, int? padre)> NodePairs(int idOrg)
        {
            using IDbConnection cn = _db.Create();
            return cn.Query("SELECT ID_ORG_FUNZIONE AS Id, ID_ORG_FUNZIONE_PADRE AS IdPadre FROM MSQ_ORG_FUNZIONI WHERE ID_ORGANIGRAMMA=@id", new { id = idOrg })
                     .Select<dynamic, (int, int?)>(Pair).ToList();
        }

        /// <summary>
        /// Id is read with IntOr, while IdPadre goes through Integer to fill the nullable parent
        /// slot.
        /// </summary>
        private static (int, int?) Pair(dynamic r) { Dictionary<string, object> d = ((IDictionary<string, object>)r).AsDict(); return (d.IntOr("Id"), d.Integer("IdPadre")); }
    }
}
