using Syrilio.Cdata;
using Syrilio.Common;

namespace Syrilio.Clifor;

/// <summary>
/// CRUD Clifor della scheda: creazione, modifica (diretta con verifica dello snapshot oppure per-campo
/// per il percorso bozza) e cancellazione.
/// </summary>
public sealed class CliforWriteService
{
    private readonly ICliforWriteRepository _repo;

    public CliforWriteService(ICliforWriteRepository repo) => _repo = repo;

    /// <summary>Lunghezza massima della ragione sociale di una ditta prof.</summary>
    public const int ProfDescriptionMaxLength = 60;

    /// <summary>Crea la controparte e ne restituisce l'id.</summary>
    public int Create(CliforForm f)
    {
        // Validation runs before trimming; whitespace-only names are already rejected, so
        // Normalize cannot produce an empty name.
        Validate(f);
        f = Normalize(f);
        return _repo.CreateWithNewId(
            f,
            noteHtml: NoteHtml.Wrap(f.NoteBodyHtml),
            noteTxt: NoteHtml.ToPlainText(f.NoteBodyHtml));
    }

    /// <summary>
    /// Diretto (stateless): il form è completo, tutte le colonne assegnate, snapshot verificato.
    /// Loaded (bozza): per-campo via FieldMerge; il cambio ragione sociale su una anagrafica prof
    /// passa dalla verifica di RenameCascade.
    /// </summary>
    public void Update(int id, CliforForm f)
    {
        Validate(f);
        f = Normalize(f);
        // The draft path reads with LoadForMerge and the direct path with LoadEditable. A null
        // from either means the record no longer exists.
        IDictionary<string, object>? current = f.Loaded != null
            ? _repo.LoadForMerge(id)
            : _repo.LoadEditable(id);
        if (current == null) throw ApiException.NotFound($"Clifor {id} inesistente");

        int? renamedProfId;
        if (f.Loaded != null)
        {
            // The loaded draft is normalized like the input, so a difference only in surrounding
            // spaces does not count as an edit.
            CliforForm modified = Normalize(f.Loaded);
            // Returning here also skips the conflict check and RenameCascade.
            if (FieldMerge.Untouched(f, modified, MergedFields)) return; // niente di cambiato: nessuna scrittura
            f = FieldMerge.Merge(f, modified, FormOf(current), MergedFields);
            // Validated again because the merged form also takes values from the stored row.
            Validate(f);
        }
        else if (f.SnapshotHash == null || !f.SnapshotHash.Equals(CliforSnapshot.Hash(current)))
        {
            // The direct path needs the client's snapshot hash to match the row just read. A
            // missing hash is also a conflict.
            throw ApiException.Conflict("Record modificato da un altro utente");
        }

        // Runs after the merge so it sees the final name. It may throw before anything is written.
        renamedProfId = RenameCascade(id, current, f);
        // Zero rows affected means the row changed or vanished after it was read, and this is
        // reported as a conflict.
        if (_repo.Update(id, f,
                noteHtml: NoteHtml.Wrap(f.NoteBodyHtml),
                noteTxt: NoteHtml.ToPlainText(f.NoteBodyHtml),
                prior: current,
                cascadeProfId: renamedProfId) == 0)
            throw ApiException.Conflict("Record modificato da un altro utente");
    }

    /// <summary>Estrae il form dalla riga letta.</summary>
    public static CliforForm FormOf(IDictionary<string, object> r) => new(
        IdTipo: Cols.Integer(r, "ID_TIPO_CONTO"),
        Stato: Cols.Str(r, "STATO_CONTO"),
        CodConto: Cols.Str(r, "COD_CONTO"),
        RagioneSociale: Cols.Str(r, "RAGIONE_SOCIALE"),
        TipoPersona: Cols.Str(r, "TIPO_PERSONA"),
        CodiceFiscale: Cols.Str(r, "CODICE_FISCALE"),
        PartitaIva: Cols.Str(r, "PARTITA_IVA"),
        Contatto: Cols.Str(r, "CONTATTO_PRINCIPALE"),
        Indirizzo: Cols.Str(r, "INDIRIZZO"),
        Cap: Cols.Str(r, "CAP"),
        Comune: Cols.Str(r, "COMUNE"),
        Provincia: Cols.Str(r, "COD_PROVINCIA"),
        CodStato: Cols.Str(r, "COD_STATO"),
        Telefono: Cols.Str(r, "TELEFONO"),
        Cellulare: Cols.Str(r, "CELLULARE"),
        Fax: Cols.Str(r, "FAX"),
        Email: Cols.Str(r, "E_MAIL"),
        Internet: Cols.Str(r, "INTERNET"),
        NoteBodyHtml: NoteHtml.UnwrapBody(Cols.Str(r, "NOTE_HTML")),
        SnapshotHash: null);

