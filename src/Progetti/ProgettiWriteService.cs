using Syrilio.Config;
using Syrilio.Common;
using Syrilio.Evento.Domain;

namespace Syrilio.Progetti;

/// <summary>
/// Scrittura dei progetti: creazione, creazione vuota, spostamento nell'albero, aggiornamento
/// dell'intestazione ed eliminazione.
/// </summary>
public class ProgettiWriteService
{
    private const string HasChildProjects = "Non è possibile eliminare un progetto con figli!";

    /// <summary>Campi che il salvataggio di un client unisce con <see cref="FieldMerge"/>
    /// contro un utente che ha salvato nel frattempo (mappa campo del form → label italiana per il
    /// messaggio di conflitto).</summary>
    public static readonly IReadOnlyDictionary<string, string> MergedFields = new Dictionary<string, string>
    {
        ["Cod"] = "Codice", ["Descr"] = "Descrizione", ["IdTipoProgetto"] = "Tipo", ["IdTipoPriorita"] = "Priorità",
        ["IdResponsabile"] = "Responsabile", ["IdConto"] = "Cliente", ["IdArticolo"] = "Articolo",
        ["DataInizioPrev"] = "Inizio previsto", ["DataFinePrev"] = "Fine prevista", ["DataInizio"] = "Inizio", ["DataFine"] = "Fine",
        ["CartellaEsterna"] = "Cartella esterna", ["IdCartellaDoc"] = "Cartella documenti",
        ["ProgettoTipo"] = "Progetto modello", ["NoteBodyHtml"] = "Note",
    };

    private readonly IDbConnectionFactory _db;
    private readonly ProgettiWriteRepository _repo;
    private readonly ProgettoDeleteRepository _delete;
    private readonly ProgettoHeaderSideEffectsRepository _sideEffects;
    private readonly FasiStructuralOpsRepository _fasi;

    public ProgettiWriteService(IDbConnectionFactory db, ProgettiWriteRepository repo,
        ProgettoDeleteRepository deleteRepo = null, ProgettoHeaderSideEffectsRepository sideEffects = null, FasiStructuralOpsRepository fasiRepo = null)
    {
        _db = db;
        _repo = repo;
        // Repositories that are not supplied are built on the same connection factory.
        _delete = deleteRepo ?? new ProgettoDeleteRepository(db);
        _sideEffects = sideEffects ?? new ProgettoHeaderSideEffectsRepository(db);
        _fasi = fasiRepo ?? new FasiStructuralOpsRepository(db);
    }

    public virtual int Create(ProgettoCreateForm input)
    {
        var header = new ProgettoHeaderForm(null, input.DescrProgetto,
            input.IdTipoProgetto, input.IdTipoPriorita, input.IdResponsabile,
            input.IdConto, input.IdArticolo, null, null,
            input.DataInizio.HasValue ? input.DataInizio.Value.Date : null, null, null, null, false, null, null);
        // Flags are read only for a positive type id. Otherwise validation runs with null flags.
        var flags = header.IdTipoProgetto is > 0 ? _repo.TipoFlags(header.IdTipoProgetto.Value) : null;
        ProgettoHeaderRules.Validate(header, flags);
        using var conn = _repo.OpenConnection();
        using var tx = conn.BeginTransaction();
        // The project and its default fase share one transaction. A failure before Commit leaves
        // neither.
        var id = _repo.CreateProgetto(conn, tx, input.IdProgettoPadre, header);
        // Sempre la fase di default, anche per il progetto radice.
        _fasi.EnsureDefaultFase(conn, tx, id);
        tx.Commit();
        return id;
    }

    /// <summary>NUOVO progetto vuoto — root o sotto-progetto, con fase di default, in UNA
    /// transazione. Responsabile = utente corrente, inizio = oggi.</summary>
    public virtual int CreateBlank(ProgettoBlankInput input, int userId)
    {
        // CreateBlank checks only the type id and does not run ProgettoHeaderRules.Validate.
        if (input.IdTipoProgetto <= 0)
            throw ApiException.Validation("idTipoProgetto", "Il tipo di progetto non è stato indicato");
        var header = new ProgettoHeaderForm(null, "Nuovo progetto", input.IdTipoProgetto,
            null, userId, null, null, null, null, DateTime.Today, null, null, null, false, null, null);
        using var conn = _repo.OpenConnection();
        using var tx = conn.BeginTransaction();
        var id = _repo.CreateProgetto(conn, tx, input.IdProgettoPadre, header);
        _fasi.EnsureDefaultFase(conn, tx, id);
        tx.Commit();
        return id;
    }

