/*
 * Immutable records the favourites menu is built from: items split into module and document lists,
 * and saved filters split into personal and Aziendali lists.
 */
namespace Syrilio.Preferiti;

public sealed record PreferitoItem(int Id, int KordApp, int ObjId, string Descrizione,
    string Nome, string Modulo, bool Aziendale, string? Revisione = null,
    int? IdDocumento = null, int? IdCartella = null);

public sealed record PreferitoFiltro(int Id, int KordApp, int? SubModuleId, string Nome, string Modulo);

public sealed record PreferitiGruppo(IReadOnlyList<PreferitoItem> Moduli, IReadOnlyList<PreferitoItem> Documenti);

public sealed record PreferitiFiltri(IReadOnlyList<PreferitoFiltro> Personali, IReadOnlyList<PreferitoFiltro> Aziendali);
