/*
 * Read-only query contracts for project data. One supplies facts about fasi: project dates, the
 * responsible dipendente, the fase tree, batch lookups of fasi and fase types, and the references
 * checked before deleting a fase or interface. The other supplies facts for child records: whether
 * a cost or ricavo type requires an articolo, attivita parameters, dipendente text, and hours
 * already booked.
 */
#nullable enable

namespace Syrilio.Progetti;

public interface IProgettoFasiFacts
{
    (DateTime? Inizio, DateTime? Fine)? ProjectDates();
    int? ProjectResponsabileDipendente();
    int? UtenteDipendente(int idUtente);
    List<FaseTreeRow> Tree();
    /// <summary>
    /// Batch lookups: each takes a collection of ids and returns a dictionary from id to row.
    /// </summary>
    Dictionary<int, FasePriorRow> Fasi(IReadOnlyCollection<int> ids);
    Dictionary<int, TipoFaseRow> TipiFase(IReadOnlyCollection<int> ids);
    bool ChecklistHasTemplates(int idTipoCklist);
    FaseDeleteRow? FaseForDelete(int idFase);
    FaseReferenceFlags FaseReferences(int idFase);
    InterfTipoFlags InterfTipo(int idTipoInterf);
    List<(int Code, int? IdFunzione)> Interfacce();
    List<InterfDeleteCandidate> InterfDeleteCandidates(IReadOnlyList<int> ids);
}

public interface IProgettoChildrenFacts
{
    bool CostoTipoRequiresArticolo(int idTipoCosto);
    bool RicavoTipoRequiresArticolo(int idTipoRicavo);
    (int? HideRiv, int? AddLastAct) AttivitaParams();
    (string Descr, string Note) Dipendente(int idDipendente);
    /// <summary>
    /// excludeIds leaves the given records out of the sum for that dipendente and date.
    /// </summary>
    decimal SumOreForDipOnDate(int idDipendente, DateTime data,
                               IReadOnlyCollection<int> excludeIds);
}
