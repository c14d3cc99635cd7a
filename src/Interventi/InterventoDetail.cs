namespace Syrilio.Interventi;

/// <summary>
/// What the caller may do with the work order, worked out from its privileges and handed to
/// Draft/Detail, which carry it unchanged on the detail.
/// </summary>
public sealed record InterventoCapabilities(bool CanEdit, bool CanDelete, bool CanClose, bool CanReopen, bool ReadOnly);

/// <summary>
/// A work order as the form shows it: the editable form, the asset it belongs to, the people,
/// program and cost data, its checklist and material checklist, and the option lists of the form.
/// Id 0 is an unsaved draft.
/// </summary>
public sealed class InterventoDetail
{
    public int Id { get; set; }
    public int IdTipoCespite { get; set; }
    public string? Stato { get; set; }
    public InterventoForm Form { get; set; } = new();
    public string? Cespite { get; set; }
    public string? TipoCespite { get; set; }
    public string? Ubicazione { get; set; }
    public string? Proprietario { get; set; }
    public string? NumeroIdentificazione { get; set; }
    public string? ResponsabileBene { get; set; }
    public string? ReferenteBene { get; set; }
    public string? ImmessoDa { get; set; }
    public string? TipoOperazione { get; set; }
    public string? Richiedente { get; set; }
    public string? Esecutore { get; set; }
    public string? EsecutoreFunzione { get; set; }
    public string? Responsabile { get; set; }
    public string? Fornitore { get; set; }
    public string? Esito { get; set; }
    public string? Attuazione { get; set; }
    public string? DataChiusura { get; set; }
    public string? UtenteChiusura { get; set; }
    public string? NoteChiusura { get; set; }
    public decimal CostoRighe { get; set; }
    public decimal CostoTotale { get; set; }
    public decimal CostoPrevisto { get; set; }
    public int GiorniRitardo { get; set; }
    public int ChecklistStatus { get; set; }
    public string? InterventoStatus { get; set; }
    public string? LastValue { get; set; }
    public bool ShowRiferimenti { get; set; }
    public bool ShowCustomData { get; set; }
    public bool HasCollegamenti { get; set; }
    public int? ReferenceTypeId { get; set; }
    public InterventoProgramInfo? Program { get; set; }
    public InterventoCapabilities? Capabilities { get; set; }
    public IReadOnlyList<InterventoCosto> Costi { get; set; } = Array.Empty<InterventoCosto>();
    public IReadOnlyList<InterventoChecklistRow> Checklist { get; set; } = Array.Empty<InterventoChecklistRow>();
    public IReadOnlyList<InterventoChecklistResult> ChecklistResults { get; set; } = Array.Empty<InterventoChecklistResult>();
    public IReadOnlyList<InterventoMaterialRow> MaterialChecklist { get; set; } = Array.Empty<InterventoMaterialRow>();
    public int MaterialChecklistStatus { get; set; }
    public bool MaterialChecklistAcceptAll { get; set; }
    public List<InterventoFunctionChoice> FunctionChoices { get; set; } = new();
    public List<InterventoOption> TipiOperazione { get; set; } = new();
    public List<InterventoOption> Responsabili { get; set; } = new();
    public List<InterventoOption> Fornitori { get; set; } = new();
    public List<InterventoOption> Attuazioni { get; set; } = new();
    public List<InterventoOption> Esiti { get; set; } = new();
    public List<InterventoCostoTipo> TipiCosto { get; set; } = new();
    public List<InterventoArticoloOption> Articoli { get; set; } = new();
}
