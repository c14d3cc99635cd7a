/*
 * Runs the incoming-mail inbox for the current user: listing messages, polling for newer ones,
 * counting unread ones, showing each message's parts and archiving chosen parts into a module
 * record or a Documenti folder. Every public method first goes through Gate, which checks the user
 * and inbox access and loads the user's own IMAP settings. Messages come from PostaImap, and
 * PostaRepository says which message keys and parts are already archived. Archive validates every
 * chosen part before it saves any, then saves them one at a time and returns an outcome for each
 * part plus the distinct hook targets. Settings, limits, document creation and the document read
 * check are delegates, so the test constructor can replace them.
 */
using System.Net;
using Microsoft.Extensions.Logging.Abstractions;
using MimeKit;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Documenti;
using Syrilio.Documenti.Archivio;
using Syrilio.Opzioni;

namespace Syrilio.PostaInArrivo;

/// <summary>Orchestrazione Posta in arrivo: gate, lista, estrazione, archiviazione in Syrilio.</summary>
public class PostaService {
    /// <summary>
    /// Length caps: DescrizioneMax for module descriptions, TitoloMax for Documenti titles and
    /// CodiceMax for codes, applied through PostaRules.Descrizione and Cut.
    /// </summary>
    private const int DescrizioneMax = 1024;
    private const int TitoloMax = 255;
    private const int CodiceMax = 80;
    /// <summary>
    /// Outcome text for a part that was valid at validation time but turned out to be archived when
    /// it was saved.
    /// </summary>
    private const string GiaArchiviata = "Già in Syrilio: archiviata nel frattempo";

    /// <summary>Nomi dei moduli per la casella «Archiviata in».</summary>
    internal static readonly IReadOnlyDictionary<int, string> ModuleNames = new Dictionary<int, string> {
        [4] = "Articoli",
        [5] = "Clienti e fornitori",
        [6] = "Funzioni",
        [7] = "Personale",
        [12] = "Documenti",
        [14] = "Eventi",
        [22] = "Altre anagrafiche",
        [23] = "Interventi",
        [38] = "Progetti",
        [46] = "Privati",
    };

    private readonly CurrentUser _current;
    private readonly PostaAccess _access;
    private readonly PostaImap _imap;
    private readonly PostaRepository _repo;
    private readonly RecordDocumentsGate _gate;
    /// <summary>
    /// Returns null when the user has no own IMAP connection, and Gate turns that into Forbidden.
    /// </summary>
    private readonly Func<int, Task<UserMailConnectionSettings?>> _settings;
    private readonly Func<PostaLimits> _limits;
    /// <summary>
    /// Takes the create input, the user id, the admin flag and a callback that gets the connection,
    /// the transaction and the created ids, so extra rows can be written alongside the document.
    /// </summary>
    private readonly Func<DocCreateInput, int, bool, Action<System.Data.IDbConnection, System.Data.IDbTransaction, DocCreatedIds>, DocCreateResult> _createDocument;
    /// <summary>
    /// Called with the document item id and the user id, and answers whether that user can read
    /// that document.
    /// </summary>
    private readonly Func<int, int, bool> _canReadDocumento;
    private readonly ILogger _log;

    /// <summary>
    /// Wires the delegates to the real services; the limits lambda asks DocumentiRepository for the
    /// maximum size and allowed extensions on every call, not once at construction.
    /// </summary>
    public PostaService(CurrentUser current, PostaAccess access, PostaImap imap, PostaRepository repo,
        RecordDocumentsGate gate, MailConnectionTester mail, DocumentiRepository documenti,
        DocArchivioRepository archivio, ILogger<PostaService> log)
        : this(current, access, imap, repo, gate, mail.LoadOwnImap,
            () => new PostaLimits(documenti.MaxAllowedBytes(), documenti.AllowedUploadExtensions()),
            (input, userId, isAdmin, inTx) => archivio.CreateDocument(input, userId, isAdmin, inTx),
            repo.CanReadDocumento, log) {
    }