    /// <summary>Spostamento di un progetto sotto un nuovo padre (o alla radice): la policy
    /// dell'albero verifica i permessi e i cicli, poi si aggiorna il padre e si ritimbra il profilo.</summary>
    public virtual void Move(int id, int? idProgettoPadre, int userId, bool isAdmin, bool pers3, int profId)
    {
        using var conn = _repo.OpenConnection();
        using var tx = conn.BeginTransaction();
        // The tree is read inside the transaction, so the policy checks the same state that the
        // update changes.
        var nodi = _repo.TreeSnapshot(conn, tx);
        ProgettiTreeMovePolicy.Validate(id, idProgettoPadre, userId, isAdmin, pers3, nodi);
        // Zero rows updated is reported as a concurrent edit. Restamping and commit are skipped.
        if (_repo.UpdatePadre(conn, tx, id, idProgettoPadre) == 0)
            throw ApiException.Conflict("Record modificato da un altro utente");
        _repo.RestampProfId(conn, tx, id, profId);
        tx.Commit();
    }

    /// <summary>Porta a mezzanotte le quattro date dell'intestazione (previste ed effettive).</summary>
    private static ProgettoHeaderForm DateOnly(ProgettoHeaderForm f)
        => f with
        {
            DataInizioPrev = f.DataInizioPrev?.Date, DataFinePrev = f.DataFinePrev?.Date,
            DataInizio = f.DataInizio?.Date, DataFine = f.DataFine?.Date,
        };

    /// <summary>Id cartella documento assente, null o non positivo valgono tutti null.</summary>
    private static ProgettoHeaderForm Comparable(ProgettoHeaderForm f)
        => f with { IdCartellaDoc = f.IdCartellaDoc is > 0 ? f.IdCartellaDoc : null };

    /// <summary>Intestazione di una riga editabile (stesso shape di LoadEditable).</summary>
    public static ProgettoHeaderForm FormOf(IDictionary<string, object> r)
        => Comparable(new ProgettoHeaderForm(
            Cols.Str(r, "COD_PROGETTO"), Cols.Str(r, "DESCR_PROGETTO"),
            Cols.Integer(r, "ID_TIPO_PROGETTO"), Cols.Integer(r, "ID_TIPO_PRIORITA"), Cols.Integer(r, "ID_RESPONSABILE"),
            Cols.Integer(r, "ID_CONTO"), Cols.Integer(r, "ID_ARTICOLO"),
            Cols.Dt(r, "DATA_INIZIO_PREV")?.Date, Cols.Dt(r, "DATA_FINE_PREV")?.Date,
            Cols.Dt(r, "DATA_INIZIO")?.Date, Cols.Dt(r, "DATA_FINE")?.Date,
            Cols.Str(r, "CARTELLA_ESTERNA"), Cols.Integer(r, "ID_CARTELLA_DOC"),
            Cols.IsY(r, "PROGETTO_TIPO"), NoteHtml.UnwrapBody(Cols.Str(r, "NOTE_HTML")), null));

    public virtual void Update(int id, ProgettoHeaderForm form, int userId)
    {
        // Dates are cut to midnight before any comparison, so a time of day sent by the client
        // never counts as a change.
        form = DateOnly(form); // solo date, senza ore.

        var current = _repo.LoadEditable(id)
            ?? throw ApiException.NotFound("Progetto non trovato");
        // A payload with Loaded takes a three-way merge against the current row. Without Loaded,
        // the snapshot hash must match the current row. A null hash always ends in a conflict.
        if (form.Loaded is not null)               // salvataggio di campo → fusione
        {                                          // a tre vie con chi ha salvato nel frattempo
            var parziale = Comparable(form);       // solo la proposta del payload client
            var base_ = Comparable(DateOnly(form.Loaded)); // il modulo come caricato
            // An unchanged payload returns before validation and before any write, so no story,
            // message or fase side effects run.
            if (FieldMerge.Untouched(parziale, base_, MergedFields))
                return;                            // nulla cambiato: nessun salvataggio
            // Fields the client did not touch take their values from the current row, so a save
            // made in the meantime is kept.
            form = FieldMerge.Merge(parziale, base_, FormOf(current), MergedFields);
        }
        else if (form.SnapshotHash is null
                 || !form.SnapshotHash.Equals(ProgettoSnapshot.Hash(ProgettoSnapshot.EditableSnapshotOf(current))))
            throw ApiException.Conflict("Record modificato da un altro utente");
        // This is the form before the auto-fix of DataInizioPrev. The default fase is synced from
        // these dates, so keep this line ahead of the auto-fix.
        var before = form;
        form = ProgettoHeaderRules.ApplyDataInizioPrevAutoFix(form);
        var flags = form.IdTipoProgetto is int tipo ? _repo.TipoFlags(tipo) : null;
        ProgettoHeaderRules.Validate(form, flags);
        // Chiusura: tipo con visFasi e fasi ancora aperte → chiusura bloccata.
        var oldFine = Cols.Dt(current, "DATA_FINE");
        // The block applies only when a project goes from open (stored end null) to closed.
        // HasOpenFasi is queried only when the earlier conditions hold.
        bool closeBlocked = form.DataFine != null && oldFine == null
            && flags?.VisFasi == true && _repo.HasOpenFasi(id);
        ProgettoHeaderRules.CheckClose(form, oldFine, closeBlocked);

        // Story messages compare the final form with the row read before the transaction. Their
        // lookups run outside it.
        var (storiaParams, storiaMessaggi) = BuildStoriaPromemoria(form, current);

        // Cambio di responsabile → messaggio al nuovo responsabile.
        var oldResp = Cols.Integer(current, "ID_RESPONSABILE");
        // A responsabile cleared to null does not count as a change and sends no message.
        bool respChanged = form.IdResponsabile is int newResp && oldResp != newResp;

        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // Zero updated rows means the row changed since it was loaded. The transaction is disposed
        // without commit, so nothing here is saved.
        if (_repo.UpdateHeader(conn, tx, id, form, NoteHtml.Wrap(form.NoteBodyHtml),
                NoteHtml.ToPlainText(form.NoteBodyHtml), current) == 0)
            throw ApiException.Conflict("Record modificato da un altro utente");
        // Date dell'intestazione (prima della correzione automatica) → fase di default.
        _sideEffects.SyncDefaultFase(conn, tx, id, before.DataInizioPrev, before.DataFinePrev, before.DataInizio, before.DataFine);
        if (respChanged)
            _sideEffects.SendResponsabileMessage(conn, tx, id, form.IdResponsabile!.Value, userId);
        foreach (var messaggio in storiaMessaggi)
            _sideEffects.InsertStoriaPromemoria(conn, tx, id, storiaParams.IdTipoPromemoria, storiaParams.IdStatoPromemoria, messaggio, userId);
        // Responsabile → fase di interfaccia.
        _fasi.EnsureResponsabileInterfaccia(conn, tx, id);
        tx.Commit();
    }

