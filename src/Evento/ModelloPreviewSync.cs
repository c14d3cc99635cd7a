/*
 * Recomputes PREVIEW_ON_CALENDAR on event headers from template references: an event gets 'Y' when
 * any reference of its template has 'Y', otherwise 'N'. Apply updates every event of one template
 * inside the caller's transaction, and ApplyToEvento updates one event.
 */
using System.Data;
using Dapper;

namespace Syrilio.Evento;

public static class ModelloPreviewSync
{
    /// <summary>
    /// The argument is pasted into the SQL text as is, so only fixed parameter or column names are
    /// passed.
    /// </summary>
    static string FlagOf(string templateId)
    {
        return $"""
CASE WHEN EXISTS (SELECT 1 FROM EVA_TEMPL_REFERENCE ETR
                  WHERE ETR.ID_TEMPLATE_EVENTO = {templateId} AND ETR.PREVIEW_ON_CALENDAR = 'Y')
     THEN N'Y' ELSE N'N' END
""";
    }

    /// <summary>
    /// The extra WHERE skips rows already holding the flag, so the returned count is only the rows
    /// changed.
    /// </summary>
    static readonly string Sql = $"""
DECLARE @flag NCHAR(1) = {FlagOf("@templateId")};
UPDATE EVA_TESTATA_EVENTO SET PREVIEW_ON_CALENDAR = @flag
WHERE ID_TEMPLATE_EVENTO = @templateId
  AND (PREVIEW_ON_CALENDAR IS NULL OR PREVIEW_ON_CALENDAR <> @flag);
""";

    static readonly string EventoSql = $"""
UPDATE ETE SET PREVIEW_ON_CALENDAR = F.FLAG
FROM EVA_TESTATA_EVENTO ETE
CROSS APPLY (SELECT {FlagOf("ETE.ID_TEMPLATE_EVENTO")} AS FLAG) F
WHERE ETE.ID_EVENTO = @idEvento AND ETE.ID_TEMPLATE_EVENTO IS NOT NULL
  AND (ETE.PREVIEW_ON_CALENDAR IS NULL OR ETE.PREVIEW_ON_CALENDAR <> F.FLAG);
""";

    public static int Apply(IDbConnection conn, IDbTransaction? tx, int templateId)
    {
        return conn.Execute(Sql, new { templateId }, tx);
    }

    /// <summary>Variante per-evento: aggiorna solo la `EVA_TESTATA_EVENTO` dell'evento
    /// indicato, invece di tutti gli eventi del modello come <see cref="Apply"/>.</summary>
    public static int ApplyToEvento(IDbConnection conn, int idEvento)
        => conn.Execute(EventoSql, new { idEvento });
}
