/*
 * Holds one folder-plus-application row of the menu query as typed fields. The row is converted
 * once from a column-name dictionary, so that tree building works on typed values instead of raw
 * columns.
 */
namespace Syrilio.Menu;

/// <summary>
/// One flattened row of the hierarchical menu query: a folder joined to one
/// of its applications. Built from the raw column dictionary by
/// <see cref="FromRow"/>.
/// </summary>
public sealed record MenuRow(
    int IdFolder,
    string FolderDescr,
    int FolderSeq,
    int FolderIconIndex,
    bool StartGroup,
    int? KordApp,
    int? SubKordApp,
    int IdApplicazione,
    string ModuleName,
    string? Notes,
    int MenuSeq,
    bool IsRootFolder,
    int MenuIconIndex,
    string? WebUrl,
    int? FolderWebIcon,
    int? MenuWebIcon,
    bool HasOwnIcon)
{
    /// <summary>
    /// Missing folder descriptions and module names become empty strings, and IntOr-read columns
    /// always give an int. Notes, WebUrl, the kord pair and both web icons stay nullable.
    /// START_GROUP, IS_ROOT_FOLDER and HAS_OWN_ICON are turned into booleans through IsY.
    /// </summary>
    public static MenuRow FromRow(IDictionary<string, object?> r) => new(
        IdFolder: Common.Cols.IntOr(r, "ID_FOLDER"),
        FolderDescr: Common.Cols.Str(r, "FOLDER_DESCR") ?? "",
        FolderSeq: Common.Cols.IntOr(r, "FOLDER_SEQ"),
        FolderIconIndex: Common.Cols.IntOr(r, "FOLDER_ICON_INDEX"),
        StartGroup: Common.Cols.IsY(r, "START_GROUP"),
        KordApp: Common.Cols.Integer(r, "KORD_APP"),
        SubKordApp: Common.Cols.Integer(r, "SUB_KORD_APP"),
        IdApplicazione: Common.Cols.IntOr(r, "ID_APPLICAZIONE"),
        ModuleName: Common.Cols.Str(r, "MODULE_NAME") ?? "",
        Notes: Common.Cols.Str(r, "NOTES"),
        MenuSeq: Common.Cols.IntOr(r, "MENU_SEQ"),
        IsRootFolder: Common.Cols.IsY(r, "IS_ROOT_FOLDER"),
        MenuIconIndex: Common.Cols.IntOr(r, "MENU_ICON_INDEX"),
        WebUrl: Common.Cols.Str(r, "WEBURL"),
        FolderWebIcon: Common.Cols.Integer(r, "FOLDER_WEB_ICON"),
        MenuWebIcon: Common.Cols.Integer(r, "MENU_WEB_ICON"),
        HasOwnIcon: Common.Cols.IsY(r, "HAS_OWN_ICON"));
}
