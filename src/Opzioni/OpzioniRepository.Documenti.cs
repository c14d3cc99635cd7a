/*
 * Reads and writes the documents options: the parameters row without its password columns, the
 * extra notification recipients of a document type (NTF_RECIPIENTS rows under KORD_APP 13), the
 * employee and contact pickers, the cleanup of distribution-list rows of former employees, and the
 * event checklist lookups. Each method opens its own connection. Only the recipients save uses a
 * transaction, and inside it runs a version check, a full delete and reinsert, the NOTIFY_OTHERS
 * summary update and a fresh version read, in that order.
 */
using Dapper;
using Syrilio.Common;
using Syrilio.Evento;

namespace Syrilio.Opzioni;

/// <summary>
/// Documents options (other recipients of a document type's notifications, recipient pickers,
/// distribution lists) and the event checklist lookups.
/// </summary>
public sealed partial class OpzioniRepository
{
    /// <summary>Notification recipients of a document type: NTF_RECIPIENTS of the documents options app (13).</summary>
    private const int DocumentTypeRecipientsKord = 13;

    /// <summary>
    /// The same SQL feeds both DataVersion.Read and DataVersion.Check, so the version a client
    /// reads and the one checked on save cover the same rows: the type row's existence plus its P,
    /// C and O recipients. The 13 here must stay equal to DocumentTypeRecipientsKord.
    /// </summary>
    private const string DocumentTypeAltriVersionSql = """
        SELECT 1 AS P FROM DOC_TIPI_DOCUMENTO{LOCK} WHERE ID_TIPO_DOCUMENTO=@id;
        SELECT ID_RECIPIENT, RECIPIENT_TYPE, RECPIENT_VALUE, EMAIL, NOTES FROM NTF_RECIPIENTS
        WHERE KORD_APP=13 AND MAIN_ID=@id AND RECIPIENT_TYPE IN ('P','C','O')
        """;

    /// <summary>Document features the options pages show (whether the parameters row exists and archive options).</summary>
    public object LoadDocumentiFeatures()
    {
        using var c = _db.Create();
        // Dapper's dynamic row is an IDictionary, so columns can be filtered by name: any key
        // containing PASSWORD or UPWD, in any case, is dropped. With no DOC_PARAMETRI row the
        // result is an empty dictionary, not null.
        return c.QueryFirstOrDefault(sql: "SELECT TOP 1 * FROM DOC_PARAMETRI") is IDictionary<string, object?> row
            ? row.Where(kv => !kv.Key.Contains("PASSWORD", StringComparison.OrdinalIgnoreCase) && !kv.Key.Contains("UPWD", StringComparison.OrdinalIgnoreCase))
                .ToDictionary(kv => kv.Key, kv => kv.Value)
            : new Dictionary<string, object?>();
    }

    /// <summary>
    /// Callers use this token as the expectedVersion passed to SaveDocumentTypeAltriRecipients.
    /// </summary>
    public string DocumentTypeAltriRecipientsVersion(int id) => DataVersion.Read(_db, DocumentTypeAltriVersionSql, new { id });

    public IReadOnlyList<NotificaAltroRecipient> LoadDocumentTypeAltriRecipients(int id)
    {
        using var c = _db.Create();
        // RTRIM strips trailing blanks from the type and value. A null RECPIENT_VALUE becomes '0',
        // and any text that int.TryParse rejects also maps to 0. A null type falls back to "O",
        // and the NOTES column is carried as Rvalue.
        return c.Query(sql: """
            SELECT ID_RECIPIENT AS Id, RTRIM(RECIPIENT_TYPE) AS Type, RTRIM(ISNULL(RECPIENT_VALUE,'0')) AS RecValue, NOTES AS Rvalue, EMAIL AS Email
            FROM NTF_RECIPIENTS WHERE KORD_APP=@kord AND MAIN_ID=@id AND RECIPIENT_TYPE IN ('P','C','O')
            ORDER BY RECIPIENT_TYPE, ID_RECIPIENT
            """, param: new { id, kord = DocumentTypeRecipientsKord })
            .Select(r => new NotificaAltroRecipient(Convert.ToInt32(r.Id), (string?)r.Type ?? "O",
                int.TryParse((string?)r.RecValue, out int v) ? v : 0, (string?)r.Rvalue ?? "", (string?)r.Email ?? ""))
            .ToList();
    }