    /// <summary>Constructor for tests: injectable settings, limits and document-creation seams.</summary>
    internal PostaService(CurrentUser current, PostaAccess access, PostaImap imap, PostaRepository repo,
        RecordDocumentsGate gate, Func<int, Task<UserMailConnectionSettings?>> settings, Func<PostaLimits> limits,
        Func<DocCreateInput, int, bool, Action<System.Data.IDbConnection, System.Data.IDbTransaction, DocCreatedIds>, DocCreateResult> createDocument,
        Func<int, int, bool> canReadDocumento, ILogger? log = null) {
        _current = current;
        _access = access;
        _imap = imap;
        _repo = repo;
        _gate = gate;
        _settings = settings;
        _limits = limits;
        _createDocument = createDocument;
        _canReadDocumento = canReadDocumento;
        // A missing logger becomes NullLogger, so logging calls need no null checks.
        _log = log ?? NullLogger.Instance;
    }

    public async Task<PostaPaginaDto> List(int skip, int take, string? query, CancellationToken ct) {
        var (_, settings) = await Gate();
        var page = await _imap.List(settings, skip, take, query, ct);
        // UidValidity goes back with the page so the client can send it later to Newer, Parts and
        // Archive.
        return new PostaPaginaDto(page.UidValidity, page.Totale, Rows(page.Messaggi));
    }

    public async Task<PostaNuoviDto> Newer(uint uidValidity, uint afterUid, CancellationToken ct) {
        var (_, settings) = await Gate();
        var mail = await _imap.Newer(settings, uidValidity, afterUid, ct);
        // A null result from _imap.Newer becomes the flag set to true with no rows; any other
        // result becomes false with the rows.
        return mail is null
            ? new PostaNuoviDto(true, Array.Empty<PostaRigaDto>())
            : new PostaNuoviDto(false, Rows(mail));
    }

    public async Task<PostaNonLetteDto> Unread(CancellationToken ct) {
        var (_, settings) = await Gate();
        // Gate sits outside the try, so its failures always propagate, while an IMAP failure other
        // than Forbidden comes back as an error message in the DTO instead of a count.
        try {
            return new PostaNonLetteDto(await _imap.Unread(settings, ct), null);
        } catch (ApiException ex) when (ex.Status != HttpStatusCode.Forbidden) {
            return new PostaNonLetteDto(null, ex.Message);
        }
    }

    public async Task<PostaPartiDto> Parts(uint uidValidity, IReadOnlyList<uint> uids, CancellationToken ct) {
        var (userId, settings) = await Gate();
        // Distinct removes repeated uids and enforces between 1 and 50 messages.
        var messages = await _imap.Messages(settings, uidValidity, Distinct(uids), ct);
        var limits = _limits();
        // Archive rows for all the messages load in one query, and PartsOf then filters them per
        // message.
        var archived = _repo.Archived(messages.Select(m => m.Chiave).Distinct().ToList());
        var defaults = _repo.Defaults();
        return new PostaPartiDto(
            messages.Select(m => new PostaMessaggioDto(
                m.Uid, m.Message.Subject ?? "", Sender(m), m.Ricevuta,
                PartsOf(m, archived, limits, userId))).ToList(),
            defaults.Gruppo, defaults.NoteRevisione);
    }

