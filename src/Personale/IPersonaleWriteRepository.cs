/*
 * Write port for staff records. It reads type flags and checks user links, then creates, loads and
 * updates against prior values. Several link checks are read before a cascade delete.
 * Characterizations are saved with a version check.
 */
namespace Syrilio.Personale;

public interface IPersonaleWriteRepository
{
    TipoAnagrFlags LoadTipoFlags(int idTipoAnagr, PersonaleTipoAccess access);
    /// <summary>
    /// excludeIdDipendente leaves that record out of the check, so a record is not counted as
    /// linking its own user.
    /// </summary>
    bool IsUtenteLinkedToOther(int idUtente, int excludeIdDipendente);
    int CreateWithNewId(PersonaleForm f, string noteHtml, string noteTxt);
    IDictionary<string, object?>? LoadEditable(int id);
    IDictionary<string, object?>? LoadForMerge(int id);
    int Update(int id, PersonaleForm f, string noteHtml, string noteTxt, IDictionary<string, object?> prior);
    /// <summary>
    /// The queries up to LinkState are separate facts that callers can read before choosing
    /// DeleteCascade.
    /// </summary>
    bool HasStartedEvento(int id);
    bool HasStartedHiddenEvento(int id);
    bool IsProjectInterface(int id);
    bool IsInDocDistribution(int id);
    Syrilio.Common.RecordLinkState LinkState(int id);
    int DeleteCascade(int id);
    /// <summary>
    /// Riscrive le caratterizzazioni. Se <paramref name="expectedVersion"/> non coincide
    /// con quella attuale non scrive nulla e
    /// restituisce la versione attuale: l'operatore conferma consapevole la sostituzione o
    /// annulla. La versione si legge con <see cref="CaratterizzazioniVersion"/>.
    /// </summary>
    string? SaveCaratterizzazioni(int idDip, IReadOnlyList<int> tipoIds, string? expectedVersion = null);
    /// <summary>
    /// A null result is possible; pass the value read here as expectedVersion to
    /// SaveCaratterizzazioni.
    /// </summary>
    string? CaratterizzazioniVersion(int idDip);
}
