/*
 * Validates employee forms and writes them through the repository, storing notes both as wrapped
 * HTML and as plain text. Create and Update both pass through Validate, which checks the tipo
 * against the caller's access, then the form rules, then the user link. Update has two concurrency
 * paths. When the form carries the values it loaded, the user's edits are merged onto the current
 * row. Otherwise a snapshot hash must match the stored row. Delete runs the same checks that
 * DeleteBlockReason exposes to callers.
 */
using Syrilio.Common;
using Syrilio.Evento.Domain;

namespace Syrilio.Personale;

public sealed class PersonaleWriteService {
  private readonly IPersonaleWriteRepository _repo;
  public PersonaleWriteService(IPersonaleWriteRepository repo) => _repo = repo;

  /// <summary>
  /// Returned as the validation message when the tipo exists but its flags say the caller cannot
  /// see it.
  /// </summary>
  public const string TipoNonVisibile =
      "Non hai il ruolo per vedere il personale di questo tipo: scegli un altro tipo.";

  /// <summary>
  /// Passes 0 as the id to exclude, because the record does not exist yet.
  /// </summary>
  public int Create(PersonaleForm f, PersonaleTipoAccess access) {
    Validate(f, 0, access);
    return _repo.CreateWithNewId(f, NoteHtml.Wrap(f.NoteBodyHtml), NoteHtml.ToPlainText(f.NoteBodyHtml));
  }

  public void Update(int id, PersonaleForm f, PersonaleTipoAccess access) {
    Validate(f, id, access);
    // The merge path loads the row in merge form, while the hash path loads the editable form that
    // PersonaleSnapshot hashes.
    var cur = f.Loaded != null ? _repo.LoadForMerge(id) : _repo.LoadEditable(id);
    if (cur == null) throw ApiException.NotFound($"Dipendente {id} inesistente");
    if (f.Loaded != null) {
      // If none of the merged fields differ from what the user loaded, nothing is written.
      if (FieldMerge.Untouched(f, f.Loaded, MergedFields)) return;
      // The user's changes are laid over the current stored values. The result is validated again,
      // because fields taken from another user's edits may break the rules.
      f = FieldMerge.Merge(f, f.Loaded, PersonaleWriteRepository.FormOf(cur), MergedFields);
      Validate(f, id, access);
    } else if (f.SnapshotHash == null || !f.SnapshotHash.Equals(PersonaleSnapshot.Hash(cur))) {
      // A missing or different snapshot hash means the row changed after it was read.
      throw ApiException.Conflict("Record modificato da un altro utente");
    }
    // Zero affected rows is treated as a concurrent change; cur is passed along with the form.
    if (_repo.Update(id, f, NoteHtml.Wrap(f.NoteBodyHtml), NoteHtml.ToPlainText(f.NoteBodyHtml), cur) == 0)
      throw ApiException.Conflict("Record modificato da un altro utente");
  }

  // null se eliminabile; altrimenti il messaggio di blocco
  public string? DeleteBlockReason(int id) {
    // Checks run in a fixed order and the first block found wins: links, started events, project
    // interface, then document distribution.
    var st = _repo.LinkState(id);
    if (st.HasLinks)
      return DeleteBlockMessage.WithHiddenHint(
          "Questo record è collegato ad altri, non è possibile eliminarlo. Verifica le dipendenze nella tab Collegamenti.",
          st.HasHiddenLinks);
    // The hidden hint here depends on hidden started events, not hidden links.
    if (_repo.HasStartedEvento(id))
      return DeleteBlockMessage.WithHiddenHint(
          "Il dipendente ha avviato eventi: impossibile eliminare",
          _repo.HasStartedHiddenEvento(id));
    if (_repo.IsProjectInterface(id)) return "Il dipendente è interfaccia di progetto: impossibile eliminare";
    if (_repo.IsInDocDistribution(id))
      return "Il dipendente è in una lista di distribuzione documenti: impossibile eliminare";
    return null;
  }

