using Syrilio.Cdata;
using Syrilio.Riferimenti;

namespace Syrilio.Evento.Creation;

/// <summary>Valore reale di un riferimento obbligatorio: tipo + destinazione + valori per il/i campo/i.</summary>
/// <param name="SourceModelloRefId">Riferimento dichiarativo di origine (<c>q.modello_rif</c>), opzionale.</param>
public sealed record MandatoryRefIn(
    int TypeId,
    int DestinationId,
    int? ContactId,
    IReadOnlyList<RefValueIn> Values,
    int? SourceModelloRefId = null);

/// <summary>Traccia opzionale di provenienza del record.</summary>
public sealed record SourceRefIn(int IdReferenceType, int IdDestRecord, int? IdContatto);

/// <summary>
/// Input per la creazione di un <c>q.evento</c>: i campi sono scalari/DTO. <paramref name="FirstDisp"/> è
/// l'override esplicito di <c>q.evento.iddisposizione</c>.
/// </summary>
public sealed record EventoCreationInput(
    int ModelloId,
    DateTime DataEvento,
    int? IdAmbito,
    int? IdTipologia,
    int? IdUtenteResp,
    string Titolo,
    int? IdExecFirstDisp = null,
    bool ExecFirstDispIsFunction = false,
    IReadOnlyList<MandatoryRefIn>? MandatoryRefs = null,
    IReadOnlyList<CdataValueIn>? Cdata = null,
    int? ParentDomandaId = null,
    string? DescrEventoHtml = null,
    bool AllowReadonlyCdata = false,
    IReadOnlyList<DispExecutorIn>? DisposizioniExecutors = null,
    FirstDispOverride? FirstDisp = null)
{
    /// <summary>
    /// Declared outside the positional list, so it is set only through an object initializer or a
    /// with-expression, and Deconstruct does not return it. It still counts in record equality.
    /// Null means the record carries no source trace.
    /// </summary>
    public SourceRefIn? SourceRef { get; init; }
}