    /// <summary>Replaces the other recipients of a document type and its NOTIFY_OTHERS text.</summary>
    public NotificaAltriSaved SaveDocumentTypeAltriRecipients(int id, IReadOnlyList<NotificaAltroRecipient> recipients, string? expectedVersion)
    {
        // Validation runs before a connection is opened, so a single blank e-mail rejects the
        // whole list and nothing is written.
        foreach (var r in recipients)
            if (string.IsNullOrWhiteSpace(r.Email))
                throw ApiException.Validation("email", "Indicare l'indirizzo e-mail di ogni destinatario.");
        using var c = _db.Create();
        c.Open();
        using var tx = c.BeginTransaction();
        // Runs inside the transaction and ahead of the delete, so the version comparison sees the
        // rows as they were before this save.
        DataVersion.Check(c, tx, DocumentTypeAltriVersionSql, new { id }, expectedVersion, "I destinatari sono stati modificati da un altro utente");
        // Replace-all: every P, C and O row of the type is removed, and an empty list leaves the
        // type with no other recipients.
        c.Execute(sql: "DELETE FROM NTF_RECIPIENTS WHERE KORD_APP=@kord AND MAIN_ID=@id AND RECIPIENT_TYPE IN ('P','C','O')", param: new { id, kord = DocumentTypeRecipientsKord }, tx);
        foreach (var r in recipients)
        {
            // Each recipient gets a new id from the NTFN_ID_RECIPIENT sequence, so ids from a
            // previous load are not kept.
            var recipientId = Sequences.NextId(c, tx, "NTFN_ID_RECIPIENT");
            // A type other than P, C or O is stored as O. The value is written with invariant
            // culture, the e-mail is trimmed, and DETAIL_ID, IS_FUNCTION and SUB_RECPIENT_VALUE
            // are fixed constants.
            c.Execute(sql: """
                INSERT INTO NTF_RECIPIENTS (ID_RECIPIENT, KORD_APP, MAIN_ID, DETAIL_ID, RECIPIENT_TYPE, RECPIENT_VALUE, IS_FUNCTION, SUB_RECPIENT_VALUE, EMAIL, NOTES)
                VALUES (@recipientId, @kord, @id, 0, @type, @value, 'N', 0, @email, @notes)
                """, param: new { recipientId, kord = DocumentTypeRecipientsKord, id, type = r.Type is "P" or "C" or "O" ? r.Type : "O",
                    value = r.RecValue.ToString(System.Globalization.CultureInfo.InvariantCulture), email = r.Email.Trim(), notes = r.Rvalue?.Trim() }, tx);
        }
        // Builds one summary segment: values are trimmed, blanks and nulls dropped, and the rest
        // joined with commas. For example, "Contatti" with [" a@x ", null, "b@y"] gives "Contatti
        // (a@x,b@y)", and a label with no values gives "".
        string Seg(string label, IEnumerable<string?> vals)
        {
            var list = string.Join(",", vals.Select(v => (v ?? "").Trim()).Where(v => v.Length > 0));
            return list.Length == 0 ? "" : $"{label} ({list})";
        }
        // Staff entries show their notes (Rvalue) while contacts and others show their e-mail.
        // Empty segments are skipped, so a P entry noted "n1" plus an O entry "c@z" give
        // "Personale (n1), Altri (c@z)".
        var notifyOthers = string.Join(", ", new[]
        {
            Seg("Personale", recipients.Where(r => r.Type == "P").Select(r => r.Rvalue)),
            Seg("Contatti", recipients.Where(r => r.Type == "C").Select(r => r.Email)),
            Seg("Altri", recipients.Where(r => r.Type == "O").Select(r => r.Email)),
        }.Where(s => s.Length > 0));
        // NOTIFY_OTHERS is rewritten in the same transaction, so it always matches the recipient
        // rows just inserted.
        c.Execute(sql: "UPDATE DOC_TIPI_DOCUMENTO SET NOTIFY_OTHERS=@notifyOthers WHERE ID_TIPO_DOCUMENTO=@id", param: new { notifyOthers, id }, tx);
        // The version is read after the writes but before commit, so the returned token already
        // describes the saved state.
        var version = DataVersion.Read(c, tx, DocumentTypeAltriVersionSql, new { id });
        tx.Commit();
        return new NotificaAltriSaved(notifyOthers, version);
    }

    /// <summary>Employees that can receive a notification (active, with an e-mail).</summary>
    public object FindDocumentiNotificaDipendenti()
    {
        using var c = _db.Create();
        // Only employees with a non-empty e-mail and no termination date are listed. The trim
        // removes the stray space when surname or name is missing.
        return c.Query(sql: """
            SELECT ID_DIPENDENTE AS Id, LTRIM(RTRIM(ISNULL(COGNOME,'') + ' ' + ISNULL(NOME,''))) AS Description, E_MAIL AS Email
            FROM PER_ANAGRAFICA WHERE ISNULL(E_MAIL,'')<>'' AND DATA_CESSAZIONE IS NULL ORDER BY COGNOME, NOME
            """).ToList();
    }

