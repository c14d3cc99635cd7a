namespace Syrilio.Evento;

/// <summary>
/// Chiave-valore dei campi del Modello letti per l'avvio del workflow (invariante 5) — in
/// forma tipata: ServiceCase costruisce il vocabolario nome/valore da qui senza
/// trasportare rowset SqlServer. Risoluzione ristretta a chiave primaria.
/// </summary>
public sealed class ModelloReader(EventoRepository repo) : IModelloReader
{
    /// <summary>
    /// Returns null for an unknown id; no access check is done here, the lookup is by primary key
    /// only.
    /// </summary>
    public ModelloWizardInfo? Get(int modelloId)
    {
        // The field order in the constructor call must match ModelloWizardInfo's positional
        // parameters.
        var r = repo.FindModelloDetail(modelloId);
        return r is null ? null : new ModelloWizardInfo(
            r.StartFromQmobile, r.Descr, r.Titolo, r.DescrClasse,
            r.DescrAmbito, r.DescrTipologia, r.Responsabile, r.IdAmbito, r.IdTipologia,
            r.WorkflowType, r.SupportPublicInfo, r.InstructionsHtml, r.IdClasse);
    }
}
