/*
 * Reads checklist types and their questions from database views using Dapper. Each method opens
 * its own connection from the factory and disposes it on return. Dynamic rows are turned into
 * dictionaries and read through Cols helpers, with missing descriptions replaced by empty strings
 * and types trimmed. Detail joins a header query and a questions query, and attaches tokens that
 * ChecklistWriteRepository derives from each row.
 */
using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Checklist;

public class ChecklistRepository(IDbConnectionFactory db)
{
    /// <summary>
    /// The correlated subquery counts the questions of each type, so a type with no questions gets
    /// 0.
    /// </summary>
    private const string SqlList = @"
        SELECT T.ID_TIPO_CKLIST, T.DESCR_TIPO_CKLIST, T.TIPOLOGIA,
               (SELECT COUNT(*) FROM VIS_CKLIST C WHERE C.ID_TIPO_CKLIST = T.ID_TIPO_CKLIST) AS NRO_DOMANDE
        FROM VIS_TIPI_CKLIST T
        ORDER BY T.DESCR_TIPO_CKLIST";

    private const string SqlTestata = @"
        SELECT ID_TIPO_CKLIST, DESCR_TIPO_CKLIST, TIPOLOGIA FROM VIS_TIPI_CKLIST WHERE ID_TIPO_CKLIST = @id";

    /// <summary>Domande della check-list, ordinate per sequenza.</summary>
    private const string SqlDomande = @"
        SELECT VC.ID_CKLIST, VC.RIF_NORMA, VC.DESCR_DOMANDA, VC.SEQUENZA
        FROM VIS_CKLIST VC
        WHERE VC.ID_TIPO_CKLIST = @id
        ORDER BY VC.SEQUENZA, VC.ID_CKLIST";

    /// <summary>
    /// Trimming the type lets padded values such as "E " compare equal to "E".
    /// </summary>
    public virtual List<ChecklistTipoItem> List()
    {
        using IDbConnection conn = db.Create();
        return conn.Query(SqlList)
            .Select(r => DapperExtensions.AsDict((IDictionary<string, object?>)r))
            .Select(d => new ChecklistTipoItem(
                Cols.IntOr(d, "ID_TIPO_CKLIST"),
                Cols.Str(d, "DESCR_TIPO_CKLIST") ?? string.Empty,
                (Cols.Str(d, "TIPOLOGIA") ?? string.Empty).Trim(),
                Cols.IntOr(d, "NRO_DOMANDE")))
            .ToList();
    }

    /// <summary>
    /// Returns only types with TIPOLOGIA 'E', flattened into one item per question. Items are
    /// ordered by type description, then sequence, then question id to break ties. Text here is
    /// neither trimmed nor defaulted to empty.
    /// </summary>
    public virtual List<ChecklistTemplateItem> EventTemplates()
    {
        using IDbConnection conn = db.Create();
        return conn.Query(@"
            SELECT VC.ID_TIPO_CKLIST, VTC.DESCR_TIPO_CKLIST, VC.RIF_NORMA, VC.DESCR_DOMANDA, VC.SEQUENZA
            FROM VIS_CKLIST VC
            INNER JOIN VIS_TIPI_CKLIST VTC ON VTC.ID_TIPO_CKLIST = VC.ID_TIPO_CKLIST
            WHERE VTC.TIPOLOGIA = 'E'
            ORDER BY VTC.DESCR_TIPO_CKLIST, VC.SEQUENZA, VC.ID_CKLIST")
            .Select(r => DapperExtensions.AsDict((IDictionary<string, object?>)r))
            .Select(d => new ChecklistTemplateItem(
                Cols.IntOr(d, "ID_TIPO_CKLIST"), Cols.Str(d, "DESCR_TIPO_CKLIST"),
                Cols.Str(d, "RIF_NORMA"), Cols.Str(d, "DESCR_DOMANDA"), Cols.IntOr(d, "SEQUENZA")))
            .ToList();
    }

    /// <summary>
    /// Returns null when no header row matches the id. Otherwise both queries run on the same
    /// connection, and questions are ordered by sequence and then id.
    /// </summary>
    public virtual ChecklistDetail? Detail(int id)
    {
        using IDbConnection conn = db.Create();
        object? testataRow = conn.Query(SqlTestata, new { id }).FirstOrDefault();
        if (testataRow is null) return null;
        var t = DapperExtensions.AsDict((IDictionary<string, object?>)testataRow);

        var domande = conn.Query(SqlDomande, new { id })
            .Select(r => DapperExtensions.AsDict((IDictionary<string, object?>)r))
            .Select(d => new ChecklistDomanda(
                Cols.IntOr(d, "ID_CKLIST"),
                Cols.Str(d, "RIF_NORMA"),
                Cols.Str(d, "DESCR_DOMANDA") ?? string.Empty,
                ChecklistWriteRepository.DomandaToken(d)))
            .ToList();

        return new ChecklistDetail(
            Cols.IntOr(t, "ID_TIPO_CKLIST"),
            Cols.Str(t, "DESCR_TIPO_CKLIST") ?? string.Empty,
            (Cols.Str(t, "TIPOLOGIA") ?? string.Empty).Trim(),
            domande,
            ChecklistWriteRepository.TestataToken(t));
    }

    /// <summary>
    /// Returns null when the type does not exist or its value is null; otherwise the value is
    /// trimmed.
    /// </summary>
    public virtual string? Tipologia(int id)
    {
        using IDbConnection conn = db.Create();
        return conn.ExecuteScalar<string?>(
            "SELECT TIPOLOGIA FROM VIS_TIPI_CKLIST WHERE ID_TIPO_CKLIST = @id", new { id })?.Trim();
    }

    /// <summary>
    /// Returns the phase type descriptions that reference this checklist, in alphabetical order, or
    /// an empty list when none do.
    /// </summary>
    public virtual List<string> UsedByTipiFase(int id)
    {
        using IDbConnection conn = db.Create();
        return conn.Query<string>(
            "SELECT DESCR_TIPO_FASE FROM PRG_TIPI_FASE WHERE ID_TIPO_CKLIST = @id ORDER BY DESCR_TIPO_FASE",
            new { id }).ToList();
    }
}