    public async Task<PostaArchiviaDto> Archive(PostaArchiviaRequest request, CancellationToken ct) {
        var (userId, settings) = await Gate();
        if (request.Parti is null || request.Parti.Count == 0)
            throw ApiException.Validation("parti", "Nessuna parte selezionata da inviare a Syrilio.");
        // Destination checks run before any IMAP fetch, so a user without rights never learns
        // whether the destination exists.
        var dest = request.Destinazione ?? throw ApiException.Validation("destinazione", "Destinazione mancante.");
        // I permessi sono verificati per prima cosa (un utente senza diritti per vedere
        // una destinazione non deve sapere se esiste).
        DocumentiModuleConfig? module = null;
        bool isAdmin = false;
        if (dest.Tipo == "modulo") {
            if (dest.Kord is not { } kord || dest.RecordId is not { } recordId)
                throw ApiException.Validation("destinazione", "Scegliere il record di destinazione.");
            // RequireWrite checks write permission on the record and returns the module
            // configuration that the save step uses later.
            module = _gate.RequireWrite(kord, recordId);
        } else if (dest.Tipo == "documenti") {
            if (dest.IdCartella is not { } idCartella)
                throw ApiException.Validation("cartella", "Scegliere la cartella di Documenti.");
            _current.RequireDocArchivio(Perm.Execute);
            // An archive admin skips the per-folder insert check, and the same flag goes to
            // document creation.
            isAdmin = _current.IsDocArchivioAdmin();
            if (!isAdmin && !_repo.CanInsertInFolder(idCartella, userId))
                throw ApiException.Forbidden("Non si possiede il ruolo per inserire documenti in questa cartella");
        } else {
            throw ApiException.Validation("destinazione", "Destinazione non valida.");
        }

        // Only the uids named in the chosen parts are fetched.
        var messages = await _imap.Messages(settings, request.UidValidity,
            Distinct(request.Parti.Select(p => p.Uid).ToList()), ct);
        var byUid = messages.ToDictionary(m => m.Uid);
        var limits = _limits();
        var archived = _repo.Archived(byUid.Values.Select(m => m.Chiave).Distinct().ToList());

        // Validazione completa prima di creare qualsiasi documento: la richiesta
        // è rifiutata in blocco, nessun documento creato.
        var planned = new List<(PostaParteScelta Scelta, PostaMessaggio Messaggio, PostaPart Parte, byte[] Bytes)>();
        var problemi = new List<string>();
        // A part chosen twice with the same Uid and Indice is handled once, using the first
        // selection's fields.
        foreach (var scelta in request.Parti.DistinctBy(p => (p.Uid, p.Indice))) {
            var messaggio = byUid[scelta.Uid];
            // Parts are rebuilt from the fetched message and the current archive rows, so the
            // index the client sends is checked against the message's real content.
            var parti = PartsOf(messaggio, archived, limits, userId);
            var parte = parti.FirstOrDefault(p => p.Indice == scelta.Indice);
            if (parte is null) { problemi.Add($"«{messaggio.Message.Subject}»: parte non trovata, aggiornare l'elenco."); continue; }
            if (parte.ArchiviataIn is not null) { problemi.Add($"«{parte.Nome}» è già in Syrilio ({parte.ArchiviataIn})."); continue; }
            if (parte.Blocco is not null) { problemi.Add($"«{parte.Nome}»: {parte.Blocco}."); continue; }
            // Only Documenti needs a title, and a blank chosen title is allowed when the part has
            // its own description to fall back on.
            if (dest.Tipo == "documenti" && string.IsNullOrWhiteSpace(scelta.Titolo) && string.IsNullOrWhiteSpace(parte.Descrizione)) {
                problemi.Add($"«{parte.Nome}»: il titolo è obbligatorio."); continue;
            }
            // The part's bytes are pulled out here, so every planned file is in memory before the
            // first save.
            planned.Add((scelta, messaggio, parte, Bytes(messaggio, parte)));
        }
        // All problems are reported together and nothing is created, even if only one part failed.
        if (problemi.Count > 0)
            throw ApiException.ValidationMany(problemi.Select(p => ("parti", p)).ToList());

        var esiti = new List<PostaEsitoParte>();
        var hooks = new List<PostaHookTarget>();
        // Each part saves on its own: a failure is recorded in its outcome and the loop goes on,
        // and parts already saved stay saved.
        foreach (var (scelta, messaggio, parte, bytes) in planned) {
            // The key holds the message key, the part type, the attachment name only for type "A",
            // and the received time; Archived uses it later to mark the part as present.
            var otk = new PostaOtk(messaggio.Chiave, parte.Tipo, parte.Tipo == "A" ? parte.Nome : null, messaggio.Ricevuta);
            try {
                if (module is not null) {
                    // A null document id from ArchiveToModule means the part was already there,
                    // and it is reported as GiaArchiviata.
                    var docId = _repo.ArchiveToModule(module, dest.RecordId!.Value,
                        PostaRules.Extension(parte), bytes, PostaRules.Descrizione(scelta.Descrizione, parte.Descrizione, DescrizioneMax),
                        scelta.Gruppo, otk, userId);
                    esiti.Add(new PostaEsitoParte(scelta.Uid, parte.Indice, parte.Nome,
                        docId is not null, docId is null ? GiaArchiviata : null, null));
                    if (docId is not null) hooks.Add(new PostaHookTarget(module.Origine, dest.RecordId!.Value));
                } else {
                    // A missing document type becomes 0, the code is trimmed and cut to 80
                    // characters, the title falls back to the part description and is capped at
                    // 255, and blank notes become null.
                    var request2 = new DocCreateInput(
                        dest.IdCartella!.Value, scelta.IdTipoDocumento ?? 0,
                        Cut(scelta.Codice, CodiceMax), PostaRules.Descrizione(scelta.Titolo, parte.Descrizione, TitoloMax),
                        string.IsNullOrWhiteSpace(scelta.Note) ? null : scelta.Note.Trim(), scelta.NoteRevisione, 0,
                        new DocCreateFileSource(bytes, PostaRules.Extension(parte)), null, false, false, false, false);
                    // The callback stores the key on the connection and transaction the creator
                    // passes in, and throws if the created document has no file id.
                    var result = _createDocument(request2, userId, isAdmin,
                        (conn, tx, ids) => _repo.RecordOtk(conn, tx,
                            ids.IdDocFile ?? throw new InvalidOperationException("Documento creato senza file"), otk));
                    var error = CreateError(result);
                    esiti.Add(new PostaEsitoParte(scelta.Uid, parte.Indice, parte.Nome,
                        error is null, error, result.IdDocumento));
                    // Hook target 12 is the Documenti module id, the same key ModuleNames uses for
                    // "Documenti".
                    if (error is null) hooks.Add(new PostaHookTarget(12, result.IdDocumento!.Value));
                }
            } catch (PostaGiaArchiviataException) {
                esiti.Add(new PostaEsitoParte(scelta.Uid, parte.Indice, parte.Nome, false, GiaArchiviata, null));
            } catch (Exception ex) when (ex is not OperationCanceledException) {
                _log.LogError(ex, "Posta in arrivo: archiving part {Indice} of mail {Uid} failed", parte.Indice, scelta.Uid);
                esiti.Add(new PostaEsitoParte(scelta.Uid, parte.Indice, parte.Nome, false, "Errore durante il salvataggio", null));
            }
        }
        // Distinct collapses hook targets that are equal by PostaHookTarget's own equality, such
        // as several parts saved to the same record.
        return new PostaArchiviaDto(esiti, hooks.Distinct().ToList());
    }

