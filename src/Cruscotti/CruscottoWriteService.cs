using System;
using System.Collections.Generic;
using Syrilio.Common;

namespace Syrilio.Cruscotti;

/// <summary>Scrittura dei cruscotti: validazione e trim del form prima del repository.</summary>
public class CruscottoWriteService(CruscottiWriteRepository repo)
{
    static CruscottoWriteForm Validate(CruscottoWriteForm f)
    {
        var titolo = f.Titolo?.Trim();
        if (string.IsNullOrEmpty(titolo)) throw ApiException.Validation("titolo", "Il titolo è obbligatorio");
        // Only types 1 to 3 are accepted. Type 3 also needs a non-zero command id.
        if (f.Tipo is < 1 or > 3) throw ApiException.Validation("tipo", "Tipo cruscotto non valido");
        if (f.Tipo == 3 && f.IdQappCommand is null or 0) throw ApiException.Validation("idQappCommand", "Un cruscotto QApp richiede un comando");
        var gruppo = f.Gruppo?.Trim();
        if (string.IsNullOrEmpty(gruppo)) throw ApiException.Validation("gruppo", "Il gruppo è obbligatorio");
        // The trimmed values replace the raw ones, so the repository and the merge comparison see
        // the normalised form.
        return f with { Titolo = titolo, Descr = f.Descr?.Trim(), Gruppo = gruppo };
    }

    /// <summary>Numero del nuovo cruscotto; <paramref name="userIds"/> (default vuoto) sono gli utenti abilitati.</summary>
    public int Create(CruscottoWriteForm f, IReadOnlyCollection<int>? userIds = null)
    {
        // Null userIds becomes an empty list, so the dashboard is created with no enabled users.
        return repo.Insert(Validate(f), userIds ?? Array.Empty<int>());
    }

    /// <summary>Duplica il cruscotto <paramref name="sourceId"/> con i dati del form e gli utenti indicati.</summary>
    public int DuplicateFrom(int sourceId, CruscottoWriteForm f, IReadOnlyCollection<int> userIds)
    {
        var clean = Validate(f);
        int id = repo.DuplicateFrom(sourceId, clean, userIds);
        // The repository returns 0 when the source dashboard does not exist.
        if (id == 0) throw ApiException.NotFound($"Cruscotto {sourceId} inesistente");
        return id;
    }

    /// <summary>Form dai campi editabili letti dal database.</summary>
    public static CruscottoWriteForm FormOf(IDictionary<string, object?> r) => new(
        Cols.Str(r, "TITOLO_QUERY"), Cols.Str(r, "DESCR_QUERY"), Cols.Str(r, "DESCR_GRUPPO"),
        Cols.IntOr(r, "TIPO_TYPE", 0), Cols.IsY(r, "IS_COMP_DASH_BOARD"), Cols.IsY(r, "HIDDEN"),
        Cols.Integer(r, "ID_QAPP_COMMAND"), r.TryGetValue("CODICE_QUERY", out var q) ? q as string : null, null);

    public void Update(int id, CruscottoWriteForm f)
    {
        var c = Validate(f);
        var editable = repo.LoadEditable(id) ?? throw ApiException.NotFound($"Cruscotto {id} inesistente");
        // Confronto per campo: si aggiornano solo i campi che chi salva ha realmente modificato.
        if (c.Loaded is not null)
        {
            // If every field matches what was originally loaded, the save changes nothing and
            // returns without writing.
            if (FieldMerge.Untouched(c, c.Loaded, MergedFields)) return;
            // Fields changed by this user are taken over the current database values; the merged
            // form is validated again because it may mix both sources.
            c = Validate(FieldMerge.Merge(c, c.Loaded, FormOf(editable), MergedFields));
        }
        else if (c.SnapshotHash is null || !c.SnapshotHash.Equals(CruscottoSnapshot.Hash(editable)))
            throw ApiException.Conflict("Cruscotto modificato da un altro utente: ricarica la scheda");
        var n = repo.Update(id, c, editable);
        // Zero affected rows means the row changed after LoadEditable, so this is reported as a
        // conflict too.
        if (n == 0) throw ApiException.Conflict("Cruscotto modificato da un altro utente: ricarica la scheda");
    }

