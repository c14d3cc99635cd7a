namespace Syrilio.AltreAnagrafiche;

/// <summary>
/// Read-only detail view of one record. Identifiers are paired with their display labels, for
/// example IdStato with Stato and IdUbicazione with Ubicazione, so the client can show labels
/// without further lookups.
/// </summary>
public sealed class AltraAnagraficaDetail
{
    public int Id { get; set; }
    /// <summary>
    /// Null when the record has no parent. Cod is built from the codes along the parent chain.
    /// </summary>
    public int? ParentId { get; set; }
    public int TipoCespite { get; set; }
    public int IdTipo { get; set; }
    public int IdStato { get; set; }
    public int? IdReferente { get; set; }
    public int? IdResponsabile { get; set; }
    public int? IdUbicazione { get; set; }
    public int? IdContoFornitore { get; set; }
    public int? IdContoProprieta { get; set; }
    public int? IdUsoStrumento { get; set; }
    /// <summary>Codice alfabetico composto dei parent (B12347, AC12, ecc.). Derivato, non modificabile.</summary>
    public string? Cod { get; set; }
    public string? Descr { get; set; }
    /// <summary>Etichetta leggibile del tipo utenza (codificatore).</summary>
    public string? Tipo { get; set; }
    public string? Stato { get; set; }
    public string? Referente { get; set; }
    public string? Responsabile { get; set; }
    public string? Ubicazione { get; set; }
    public string? Fornitore { get; set; }
    public string? Proprieta { get; set; }
    public string? UsoStrumento { get; set; }
    /// <summary>
    /// Dates travel as strings rather than DateTime, so their format is decided where this object
    /// is filled.
    /// </summary>
    public string? DataAcquisto { get; set; }
    public string? DataEntrataFunzione { get; set; }
    public string? DataDismissione { get; set; }
    public string? DataScadenzaGaranzia { get; set; }
    public string? Identificativo { get; set; }
    public string? Marca { get; set; }
    public string? Modello { get; set; }
    public string? Costruttore { get; set; }
    public string? MatricolaCostruttore { get; set; }
    public int? AnnoCostruzione { get; set; }
    public string? CampoMisura { get; set; }
    public string? CriteriAccettabilita { get; set; }
    public string? Risoluzione { get; set; }
    public bool Immateriale { get; set; }
    public bool BeneUsato { get; set; }
    public bool MarcaturaCe { get; set; }
    public string? NoteTxt { get; set; }
    /// <summary>
    /// The notes are kept twice, as plain text and as an HTML body.
    /// </summary>
    public string? NoteBodyHtml { get; set; }
    /// <summary>True se esiste data/image/anagrafica/{id}.jpg.</summary>
    public bool HasFoto { get; set; }
    /// <summary>True se la sede ha flag 'ubicazione obbligatoria' attivo.</summary>
    public bool UbicazioneObbligatoria { get; set; }
    /// <summary>True se la voce è bloccata da una checklist compilata. In questo caso è consultabile ma non mutabile.</summary>
    public bool Locked { get; set; }
    /// <summary>
    /// When Locked is true the record can still be viewed. These flags decide which actions the
    /// client offers.
    /// </summary>
    public bool CanEdit { get; set; }
    public bool CanDelete { get; set; }
    public bool CanDuplicate { get; set; }
    /// <summary>Tab visibili: generale | referenti | ubicazioni | varie | filiera | datitecnici | note.</summary>
    public IReadOnlyList<string> VisibleTabs { get; set; } = [];
}
