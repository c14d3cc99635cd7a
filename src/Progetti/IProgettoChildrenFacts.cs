/*
 * Declares the editable phase fields and two read-only ports of project facts. The first port
 * serves the checks on costs, revenues and activities, and the second serves phase validation.
 * Domain rules call these interfaces instead of querying tables, so the rules stay in the domain.
 * Lookups that take a collection of ids return dictionaries, and for phase types an id that does
 * not exist is missing from the map rather than null.
 */
namespace Syrilio.Progetti;

/// <summary>
/// Each member names one column of the phase table, given in its summary. The members have no
/// explicit values, so order sets their numbers.
/// </summary>
public enum FaseEditField
{
    /// <summary>Descrizione (<c>DESCR_FASE</c>).</summary>
    DescrFase,
    /// <summary>Responsabile (<c>ID_RESPONSABILE</c>).</summary>
    IdResponsabile,
    /// <summary>Data inizio preventivo (<c>DATA_INIZIO_PREV</c>).</summary>
    DataInizioPrev,
    /// <summary>Data fine preventivo (<c>DATA_FINE_PREV</c>).</summary>
    DataFinePrev,
    /// <summary>Data inizio consuntivo (<c>DATA_INIZIO</c>).</summary>
    DataInizio,
    /// <summary>Data fine consuntivo (<c>DATA_FINE</c>).</summary>
    DataFine,
    /// <summary>Percentuale di avanzamento (<c>PERC_AVANZAMENTO</c>).</summary>
    PercAvanzamento,
    /// <summary>Avanzamento manuale (<c>AVANZAMENTO_MANUALE</c>).</summary>
    AvanzamentoManuale,
    /// <summary>Notifica (<c>NOTIFICA</c>).</summary>
    Notifica,
    /// <summary>Visualizzazione gantt (<c>VISUALIZZA_GANTT</c>).</summary>
    VisualizzaGantt,
    /// <summary>Sospesa (<c>SOSPESA</c>).</summary>
    Sospesa,
    /// <summary>Ore di lavoro previste (<c>ORE_LAVORO_PREV</c>).</summary>
    OreLavoroPrev,
    /// <summary>Costo orario (<c>COSTO_ORARIO</c>).</summary>
    CostoOrario,
    /// <summary>Altri costi (<c>ALTRI_COSTI</c>).</summary>
    AltriCosti,
    /// <summary>Ricavi previsti (<c>RICAVI_PREVISTI</c>).</summary>
    RicaviPrevisti,
    /// <summary>Tipo fase (<c>ID_TIPO_FASE</c>).</summary>
    IdTipoFase,
}

/// <summary>
/// I fatti che i controlli sui costi, sui ricavi e sulle attività del progetto vanno a
/// leggere, dichiarati come porta per lasciare la regola nel dominio.
/// </summary>
public interface IProgettoChildrenFacts
{
    /// <summary>
    /// Each of these two checks takes a type id and says whether that cost or revenue type needs an
    /// item.
    /// </summary>
    bool CostoTipoRequiresArticolo(int idTipoCosto);
    bool RicavoTipoRequiresArticolo(int idTipoRicavo);
    (int? MaxAttivita, int? MaxOre) AttivitaParams();
    (string Attivo, string Display) Dipendente(int idDipendente);
    /// <summary>
    /// Sums the employee's hours on that date, leaving out the rows whose ids are in excludeIds; an
    /// empty collection excludes nothing.
    /// </summary>
    decimal SumOreForDipOnDate(int idDipendente, DateTime data, IReadOnlyCollection<int> excludeIds);
}

/// <summary>
/// I fatti che la validazione delle fasi va a leggere sulle tabelle del progetto.
/// </summary>
public interface IProgettoFasiFacts
{
    /// <summary>Date del progetto (<c>DATA_INIZIO</c>/<c>DATA_FINE</c>), se il
    /// progetto esiste.</summary>
    (DateTime? DataInizio, DateTime? DataFine)? ProjectDates();

    /// <summary>Dipendente del responsabile del progetto: <c>null</c> quando il
    /// responsabile non è un utente.</summary>
    int? ProjectResponsabileDipendente();

    /// <summary>Dipendente dell'utente collegato, <c>null</c> se non è collegato.</summary>
    int? UtenteDipendente(int idUtente);

    /// <summary>
    /// The phase rows of the project as a flat list of FaseTreeRow.
    /// </summary>
    List<FaseTreeRow> Tree();
    /// <summary>
    /// Rows for the requested ids only, keyed by integer id; look up with TryGetValue, because an
    /// id may be absent.
    /// </summary>
    Dictionary<int, FasePriorRow> Fasi(IReadOnlyCollection<int> ids);
    /// <summary>Il dizionario dei tipi fase per id: un tipo inesistente manca dalla
    /// mappa.</summary>
    Dictionary<int, TipoFaseRow> TipiFase(IReadOnlyCollection<int> ids);

    /// <summary>
    /// Takes a checklist type id and says whether it has any templates.
    /// </summary>
    bool ChecklistHasTemplates(int idTipoCklist);

    /// <summary>
    /// The phase data read before deleting a phase, and then the references to it that can affect
    /// deletion.
    /// </summary>
    FaseDeleteRow FaseForDelete(int idFase);

    FaseReferenceFlags FaseReferences(int idFase);

    InterfTipoFlags InterfTipo(int idTipoInterf);

    /// <summary>
    /// Pairs of interfaccia id and its optional employee; IdDipendente is null when a row has none.
    /// </summary>
    List<(int IdInterf, int? IdDipendente)> Interfacce();

    /// <summary>
    /// Candidates are returned only for the ids passed in.
    /// </summary>
    List<InterfDeleteCandidate> InterfDeleteCandidates(IReadOnlyList<int> ids);
}
