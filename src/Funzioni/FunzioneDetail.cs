using Syrilio.Common;

namespace Syrilio.Funzioni;

/// <summary>
/// Detail completo di una funzione aziendale, con i campi di <c>MSQ_FUNZIONI</c>
/// e i due flag <see cref="IsFromTemplate"/> e <see cref="HasCollegamenti"/>.
/// </summary>
public sealed record FunzioneDetail(
    int    Id,
    string Cod,
    string Descr,
    bool   Attiva,
    int    Colore,
    int    Forma,
    int    Team,
    bool   VisualizzaMembri,
    string? Note,
    string? SnapshotHash,
    bool   IsFromTemplate,
    bool   HasCollegamenti)
{
    /// <summary>
    /// A row of FunzioneRepository.FindById; SnapshotHash is the hash of its editable columns (all
    /// it selects but the id, the template and the links flag), the same the write service checks an
    /// update against.
    /// </summary>
    public static FunzioneDetail FromRow(IDictionary<string, object?> r) => new(
        Id:               Cols.IntOr(r, "ID_FUNZIONE", 0),
        Cod:              Cols.Str(r, "COD_FUNZIONE") ?? "",
        Descr:            Cols.Str(r, "DESCR_FUNZIONE") ?? "",
        Attiva:           Cols.IsY(r, "ATTIVA"),
        Colore:           Cols.IntOr(r, "COLORE", 0xFFFFFF),
        Forma:            Cols.IntOr(r, "FORMA", 0),
        Team:             Cols.IntOr(r, "TEAM", 1),
        VisualizzaMembri: Cols.IsY(r, "VISUALIZZA_MEMBRI"),
        Note:             Cols.Str(r, "NOTE"),
        SnapshotHash:     FunzioneSnapshot.Hash(r.Where(c => c.Key is not ("ID_FUNZIONE" or "ID_TEMPLATE" or "HAS_COLLEGAMENTI"))
                              .ToDictionary(c => c.Key, c => c.Value, StringComparer.Ordinal)),
        IsFromTemplate:   Cols.Integer(r, "ID_TEMPLATE") is not null,
        HasCollegamenti:  Cols.IsY(r, "HAS_COLLEGAMENTI"));
}
