using Syrilio.Common;
using Syrilio.Evento.Domain;

namespace Syrilio.Privati;

/// <summary>
/// Business per la scrittura privato. Consuma l&apos;aggregato <c>PrivatoForm</c> e
/// un <see cref="IPrivatoWriteRepository"/>. Validazione via
/// <c>PrivatoRules.Validate(PrivatoForm, PrivatoTipoFlags)</c>.
///
/// La validazione richiede il lookup dei flag del TipoAnagr selezionato.
/// </summary>
public sealed class PrivatoWriteService
{
    private readonly IPrivatoWriteRepository _repo;

    /// <summary>Campi del form che il guard-merge gestisce.</summary>
    public static readonly IReadOnlyDictionary<string, string> MergedFields =
        new Dictionary<string, string>
        {
            ["IdTipoAnagr"] = "Tipo", ["Codice"] = "Codice",
            ["Cognome"] = "Cognome", ["Nome"] = "Nome",
            ["Indirizzo"] = "Indirizzo", ["Cap"] = "CAP",
            ["Comune"] = "Comune", ["CodProvincia"] = "Provincia",
            ["Telefono"] = "Telefono", ["Cellulare"] = "Cellulare",
            ["Email"] = "E-mail", ["DataNascita"] = "Data di nascita",
            ["LuogoNascita"] = "Luogo di nascita", ["Stato"] = "Stato",
            ["Sesso"] = "Sesso", ["StatoCivile"] = "Stato civile",
            ["CodiceFiscale"] = "Codice fiscale", ["CodStato"] = "Nazione",
            ["IdTitoloDiStudio"] = "Titolo di studio", ["NoteBodyHtml"] = "Note",
        };

    public PrivatoWriteService(IPrivatoWriteRepository repo)
    {
        _repo = repo;
    }

    /// <summary>
    /// INSERT del privato. I flag di tipo vengono ricavati dal TipoAnagr referenziato
    /// (IdTipoAnagr), non dal form, via repository.
    /// Ritorna l&apos;ID assegnato.
    /// </summary>
    public int Create(PrivatoForm form)
    {
        // Type flags come from the stored TipoAnagr, never from the form. Without IdTipoAnagr,
        // Validate gets null flags.
        var flags = form.IdTipoAnagr is { } t ? _repo.LoadTipoFlags(t) : null;
        PrivatoRules.Validate(form, flags);
        return _repo.Create(form,
            NoteHtml.Wrap(form.NoteBodyHtml), NoteHtml.ToPlainText(form.NoteBodyHtml));
    }

    /// <summary>Stessi flag del TipoAnagr su UPDATE (vedi Create).</summary>
    public void Update(int id, PrivatoForm form)
    {
        var flags = form.IdTipoAnagr is { } t ? _repo.LoadTipoFlags(t) : null;
        PrivatoRules.Validate(form, flags);
        // Controllo ottimistico: con baseline si fa il merge per campo,
        // altrimenti si confronta l&apos;hash dello snapshot.
        var loaded = form.Loaded != null
            ? _repo.LoadForMerge(id) : _repo.LoadEditable(id);
        // A missing record is reported as not found before any merge or hash check.
        if (loaded == null)
            throw ApiException.NotFound($"Privato {id} inesistente");
        if (form.Loaded != null)
        {
            // Merge per-campo vs baseline
            if (FieldMerge.Untouched(form, form.Loaded, MergedFields)) return;
            // Fields the user left unchanged take the stored values, so the merged form can differ
            // from the one validated above.
            form = FieldMerge.Merge(form, form.Loaded, PrivatoWriteRepository.FormOf(loaded), MergedFields);
            // The merged IdTipoAnagr may come from the stored record, so its flags are reloaded
            // and the merged form is validated again.
            var mergedFlags = form.IdTipoAnagr is { } mt ? _repo.LoadTipoFlags(mt) : null;
            PrivatoRules.Validate(form, mergedFlags);
        }
        else if (form.SnapshotHash == null
              || form.SnapshotHash != PrivatoSnapshot.Hash(loaded))
        {
            // Without a baseline, a missing hash counts as a conflict, just like a stale one.
            throw ApiException.Conflict("Record modificato da un altro utente");
        }
        // Zero rows updated means the record changed after it was loaded, so this is a conflict
        // rather than not found.
        if (_repo.Update(id, form,
                NoteHtml.Wrap(form.NoteBodyHtml), NoteHtml.ToPlainText(form.NoteBodyHtml),
                loaded) == 0)
        {
            throw ApiException.Conflict("Record modificato da un altro utente");
        }
    }

    /// <summary>
    /// Motivo per cui non si può eliminare il privato, o <c>null</c> se libero.
    /// Collegamenti esistenti → bloccato, con hint sui collegamenti nascosti.
    /// </summary>
    public string? DeleteBlockReason(int id)
    {
        if (!_repo.HasLinks(id)) return null;
        return DeleteBlockMessage.WithHiddenHint(
            "Esistono collegamenti: eliminarli prima di eliminare il privato",
            _repo.HasHiddenLinks(id));
    }

    public void Delete(int id)
    {
        // Delete repeats the block check, so a direct call still refuses a person who has links.
        if (DeleteBlockReason(id) is { } why)
            throw ApiException.Validation("id", why);
        // Cascade via repository
        if (_repo.DeleteCascade(id) == 0)
            throw ApiException.NotFound($"Privato {id} inesistente");
    }

    /// <summary>
    /// Salva le caratterizzazioni del privato. <paramref name="expectedVersion"/>
    /// (token dalla lettura) attiva il check ottimistico vs other-user.
    /// </summary>
    public string? SaveCaratterizzazioni(
        int id, IReadOnlyList<int> ids, string? expectedVersion = null)
        => _repo.SaveCaratterizzazioni(id, ids, expectedVersion);

    /// <summary>Versione corrente delle caratterizzazioni (signature per concorrenza).</summary>
    public string? CaratterizzazioniVersion(int id) => _repo.CaratterizzazioniVersion(id);
}