  public void Delete(int id) {
    // A block reason becomes a validation error on "id"; zero rows deleted means the employee was
    // not found.
    var reason = DeleteBlockReason(id);
    if (reason != null) throw ApiException.Validation("id", reason);
    if (_repo.DeleteCascade(id) == 0) throw ApiException.NotFound($"Dipendente {id} inesistente");
  }

  /// <summary>
  /// A null list is sent as an empty list; expectedVersion is forwarded unchanged.
  /// </summary>
  public string? SaveCaratterizzazioni(int id, IReadOnlyList<int> tipoIds,
                                       string? expectedVersion = null) =>
      _repo.SaveCaratterizzazioni(id, tipoIds ?? new List<int>(), expectedVersion);

  public string? CaratterizzazioniVersion(int id) => _repo.CaratterizzazioniVersion(id);

  private void Validate(PersonaleForm f, int excludeIdDipendente, PersonaleTipoAccess access) {
    // Rejects a null, zero or negative tipo before any lookup.
    if (f.IdTipoAnagr is null or <= 0) throw ApiException.Validation("idTipoAnagr", "Il tipo è obbligatorio");
    // The flags depend on the caller's access, so the same tipo can be visible to one caller and
    // hidden from another.
    var flags = _repo.LoadTipoFlags(f.IdTipoAnagr.Value, access);
    if (flags == null) throw ApiException.Validation("idTipoAnagr", "Tipo anagrafica inesistente");
    if (!flags.VisibleToCaller)
      throw ApiException.Validation("idTipoAnagr", TipoNonVisibile);
    PersonaleRules.Validate(f, flags);
    // The employee being edited is excluded, so its own link to the user does not count as a
    // conflict.
    if (f.IdUtente.HasValue && _repo.IsUtenteLinkedToOther(f.IdUtente!.Value, excludeIdDipendente))
      throw ApiException.Validation("idUtente", "L'utente è già collegato a un altro dipendente");
  }

  // Campi elementari del form Personale usati da FieldMerge.
  public static readonly IReadOnlyDictionary<string, string> MergedFields =
      new Dictionary<string, string> {
        ["IdTipoAnagr"] = "Tipo",
        ["Cognome"] = "Cognome",
        ["Nome"] = "Nome",
        ["CodiceFiscale"] = "Codice fiscale",
        ["Sesso"] = "Sesso",
        ["StatoCivile"] = "Stato civile",
        ["DataNascita"] = "Data di nascita",
        ["LuogoNascita"] = "Luogo di nascita",
        ["CodProvinciaNascita"] = "Provincia di nascita",
        ["CodStatoNascita"] = "Nazione di nascita",
        ["Indirizzo"] = "Indirizzo",
        ["Cap"] = "CAP",
        ["Comune"] = "Comune",
        ["CodProvincia"] = "Provincia",
        ["CodStato"] = "Nazione",
        ["Telefono"] = "Telefono",
        ["Cellulare"] = "Cellulare",
        ["Email"] = "E-mail personale",
        ["EmailSecondaria"] = "E-mail aziendale",
        ["TelefonoAz"] = "Telefono aziendale",
        ["CellulareAz"] = "Cellulare aziendale",
        ["IdUtente"] = "Utente",
        ["NroMatricola"] = "Matricola",
        ["Stato"] = "Stato",
        ["IdTipoRapporto"] = "Tipo rapporto",
        ["PartTime"] = "Part time",
        ["DataAssunzione"] = "Data assunzione",
        ["DataScadenzaProva"] = "Scadenza prova",
        ["DataCessazione"] = "Data cessazione",
        ["CostoOrario"] = "Costo orario",
        ["AddebitoOrario"] = "Addebito orario",
        ["IdTitoloDiStudio"] = "Titolo di studio",
        ["ExtCode"] = "Codice esterno",
        ["NoteBodyHtml"] = "Note",
      };
}
