namespace Syrilio.Evento;

/// <summary>
/// Comando "firma" — chiude un evento con la nota dell'operatore,
/// gli orari, la gravità, le righe di firma multipla o singola,
/// i valori Cdata e lo stato pubblico.
/// </summary>
public sealed record EventoFirmaWorkflow(
    int ResultId,
    string Note,
    double? OraPrevista,
    double? OrarioFine,
    int? Gravita,
    IReadOnlyList<FirmaMultipleRow>? Multiple = null,
    FirmaMultipleRow? Single = null,
    IReadOnlyList<Syrilio.Cdata.CdataValueIn>? Cdata = null,
    int? PublicStatusId = null,
    string? PublicNotes = null);

/// <summary>
/// Riga pre-composta per firma multipla.
/// </summary>
public sealed record FirmaMultipleRow(
    System.DateTime? DataPrevista,
    double? OraPrevista,
    double? OrarioFine,
    string Descr,
    int? IdResp,
    bool IsFunction);

/// <summary>
/// Nota di firma per una riga sorella in firma multipla.
/// </summary>
public sealed record FirmaMultipleSiblingForm(
    string Note);
