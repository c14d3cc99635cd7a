using Syrilio.Checklist;
using Syrilio.Common;

namespace Syrilio.Checklist;

/// <summary>
/// Scrittura di anagrafica + domande check list.
/// </summary>
public class ChecklistWriteService(ChecklistRepository read, ChecklistWriteRepository write)
{
    /// <summary>Inserisce testata + domande in una sola transazione, restituisce il nuovo id.</summary>
    public virtual int Create(ChecklistSaveForm form)
    {
        var descr = form.Descr?.Trim() ?? string.Empty;
        var tipologia = form.Tipologia?.Trim() ?? string.Empty;
        ChecklistRules.Require(descr, tipologia, Texts(form));
        return write.Create(descr, tipologia, form.Domande);
    }

    /// <summary>La tipologia resta modificabile solo dall'amministratore.</summary>
    public virtual void Save(int id, ChecklistSaveForm form, bool isAdministrator)
    {
        var loadedTipologia = read.Tipologia(id) ?? throw ApiException.NotFound("Check list non trovata");
        var descr = form.Descr?.Trim() ?? string.Empty;
        // A non-administrator always keeps the stored tipologia, whatever the form sends.
        var tipologia = isAdministrator ? form.Tipologia?.Trim() ?? string.Empty : loadedTipologia;
        ChecklistRules.Require(descr, tipologia, Texts(form));
        // A loaded header is built only when the form sends the loaded description; for a
        // non-administrator the loaded tipologia equals the stored one, so the merge never sees it
        // as changed.
        var loadedTestata = form.LoadedDescr == null
            ? null
            : new ChecklistTestata(form.LoadedDescr.Trim(), isAdministrator ? form.LoadedTipologia?.Trim() : tipologia);
        // A null Known list is treated as empty.
        write.Save(id, descr, tipologia, form.Domande, form.Known ?? [], form.TestataChanged, form.TestataVersion, loadedTestata);
    }

    /// <summary>Null = cancellabile; altrimenti il messaggio del divieto.</summary>
    public virtual string? DeleteBlockReason(int id)
    {
        // Deletion is refused while any project phase type uses this check list; the message lists
        // them.
        var usate = read.UsedByTipiFase(id);
        return usate.Count == 0
            ? null
            : "La check list è usata dai tipi fase progetto: " + string.Join(", ", usate);
    }

    /// <summary>Cancella testata e domande della check list.</summary>
    public virtual void Delete(int id)
    {
        var block = DeleteBlockReason(id);
        if (block != null)
        {
            throw ApiException.Validation("id", block);
        }

        // A false result means the header row did not exist.
        if (!write.Delete(id))
        {
            throw ApiException.NotFound("Check list non trovata");
        }
    }

    // I testi delle domande da validare.
    private static List<string> Texts(ChecklistSaveForm form) =>
        form.Domande.Select(d => d.Descrizione).ToList();
}