    /// <summary>Contacts of customers and suppliers that can receive a notification (with an e-mail).</summary>
    public object FindDocumentiNotificaContatti()
    {
        using var c = _db.Create();
        // The inner join drops contacts whose account has no GCF_ANAGRAFICA row.
        return c.Query(sql: """
            SELECT GC.ID_CONTATTO AS Id, GCF.RAGIONE_SOCIALE AS Company, GC.E_MAIL AS Email
            FROM GCF_CONTATTI GC INNER JOIN GCF_ANAGRAFICA GCF ON GCF.ID_CONTO=GC.ID_CONTO
            WHERE ISNULL(GC.E_MAIL,'')<>'' ORDER BY GCF.RAGIONE_SOCIALE
            """).ToList();
    }

    /// <summary>
    /// Shared FROM/WHERE fragment, so the listing and the delete act on exactly the same rows. A
    /// termination date that is still in the future does not qualify.
    /// </summary>
    private const string ClosedDistributionEmployees = """
        FROM DOC_LISTE_DISTRIB_RIGHE R INNER JOIN PER_ANAGRAFICA P ON P.ID_DIPENDENTE=R.ID_DIPENDENTE
        WHERE P.DATA_CESSAZIONE IS NOT NULL AND P.DATA_CESSAZIONE<GETDATE()
        """;

    /// <summary>Distribution list rows of employees whose employment has ended.</summary>
    public object ListClosedDistributionEmployees()
    {
        using var c = _db.Create();
        // Returns one row per distribution-list entry, so an employee on several lists appears
        // once for each list.
        return c.Query(sql: $"""
            SELECT R.ID_RIGA_LISTA_DISTR AS Id, R.ID_LISTA_DISTRIB AS ListId, R.ID_DIPENDENTE AS EmployeeId,
            LTRIM(RTRIM(ISNULL(P.COGNOME,'') + ' ' + ISNULL(P.NOME,''))) AS Description
            {ClosedDistributionEmployees}
            """).ToList();
    }

    public int RemoveClosedDistributionEmployees()
    {
        using var c = _db.Create();
        // Returns the number of distribution rows deleted.
        return c.Execute(sql: $"DELETE R {ClosedDistributionEmployees}");
    }

    /// <summary>Event templates (with class, scope and type) and reference types a checklist result can link to.</summary>
    public EventChecklistLookups LoadEventChecklistLookups(int userId)
    {
        using var c = _db.Create();
        // LEFT JOINs keep templates that lack a class, scope or type, and ISNULL turns those gaps
        // into 0 or "".
        var models = c.Query<EventChecklistModel>(sql: """
            SELECT T.ID_TEMPLATE_EVENTO Id, ISNULL(T.ID_CLASSE,0) ClassId, ISNULL(C.DESCR_CLASSE,'') ClassDescription,
            ISNULL(T.DESCR_TITOLO,'') Description, ISNULL(A.DESCR_AMBITO,'') ScopeDescription, ISNULL(TP.DESCR_TIPOLOGIA,'') TypeDescription
            FROM EVA_TEMPL_TESTATA T
            LEFT JOIN EVA_CLASSI_EVENTO C ON C.ID_CLASSE=T.ID_CLASSE
            LEFT JOIN EVA_AMBITI_EVENTO A ON A.ID_AMBITO=T.ID_AMBITO
            LEFT JOIN EVA_TIPOLOGIE_EVENTO TP ON TP.ID_TIPOLOGIA=T.ID_TIPOLOGIA
            ORDER BY C.DESCR_CLASSE, T.DESCR_TITOLO
            """).ToList();
        // Only active reference types with MODULE_KORD_ID 14 are returned, ordered by SEQUENZA and
        // then name.
        var references = c.Query<EventChecklistReference>(sql: """
            SELECT ID_EVA_REFERENCE_TYPES Id, ISNULL(REF_NAME,'') Description FROM EVA_REFERENCE_TYPES
            WHERE ATTIVO='Y' AND MODULE_KORD_ID=14 ORDER BY SEQUENZA, REF_NAME
            """).ToList();
        return new EventChecklistLookups(models, references);
    }

    /// <summary>Events generated by checklist answers with this result type.</summary>
    public IReadOnlyList<EventChecklistGeneratedEvent> LoadEventChecklistGeneratedEvents(int resultTypeId)
    {
        using var c = _db.Create();
        // One child event can be reached from several answer rows, and DISTINCT collapses those
        // duplicates.
        return c.Query<EventChecklistGeneratedEvent>(sql: """
            SELECT DISTINCT E.ID_EVENTO Id, LTRIM(RTRIM(ISNULL(E.NRO_EVENTO,'') + ' ' + ISNULL(E.DESCR_TITOLO,''))) Description
            FROM EVA_DOMANDE_EVENTO D INNER JOIN EVA_TESTATA_EVENTO E ON E.ID_EVENTO=D.ID_EVENTO_CHILD
            WHERE D.ID_EVA_RESULTS_TYPE=@resultTypeId
            """, param: new { resultTypeId }).ToList();
    }
}
