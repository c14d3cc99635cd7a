/*
 * Immutable records that pass data between services: reference prefill entries, a bundle of
 * references with sections and prefills, and the identifiers returned for a created evento.
 */
using Syrilio;
using Syrilio.Cdata;
using Syrilio.Riferimenti;
using System.Collections.Generic;


namespace Syrilio.Evento.Creation
{
    /// <summary>
    /// The contact fields and the destination description are nullable and may be absent, but
    /// DestinationId is not.
    /// </summary>
    public sealed record MandatoryRefPrefill(
        int TypeId,
        int DestinationId,
        string? DestinationDescr,
        int? ContactId,
        string? ContactDescr,
        IReadOnlyDictionary<int, string> Values,
        int SourceModelloRefId);

    public sealed record MandatoryDataResult(
        IReadOnlyList<AvailableType> Refs,
        IReadOnlyList<CdataSection> Cdata,
        IReadOnlyList<MandatoryRefPrefill> Prefill);

    public sealed record EventoCreationResult(
        int IdEvento,
        string NroEvento,
        string PublicInfoGuid);
}