    /// <summary>Accesso + connessione IMAP propria, sempre insieme.</summary>
    private async Task<(int UserId, UserMailConnectionSettings Settings)> Gate() {
        // The order is user first, then inbox access, then settings, so a user without access
        // never triggers a settings load.
        var userId = _current.RequireUser().Id;
        _access.Require(userId);
        var settings = await _settings(userId)
            ?? throw ApiException.Forbidden("Posta in arrivo non disponibile per questo utente.");
        return (userId, settings);
    }

    private IReadOnlyList<PostaRigaDto> Rows(IReadOnlyList<PostaHeader> headers) {
        // Keys are compared case-insensitively, and the same rule is used in PartsOf.
        var archived = _repo.Archived(headers.Select(h => h.Chiave).Distinct().ToList())
            .Select(a => a.Chiave).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return headers.Select(h => new PostaRigaDto(
            h.Uid, h.Data, h.Mittente, h.MittenteEmail, h.Oggetto, h.Letta, h.Allegati,
            archived.Contains(h.Chiave))).ToList();
    }

    private IReadOnlyList<PostaPart> PartsOf(PostaMessaggio m, IReadOnlyList<PostaArchivedRow> archived, PostaLimits limits, int userId) {
        // Each archive row for this message gets a location label from Where, which checks the
        // user's read rights on the target.
        var rows = archived.Where(a => string.Equals(a.Chiave, m.Chiave, StringComparison.OrdinalIgnoreCase))
            .Select(a => new PostaArchived(a.Tipo, a.Allegato, Where(a, userId))).ToList();
        var files = PostaMime.Attachments(m.Message).Select(f => new PostaAttachment(f.Nome, f.Bytes.LongLength)).ToList();
        // PostaRules.Parts builds the parts from the subject, the EML size, the attachment names
        // and sizes, the archive rows and the limits.
        return PostaRules.Parts(m.Message.Subject, m.Eml.Length, files, rows, limits);
    }

