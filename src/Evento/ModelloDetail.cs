using Syrilio.Common;

namespace Syrilio.Evento;

/// <summary>
/// Domain shape of a TEMPLATE_EVENTO row.
/// DescrEventoHtml/InstructionsHtml arrive already as HTML, so the client needs no markdown pipeline.
/// </summary>
/// <remarks>
/// SnapshotHash is computed after the row is loaded; null here.
/// </remarks>
public sealed record ModelloDetail(
    int    Id,
    string Descr,
    string Titolo,
    string WorkflowType,
    bool   Attivo,
    string DescrClasse,
    string DescrAmbito,
    string DescrTipologia,
    string Responsabile,
    string DescrEventoHtml,
    string InstructionsHtml,
    bool   EnableAi,
    string AiPrompt,
    double CostoFisso,
    bool   StartFromQmobile,
    bool   AllowQuickStart,
    bool   SupportPublicInfo,
    bool   LinkRevision,
    int    IdClasse,
    int?   IdAmbito,
    int?   IdTipologia,
    int?   IdUtenteResp,
    bool   IsFunction,
    string SnapshotHash,
    int    NEventi = 0)
{
    /// <summary>
    /// Missing or null ids and counts fall back to 0 rather than throwing; the three optional ids
    /// stay null so an unset scope, type or owner is kept distinct from 0.
    /// </summary>
    public static ModelloDetail FromRow(IDictionary<string, object?> r) => new(
        Id:                Cols.IntOr(r, "ID_TEMPLATE_EVENTO", 0),
        Descr:             Cols.Str(r, "DESCR_TEMPLATE"),
        Titolo:            Cols.Str(r, "DESCR_TITOLO"),
        WorkflowType:      Cols.Str(r, "WORKFLOW_TYPE"),
        Attivo:            Cols.IsY(r, "ATTIVO"),
        DescrClasse:       Cols.Str(r, "DESCR_CLASSE"),
        DescrAmbito:       Cols.Str(r, "DESCR_AMBITO"),
        DescrTipologia:    Cols.Str(r, "DESCR_TIPOLOGIA"),
        Responsabile:      Cols.Str(r, "RESPONSABILE"),
        DescrEventoHtml:   Cols.Str(r, "DESCR_EVENTO_HTML"),
        InstructionsHtml:  Cols.Str(r, "INSTRUCTIONS_HTML"),
        EnableAi:          Cols.IsY(r, "ENABLE_AI"),
        AiPrompt:          Cols.Str(r, "AI_PROMPT"),
        CostoFisso:        Cols.Dbl(r, "COSTO_FISSO") ?? 0,
        StartFromQmobile:  Cols.IsY(r, "START_FROM_QMOBILE"),
        AllowQuickStart:   Cols.IsY(r, "ALLOW_QUICK_START"),
        SupportPublicInfo: Cols.IsY(r, "SUPPORT_PUBLIC_INFO"),
        LinkRevision:      Cols.IsY(r, "LINK_REVISION"),
        IdClasse:          Cols.IntOr(r, "ID_CLASSE", 0),
        IdAmbito:          Cols.Integer(r, "ID_AMBITO"),
        IdTipologia:       Cols.Integer(r, "ID_TIPOLOGIA"),
        IdUtenteResp:      Cols.Integer(r, "ID_UTENTE_RESP"),
        IsFunction:        Cols.IsY(r, "IS_FUNCTION"),
        SnapshotHash:      null!,
        NEventi:           Cols.IntOr(r, "N_EVENTI", 0));
}

/// <summary>
/// The pinned column list whose snapshot the client stores and echoes back as
/// snapshot_hash on PUT, plus the snapshot projection. Status/tags/action/legacy-file
/// are NOT here: they must not invalidate the funzione/modello editor.
/// </summary>
public static class ModelloEditable
{
    /// <summary>
    /// Order and spelling must stay stable: the snapshot is built from these names, and a client
    /// holding a hash from the old list would see every save as a conflict.
    /// </summary>
    public static readonly string[] Columns =
    [
        "DESCR_TEMPLATE", "DESCR_TITOLO", "ID_AMBITO", "ID_TIPOLOGIA", "ID_UTENTE_RESP",
        "IS_FUNCTION", "WORKFLOW_TYPE", "ATTIVO", "COSTO_FISSO", "START_FROM_QMOBILE",
        "ALLOW_QUICK_START", "SUPPORT_PUBLIC_INFO", "LINK_REVISION", "ENABLE_AI",
    ];

    /// <summary>
    /// The snapshot holds only the pinned columns, so edits to any other column of the row leave
    /// the hash unchanged and do not block a save of this editor.
    /// </summary>
    public static Dictionary<string, object?> SnapshotOf(IDictionary<string, object?> row)
    {
        // Missing columns project to null, never a KeyNotFoundException.
        var snap = new Dictionary<string, object?>(Columns.Length, StringComparer.Ordinal);
        // Keys are compared ordinally, so a row whose keys differ in case from these names
        // projects to null for that column.
        foreach (var c in Columns)
            snap[c] = row.TryGetValue(c, out var v) ? v : null;
        return snap;
    }
}
