using Syrilio.Cdata;

namespace Syrilio.Evento;

/// <summary>
/// Campi personalizzati del modello per il wizard, senza evento: i campi
/// legati a un modulo escono con etichetta e valore vuoti.
/// </summary>
public sealed class WizardCdataReader : IWizardCdataReader
{
    private readonly CdataRepository _cdata;

    public WizardCdataReader(CdataRepository cdata) =>
        _cdata = cdata;

    public IReadOnlyList<CdataSection> ForModello(int modelloId, WizardUserAccess access)
    {
        var sections = _cdata.ForModelloEvento(
            modelloId, access.UserId, access.HasDatiP);
        // Fields tied to a module have no event to take their label and value from, so both are
        // cleared.
        return sections.Select(s => s with
        {
            Fields = s.Fields.Select(f =>
                f.ModuleKind != null ? f with { Label = null, Value = null } : f).ToList(),
        }).ToList();
    }
}