    /// <summary>Nome presentazione del punto di archiviazione, con la descrizione del
    /// record quando l'utente può leggerlo.</summary>
    private string Where(PostaArchivedRow a, int userId) {
        // A module id missing from ModuleNames falls back to the generic label "Syrilio".
        var label = ModuleNames!.GetValueOrDefault(a.Kord, "Syrilio");
        bool canRead;
        try {
            // Kord 12 is a Documenti item: it needs archive Execute, and then either the admin
            // flag or the per-document read check.
            if (a.Kord == 12) {
                _current.RequireDocArchivio(Perm.Execute);
                canRead = _current.IsDocArchivioAdmin() || _canReadDocumento(a.ItemId, userId);
            } else {
                // When no module has this Origine, FirstOrDefault gives a default pair with a null
                // key, and canRead stays false.
                var entry = DocumentiModules.ByKey.FirstOrDefault(x => x.Value.Origine == a.Kord);
                canRead = entry.Key is not null;
                if (canRead) _gate.RequireRead(entry.Key!, a.ItemId);
            }
        } catch (ApiException) {
            canRead = false;
        }
        // For example, Kord 7 with description "  Nota  " that the user can read gives "Personale
        // - Nota", and if the user can't read it gives "Personale".
        return canRead && !string.IsNullOrWhiteSpace(a.Descr) ? $"{label} - {a.Descr.Trim()}" : label;
    }

    /// <summary>
    /// Type "E" is the whole raw message, and every other part is an attachment whose Indice starts
    /// at 1, so Indice 1 reads element 0.
    /// </summary>
    private static byte[] Bytes(PostaMessaggio m, PostaPart part)
        => part.Tipo == "E"
            ? m.Eml
            : PostaMime.Attachments(m.Message)[part.Indice - 1].Bytes;

    private static string Sender(PostaMessaggio m) {
        var from = m.Message.From.Mailboxes.FirstOrDefault();
        if (from is null) return "";
        // Gives "Name <address>" when a display name exists, the bare address when it doesn't, and
        // "" when there is no From mailbox.
        return string.IsNullOrWhiteSpace(from.Name) ? from.Address : $"{from.Name} <{from.Address}>";
    }

    private static IReadOnlyList<uint> Distinct(IReadOnlyList<uint>? uids) {
        // A null list counts as empty, and repeats are removed before counting, so 60 entries
        // naming 10 uids pass the 50 limit.
        var list = (uids ?? Array.Empty<uint>()).Distinct().ToList();
        if (list.Count == 0) throw ApiException.Validation("uid", "Selezionare almeno una mail.");
        if (list.Count > 50)
            throw ApiException.Validation("uid", "Selezionare al massimo 50 mail per volta.");
        return list;
    }

    private static string? Cut(string? text, int max) {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var s = text.Trim();
        // Blank input gives null and other input is trimmed first, so "  ABCD " with max 2 gives
        // "AB".
        return s.Length <= max ? s : s[..max];
    }

    /// <summary>Messaggio di errore rivolto all'utente (null = ok).</summary>
    internal static string? CreateError(DocCreateResult r) => r.Status switch {
        DocCreateStatus.Success => null,
        DocCreateStatus.Forbidden => "Non si possiede il ruolo per inserire documenti in questa cartella",
        DocCreateStatus.FolderNotFound => "Cartella non trovata",
        DocCreateStatus.TipoNotFound => "Tipo documento non valido",
        DocCreateStatus.DuplicateCode => $"Codice già presente nella cartella «{r.DuplicateFolder}»",
        DocCreateStatus.CodeRequired => "Il codice è obbligatorio per questo tipo di documento",
        DocCreateStatus.ValidationError => "Il titolo è obbligatorio",
        _ => "Documento non creato",
    };
}
