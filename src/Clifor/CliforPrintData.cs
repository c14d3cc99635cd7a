using Syrilio.Cdata;
using Syrilio.Collegamenti;
using Syrilio.Collegati;
using Syrilio.Contatti;
using Syrilio.Documenti;
using Syrilio.Promemoria;
using Syrilio.Riferimenti;

namespace Syrilio.Clifor
{
    /// <summary>
    /// Complete data set needed to render a Cliente/Fornitore's anagrafica
    /// report. <see cref="CompanyName"/>, <see cref="PrintLogo"/> and all
    /// members after them are optional and default to null.
    /// </summary>
    public sealed record CliforPrintData(
        CliforDetail Detail,
        IReadOnlyList<CliforContatto> Contacts,
        IReadOnlyList<CliforIndirizzo> Addresses,
        IReadOnlyList<Documento> Documents,
        IReadOnlyList<Promemoria.Promemoria> Reminders,
        string? CompanyName = null,
        byte[]? PrintLogo = null,
        IReadOnlyList<CdataSection>? CustomData = null,
        RiferimentiView? References = null,
        IReadOnlyList<DocCollegatoRow>? LinkedDocuments = null,
        CollegamentiView? Links = null,
        CollegamentiView? CustomDataLinks = null,
        IReadOnlyList<CliforProgetto>? Projects = null);
}
