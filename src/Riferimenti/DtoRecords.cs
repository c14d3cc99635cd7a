namespace Syrilio.Riferimenti;

/// <summary>
/// Tipo di elemento (dato o sezione) disponibile per il modulo,
/// con l'elenco ordinato dei campi da renderizzare.
/// </summary>
public sealed record AvailableType(
    int TypeId,
    string Name,
    int DestKord,
    string? DestModule,
    bool IsCommon,
    int Sequenza,
    IReadOnlyList<RefField> Fields,
    int MandatoryRows = 0,
    bool ShowIntervento = false,
    int DescrWidth = 0,
    int DetailWidth = 0,
    int CdataZoom = 100);

/// <summary>
/// Vista complessiva dei riferimenti: categorie, tipi disponibili e tipi di sezione.
/// </summary>
public sealed record RiferimentiView(
    IReadOnlyList<RefCategory> Categories,
    IReadOnlyList<AvailableType> AvailableTypes,
    IReadOnlyList<AvailableType> SectionTypes);

/// <summary>Voce di selezione generica (<c>{ Id = ... , Descr = ... }</c>).</summary>
public sealed record LookupItem(int Id, string Descr);

/// <summary>
/// Voce della rubrica dei contatti comune: stessa sagomatura di
/// <see cref="LookupItem"/>, in piu' lo stato attivo/non attivo.
/// </summary>
public sealed record ContactItem(int Id, string Descr, bool Attivo);