    /// <summary>Cambio del tipo di grafico del cruscotto, con controllo del tipo atteso.</summary>
    public void SetChartDiagram(int id, CruscottoChartDiagramForm f)
    {
        if (!CruscottoChartDiagram.IsKind(f.Diagram)) throw ApiException.Validation("diagram", "Tipo di grafico non valido");
        // Outcomes not listed here, such as success, fall through without an exception.
        switch (repo.SetChartDiagram(id, f.Expected, f.Diagram))
        {
            case ChartDiagramOutcome.NotFound: throw ApiException.NotFound($"Cruscotto {id} inesistente");
            case ChartDiagramOutcome.NoChart: throw ApiException.Validation("diagram", "Il cruscotto non ha un grafico");
            case ChartDiagramOutcome.Conflict: throw ApiException.Conflict("Il tipo di grafico è stato modificato da un altro utente: ricarica la scheda.");
        }
    }

    public void Delete(int id)
    {
        if (repo.DeleteCascade(id) == 0) throw ApiException.NotFound($"Cruscotto {id} inesistente");
    }

    public List<string> Groups() => repo.Groups();

    public List<CruscottoUserDto> Users() => repo.Users();

    public List<int> Permessi(int id)
    {
        if (!repo.Exists(id)) throw ApiException.NotFound($"Cruscotto {id} inesistente");
        return repo.Permessi(id);
    }

    /// <summary>Versione corrente dei permessi del cruscotto.</summary>
    public string? PermessiVersion(int id) => repo.PermessiVersion(id);

    /// <summary>Versione corrente della pianificazione mail del cruscotto.</summary>
    public string? MailsenderVersion(int id) => repo.MailsenderVersion(id);

    /// <summary>Risincronizza gli utenti abilitati al cruscotto, con la versione attesa; restituisce la nuova versione.</summary>
    public string? SetPermessi(int id, int[] userIds, string? expectedVersion = null)
    {
        if (!repo.Exists(id)) throw ApiException.NotFound($"Cruscotto {id} inesistente");
        // A null array empties the list of enabled users. The repository checks the expected
        // version.
        return repo.ResyncPermessi(id, userIds ?? Array.Empty<int>(), expectedVersion);
    }

    /// <summary>Scrive la pianificazione mail del cruscotto, con la versione attesa; restituisce la nuova versione.</summary>
    public string? SetMailsender(int id, CruscottoMailsenderForm f, string? expectedVersion = null)
    {
        if (!repo.Exists(id)) throw ApiException.NotFound($"Cruscotto {id} inesistente");
        if (f.RecurrenceType is < 0 or > 3) throw ApiException.Validation("recurrenceType", "Ricorrenza non valida");
        // A null return from the repository is reported as a missing dashboard.
        return repo.UpdateMailsender(id, f, expectedVersion) ?? throw ApiException.NotFound($"Cruscotto {id} inesistente");
    }

    /// <summary>Segna il destinatario per l'invio immediato di prova; restituisce l'esito del repository.</summary>
    public bool TestRecipient(int recipientId)
    {
        var (n, ok) = repo.SetSendImmediate(recipientId);
        // n counts the matched recipients; ok is returned separately as the result of the test
        // send.
        if (n == 0) throw ApiException.NotFound($"Destinatario {recipientId} inesistente");
        return ok;
    }

    /// <summary>Etichette UI dei campi del form, per il confronto delle modifiche concorrenti.</summary>
    public static readonly IReadOnlyDictionary<string, string> MergedFields = new Dictionary<string, string>
    {
        ["Titolo"] = "Titolo", ["Descr"] = "Descrizione", ["Gruppo"] = "Gruppo", ["Tipo"] = "Tipo",
        ["IsCompDashboard"] = "Cruscotto aziendale", ["Hidden"] = "Nascosto", ["IdQappCommand"] = "Comando Qapp", ["CodiceQuery"] = "Query",
    };
}