    /// <summary>Motivo per cui la cancellazione è bloccata, dal repository.</summary>
    public string? DeleteBlockReason(int id) => _repo.DeleteBlockReason(id);

    /// <summary>Cancella la controparte; NotFound se nessuna riga è stata toccata.</summary>
    public void Delete(int id)
    {
        if (_repo.Delete(id) == 0) throw ApiException.NotFound($"Clifor {id} inesistente");
    }

    // la ragione sociale si salva senza spazi iniziali/finali
    private static CliforForm Normalize(CliforForm f) => f with { RagioneSociale = f.RagioneSociale?.Trim() };

    private static void Validate(CliforForm f)
    {
        if (string.IsNullOrWhiteSpace(f.RagioneSociale))
            throw ApiException.Validation("ragioneSociale", "La ragione sociale è obbligatoria");
    }

    /// <summary>
    /// Quando si rinomina una ditta prof, restituisce l'id della ditta prof da allineare; null se non applicabile.
    /// La ragione sociale della ditta madre è definita nella chiave di attivazione e non si può modificare.
    /// </summary>
    private int? RenameCascade(int id, IDictionary<string, object> current, CliforForm f)
    {
        // Ordinal comparison, so a change in letter case alone counts as a rename. An unchanged
        // name skips the guard lookup.
        if (string.Equals(Cols.Str(current, "RAGIONE_SOCIALE"), f.RagioneSociale, StringComparison.Ordinal))
            return null;
        CliforRenameGuard guard = _repo.LoadRenameGuard(id);
        if (guard.IsMainCompany)
            throw ApiException.Validation("ragioneSociale",
                "Non è possibile modificare la ragione sociale della ditta madre: è definita nella chiave di attivazione.");
        if (!guard.IsProfCompany) return null;
        // Checked on the trimmed name: 60 characters pass, 61 are rejected.
        if ((f.RagioneSociale?.Length ?? 0) > ProfDescriptionMaxLength)
            throw ApiException.Validation("ragioneSociale",
                $"La ragione sociale di una ditta prof non può superare {ProfDescriptionMaxLength} caratteri.");
        return guard.ProfId;
    }

    /// <summary>Nomi stabili dei campi del merge per-campo.</summary>
    public static readonly IReadOnlyDictionary<string, string> MergedFields = new Dictionary<string, string>
    {
        { nameof(CliforForm.IdTipo), "Tipo" },
        { nameof(CliforForm.Stato), "Stato" },
        { nameof(CliforForm.CodConto), "Codice" },
        { nameof(CliforForm.RagioneSociale), "Ragione sociale" },
        { nameof(CliforForm.TipoPersona), "Tipo persona" },
        { nameof(CliforForm.CodiceFiscale), "Codice fiscale" },
        { nameof(CliforForm.PartitaIva), "Partita IVA" },
        { nameof(CliforForm.Contatto), "Contatto" },
        { nameof(CliforForm.Indirizzo), "Indirizzo" },
        { nameof(CliforForm.Cap), "CAP" },
        { nameof(CliforForm.Comune), "Comune" },
        { "Provincia", "Provincia" },
        { nameof(CliforForm.CodStato), "Nazione" },
        { nameof(CliforForm.Telefono), "Telefono" },
        { nameof(CliforForm.Cellulare), "Cellulare" },
        { nameof(CliforForm.Fax), "Fax" },
        { nameof(CliforForm.Email), "E-mail" },
        { nameof(CliforForm.Internet), "Sito internet" },
        { nameof(CliforForm.NoteBodyHtml), "Note" },
    };
}
