/*==================================================================
 *  SyrilioApi — DTO dell'albero menu Cruscotti.
 *  P_DOMAIN_FUNCTION_TAG 69 ("Cruscotti").
 *================================================================*/
namespace Syrilio.Cruscotti;

using System.Collections.Generic;
using Syrilio.Common;
using Syrilio.QappCommands;

/// <summary>Nodo dell'albero = un SITEMAP_ITEM dell'albero CRUSCOTTI.</summary>
public sealed record CruscottoNode(int Id, string Titolo, string Gruppo, int Tipo, bool IsShowChart)
{
    /// <summary>
    /// Builds a tree node from one row looked up by column name, passing 0 as the fallback for the
    /// ID_QUERY and TIPO_TYPE columns.
    /// </summary>
    public static CruscottoNode FromRow(IDictionary<string, object?> r) => new(
        Cols.IntOr(r, "ID_QUERY", 0), Cols.Str(r, "TITOLO_QUERY"), Cols.Str(r, "DESCR_GRUPPO"),
        Cols.IntOr(r, "TIPO_TYPE", 0), Cols.IsY(r, "IS_SHOW_CHART"));
}

/// <summary>Dettaglio cruscotto per l'intestazione di /cruscottoAccess.</summary>
public sealed record CruscottoDetail(int Id, string Titolo, string Descr, string Gruppo, int Tipo,
    int ViewType, bool IsShowChart, int? IdQappCommand, string CodiceQuery)
{
    /// <summary>
    /// Maps the same columns as CruscottoNode plus description, view type, Qapp command and query
    /// code; ID_QAPP_COMMAND is read with Integer so it stays nullable, and QappUrl rejects null
    /// and 0 alike, while TIPO_TYPE must be 1 for Data and 3 for QappUrl.
    /// </summary>
    public static CruscottoDetail FromRow(IDictionary<string, object?> r) => new(
        Cols.IntOr(r, "ID_QUERY", 0), Cols.Str(r, "TITOLO_QUERY"), Cols.Str(r, "DESCR_QUERY"),
        Cols.Str(r, "DESCR_GRUPPO"), Cols.IntOr(r, "TIPO_TYPE", 0), Cols.IntOr(r, "VIEW_TYPE", 0),
        Cols.IsY(r, "IS_SHOW_CHART"), Cols.Integer(r, "ID_QAPP_COMMAND"), Cols.Str(r, "CODICE_QUERY"));
}

/// <summary>Risposta di optLoadTableFromClient: colonne + righe + layout renderer.</summary>
public sealed record CruscottoDataResponse(
    IReadOnlyList<ResultColumn> Columns,
    IReadOnlyList<Dictionary<string, object?>> Rows,
    CruscottoRenderLayout Layout);

/// <summary>
/// CruscottoAccessService.Data sets Data only with Ok; NotFound and NotQuery carry null.
/// </summary>
public sealed record DataResult(DataOutcome Outcome, CruscottoDataResponse? Data);

/// <summary>
/// Url, Message and ErrorMessage come from the opened tab only on Ok; NotFound and NotQapp leave
/// them null.
/// </summary>
public sealed record QappUrlResult(QappOutcome Outcome, string? Url, string? Message = null, string? ErrorMessage = null);