    /// <summary>Motivo di blocco dell'eliminazione del progetto, o null. Sola lettura — nessuna
    /// modifica.</summary>
    public virtual string DeleteBlockReason(int id)
    {
        using var conn = _delete.OpenConnection();
        if (!_delete.Exists(conn, id)) throw ApiException.NotFound("Progetto non trovato");
        return BlockReason(conn, id);
    }

    public virtual void Delete(int id)
    {
        using var conn = _delete.OpenConnection();
        if (!_delete.Exists(conn, id)) throw ApiException.NotFound("Progetto non trovato");
        // Blocking is checked before the transaction opens, with the same rules as
        // DeleteBlockReason.
        var reason = BlockReason(conn, id);
        if (reason != null) throw ApiException.Validation("eliminazione", reason);
        using var tx = conn.BeginTransaction();
        _delete.DeleteCascade(conn, tx, id);
        tx.Commit();
    }

    /// <summary>Collegamenti → messaggio di blocco (con l'avviso per i collegamenti nascosti);
    /// altrimenti sotto-progetti → <see cref="HasChildProjects"/>; altrimenti null.</summary>
    private string BlockReason(System.Data.IDbConnection conn, int id)
    {
        // Links take precedence. When a project has both links and children, only the link message
        // is returned.
        if (_delete.HasCollegamenti(conn, id))
            return DeleteBlockMessage.WithHiddenHint(
                "Questo record è collegato ad altri, non è possibile eliminarlo. Verifica le dipendenze nella tab Collegamenti.",
                _delete.HasHiddenCollegamenti(conn, id));
        return _delete.HasChildren(conn, id) ? HasChildProjects : null;
    }

    // ============================================================ Story/reminder side effects

    /// <summary>Messaggi di storia per il cambio di responsabile e di priorità, con i parametri
    /// del promemoria letti da ProgettoHeaderSideEffectsRepository.</summary>
    private (ProgettoStoriaParams Params, List<string> Messaggi) BuildStoriaPromemoria(
        ProgettoHeaderForm form, IDictionary<string, object> current)
    {
        // Story parameters are read on every update that reaches this point, even when nothing
        // changes.
        var p = _sideEffects.StoriaParams();
        var messaggi = new List<string>();

        var oldResp = Cols.Integer(current, "ID_RESPONSABILE");
        if (ProgettoStoriaRules.RespChanged(p, oldResp, form.IdResponsabile))
            messaggi.Add(ProgettoStoriaRules.RespMessage(
                _sideEffects.DescrResponsabilePrecedente(oldResp.GetValueOrDefault()),
                _sideEffects.DescrResponsabileNuovo(form.IdResponsabile!.Value)));

        var oldPrio = Cols.Integer(current, "ID_TIPO_PRIORITA");
        if (ProgettoStoriaRules.PrioritaChanged(p, oldPrio, form.IdTipoPriorita))
            messaggi.Add(ProgettoStoriaRules.PrioritaMessage(
                _sideEffects.DescrPriorita(oldPrio), _sideEffects.DescrPriorita(form.IdTipoPriorita)));

        return (p, messaggi);
    }
}
