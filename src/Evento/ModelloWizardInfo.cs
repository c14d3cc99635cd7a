namespace Syrilio.Evento;

/// <summary>
/// Read-only snapshot of the SYS_MODELLO row the wizard's confirm step references.
/// Fields preserved 1:1 from the v1 projection; <c>Responsabile</c> preserved verbatim
/// (the stored value, NOT re-derived).
/// </summary>
/// <param name="IdClasse">SYS_MODELLO.ID_CLASSE — provenance, substituted on create. The v1 ModelloToCreate has no field for it; the create orchestrator must read it from here.</param>
public sealed record ModelloWizardInfo(
    bool StartFromQmobile,
    string Descr,
    string Titolo,
    string DescrClasse,
    string DescrAmbito,
    string DescrTipologia,
    string Responsabile,
    int? IdAmbito,
    int? IdTipologia,
    string WorkflowType,
    bool SupportPublicInfo,
    string InstructionsHtml,
    int IdClasse);
