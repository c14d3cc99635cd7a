/*
 * Loads the sender identity and recipient suggestions for composing email, using Dapper queries
 * over connections from the injected factory. Identity combines the user's display name and email,
 * the company description, and a signature taken from company or per-user parameters depending on
 * a per-user flag. Search turns the typed text into one LIKE parameter per word and runs up to
 * four capped queries across accounts, contacts, personnel and private persons, each narrowed by
 * module visibility. RecordRecipients returns a record's owner followed by its active references.
 * Column-existence checks are cached per process, and a missing optional column yields an empty
 * signature.
 */
using System.Globalization;
using Dapper;
using Syrilio.Common.Visibility;
using Syrilio.Config;
using Syrilio.Common;

namespace Syrilio.Email;

/// <summary>
/// Result of Identity: the trimmed user name, the signature HTML after NoteHtml.UnwrapBody, and the
/// placeholder values.
/// </summary>
public sealed record EmailIdentity(string UserName, string SignatureHtml, EmailPlaceholders Placeholders);

/// <summary>
/// Each public method opens its own connection from the factory and disposes it before returning.
/// </summary>
public sealed class EmailRepository(IDbConnectionFactory db)
{
    /// <summary>
    /// Applied to each query separately, so clifor alone can return up to 30 rows (accounts plus
    /// contacts) before address filtering.
    /// </summary>
    private const int SuggestionsPerSource = 15;

    public EmailIdentity Identity(int userId)
    {
        using var conn = db.Create();
        // When a user maps to several personnel rows, the ORDER BY makes the lowest employee id
        // win; with no matching user both fields stay null and become "" below.
        var user = conn.QueryFirstOrDefault<(string? DisplayName, string? Email)>("""
            SELECT U.DESCR_UTENTE, P.E_MAIL
            FROM NGT_UTENTI U LEFT JOIN PER_ANAGRAFICA P ON P.ID_UTENTE=U.ID_UTENTE
            WHERE U.ID_UTENTE=@userId ORDER BY P.ID_DIPENDENTE
            """, new { userId });
        var company = conn.ExecuteScalar<string>("SELECT DESCR_DITTA_1 FROM TAB_PARAMETRI_1") ?? "";
        // The user's own signature is used only when the column exists and its trimmed value is
        // not Y (case-insensitive); a missing column, a missing row or a null value all keep the
        // company signature.
        var useCompany = !HasColumn(conn, "DIS_PARAMETRI_UTENTE", "USE_COMPANY_SIGNATURE")
            || (conn.ExecuteScalar<string>("SELECT USE_COMPANY_SIGNATURE FROM DIS_PARAMETRI_UTENTE WHERE ID_UTENTE=@userId", new { userId }) ?? "Y").Trim().Equals("Y", StringComparison.OrdinalIgnoreCase);
        var signature = useCompany
            ? Column(conn, "TAB_PARAMETRI_1", "FIRMA_EMAIL_HTML", "", null)
            : Column(conn, "DIS_PARAMETRI_UTENTE", "USER_SIGNATURE_HTML", "WHERE ID_UTENTE=@userId", new { userId });
        var name = user.DisplayName?.Trim() ?? "";
        return new EmailIdentity(name, NoteHtml.UnwrapBody(signature), new EmailPlaceholders(
            company.Trim(), name, user.Email?.Trim() ?? ""));
    }

    public IReadOnlyList<EmailRecipientSuggestion> Search(string query, VisibilityContext ctx,
        bool clifor, bool personale, bool privati)
    {
        var words = SearchWords(query);
        // No query runs for empty or one-character input, e.g. "a" or "   " returns an empty list.
        if (words.Count == 0) return [];
        // Un parametro per parola, riusato su tutte le colonne: AND tra le parole
        // ("mar ros" trova "Mario Rossi").
        var args = new Dictionary<string, object?>();
        // Parameters are named w0, w1, … so that WordsWhere, which builds names from the same
        // index, refers to them.
        for (var i = 0; i < words.Count; i++) args[WordParameter(i)] = words[i];
        using var conn = db.Create();
        var results = new List<EmailRecipientSuggestion>();
        if (clifor)
        {
            results.AddRange(conn.Query<EmailRecipientSuggestion>($"""
                SELECT TOP ({SuggestionsPerSource})
                    LTRIM(RTRIM(A.RAGIONE_SOCIALE)) Name, LTRIM(RTRIM(A.E_MAIL)) Email, 'Cliente/fornitore' Source,
                    LTRIM(RTRIM(A.COD_CONTO)) Detail
                FROM GCF_ANAGRAFICA A
                WHERE ISNULL(LTRIM(A.E_MAIL),'')<>'' AND {WordsWhere(["A.RAGIONE_SOCIALE", "A.E_MAIL"], words.Count)}
                  {ModuleVisibility.AndWhere(5, "A", ctx)}
                ORDER BY A.RAGIONE_SOCIALE
                """, ctx.ParametersWith(args)));
            // Contacts are filtered with the account's module-5 visibility on alias A, so a
            // contact appears only if its parent account is visible.
            results.AddRange(conn.Query<EmailRecipientSuggestion>($"""
                SELECT TOP ({SuggestionsPerSource})
                    LTRIM(RTRIM(ISNULL(C.COGNOME,'')+' '+ISNULL(C.NOME,''))) Name, LTRIM(RTRIM(C.E_MAIL)) Email,
                    'Contatto' Source, LTRIM(RTRIM(A.RAGIONE_SOCIALE)) Detail
                FROM GCF_CONTATTI C JOIN GCF_ANAGRAFICA A ON A.ID_CONTO=C.ID_CONTO
                WHERE ISNULL(LTRIM(C.E_MAIL),'')<>'' AND {WordsWhere(["C.COGNOME", "C.NOME", "C.E_MAIL", "A.RAGIONE_SOCIALE"], words.Count)}
                  {ModuleVisibility.AndWhere(5, "A", ctx)}
                ORDER BY C.COGNOME, C.NOME
                """, ctx.ParametersWith(args)));
        }
        if (personale)
        {
            // E_MAIL falls back to EMAIL_SECONDARIA when blank; the WHERE repeats the same
            // expression so rows lacking both are excluded.
            results.AddRange(conn.Query<EmailRecipientSuggestion>($"""
                SELECT TOP ({SuggestionsPerSource})
                    LTRIM(RTRIM(ISNULL(P.COGNOME,'')+' '+ISNULL(P.NOME,''))) Name,
                    LTRIM(RTRIM(ISNULL(NULLIF(LTRIM(P.E_MAIL),''),P.EMAIL_SECONDARIA))) Email, 'Personale' Source, CAST(NULL AS nvarchar(1)) Detail
                FROM PER_ANAGRAFICA P
                WHERE ISNULL(LTRIM(ISNULL(NULLIF(LTRIM(P.E_MAIL),''),P.EMAIL_SECONDARIA)),'')<>''
                  AND {WordsWhere(["P.COGNOME", "P.NOME", "P.E_MAIL", "P.EMAIL_SECONDARIA"], words.Count)}
                  {ModuleVisibility.AndWhere(7, "P", ctx)}
                ORDER BY P.COGNOME, P.NOME
                """, ctx.ParametersWith(args)));
        }
        if (privati)
        {
            results.AddRange(conn.Query<EmailRecipientSuggestion>($"""
                SELECT TOP ({SuggestionsPerSource})
                    LTRIM(RTRIM(ISNULL(C.COGNOME,'')+' '+ISNULL(C.NOME,''))) Name, LTRIM(RTRIM(C.E_MAIL)) Email,
                    'Privato' Source, CAST(NULL AS nvarchar(1)) Detail
                FROM CIT_ANAGRAFICA C
                WHERE ISNULL(LTRIM(C.E_MAIL),'')<>'' AND {WordsWhere(["C.COGNOME", "C.NOME", "C.E_MAIL"], words.Count)}
                  {ModuleVisibility.AndWhere(46, "C", ctx)}
                ORDER BY C.COGNOME, C.NOME
                """, ctx.ParametersWith(args)));
        }
        // Rows that EmailRules.TryAddress rejects are dropped; order is source order, then each
        // query's ORDER BY, and the same address found in two sources appears twice.
        return results.Where(r => EmailRules.TryAddress(r.Email, out _)).ToList();
    }

    // Una ricerca LIKE di una frase intera non trova mai "Mario Rossi" alla
    // domanda "mar ros": ogni parola deve comparire da sola in almeno una
    // colonna, e il nome può stare in qualsiasi ordine. "[", "%" e "_"
    // digitati dall'utente sono trattati come testo.
    internal const int MaxSearchWords = 6;

    /// <summary>
    /// Example: "  mar r ros " splits into mar, r, ros; "r" is dropped because longer words exist,
    /// giving "%mar%" and "%ros%". With only one-letter words, as in "a b", they are all kept. At
    /// most six words are used.
    /// </summary>
    internal static IReadOnlyList<string> SearchWords(string? query)
    {
        var text = (query ?? "").Trim();
        if (text.Length < 2) return [];
        var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Any(w => w.Length > 1)) words = words.Where(w => w.Length > 1).ToArray();
        // "[" must be escaped first: escaping "%" to "[%]" first and then "[" would produce
        // "[[]%]". Example: "50%" becomes "%50[%]%".
        return words.Take(MaxSearchWords)
            .Select(w => "%" + w.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]") + "%")
            .ToList();
    }

    private static string WordParameter(int index) => "w" + index.ToString(CultureInfo.InvariantCulture);

    internal static string WordsWhere(IReadOnlyList<string> columns, int words) =>
        string.Join(" AND ", Enumerable.Range(0, words)
            .Select(i => "(" + string.Join(" OR ", columns.Select(c => c + " LIKE @" + WordParameter(i))) + ")"));

    /// <summary>
    /// The owner is added first, with empty Source and null Detail, only if both name and email are
    /// non-blank. References follow, ordered by reference type. Their addresses are trimmed but not
    /// passed through EmailRules.
    /// </summary>
    public IReadOnlyList<EmailRecipientSuggestion> RecordRecipients(int moduleKord, int recordId)
    {
        using var conn = db.Create();
        var results = new List<EmailRecipientSuggestion>();
        // Null for modules other than 5, 7, 46 and 38, in which case only references are returned.
        var owner = OwnerSql(moduleKord);
        if (owner != null)
        {
            var o = conn.QueryFirstOrDefault<(string? Name, string? Email)>(owner, new { recordId });
            if (!string.IsNullOrWhiteSpace(o.Name) && !string.IsNullOrWhiteSpace(o.Email))
                results.Add(new EmailRecipientSuggestion(o.Name.Trim(), o.Email.Trim(), "", null));
        }
        // The name is the account name unless a contact is set; the email prefers the contact's
        // and falls back to the account's when empty or null.
        results.AddRange(conn.Query<EmailRecipientSuggestion>("""
            SELECT
                CASE WHEN ER.ID_CONTATTO IS NULL THEN GCF.RAGIONE_SOCIALE
                     ELSE RTRIM(LTRIM(ISNULL(GC.COGNOME,'')+' '+ISNULL(GC.NOME,''))) END AS Name,
                ISNULL(NULLIF(GC.E_MAIL,''),GCF.E_MAIL) AS Email, 'Riferimento' AS Source, CAST(NULL AS nvarchar(1)) AS Detail
            FROM EVA_REFERENCE_TYPES ERT
            INNER JOIN EVA_REFERENCES ER ON ERT.ID_EVA_REFERENCE_TYPES = ER.ID_EVA_REFERENCE_TYPES
            LEFT OUTER JOIN GCF_ANAGRAFICA GCF ON GCF.ID_CONTO = ER.ID_FOR_ALL
            LEFT OUTER JOIN GCF_CONTATTI GC ON GC.ID_CONTO = GCF.ID_CONTO AND GC.ID_CONTATTO = ER.ID_CONTATTO
            WHERE ER.ID_EVENTO = @recordId AND ERT.KORD_APP = 5 AND ERT.MODULE_KORD_ID = @moduleKord AND ERT.ATTIVO = 'Y'
            ORDER BY ERT.ID_EVA_REFERENCE_TYPES
            """, new { recordId, moduleKord })
            .Where(r => !string.IsNullOrWhiteSpace(r.Email))
            .Select(r => r with { Name = r.Name?.Trim() ?? "", Email = r.Email.Trim() }));
        return results;
    }

    /// <summary>
    /// Each query returns name then email; Dapper maps value tuples by position, so column order
    /// matters more than the unnamed columns. Module 38 reaches the owning account through the
    /// project.
    /// </summary>
    private static string? OwnerSql(int moduleKord) => moduleKord switch
    {
        5 => "SELECT RAGIONE_SOCIALE, E_MAIL FROM GCF_ANAGRAFICA WHERE ID_CONTO=@recordId",
        7 => """
            SELECT LTRIM(RTRIM(ISNULL(COGNOME,'')+' '+ISNULL(NOME,''))),
            ISNULL(NULLIF(LTRIM(E_MAIL),''),EMAIL_SECONDARIA) FROM PER_ANAGRAFICA WHERE ID_DIPENDENTE=@recordId
            """,
        46 => """
            SELECT LTRIM(RTRIM(ISNULL(COGNOME,'')+' '+ISNULL(NOME,''))), E_MAIL
            FROM CIT_ANAGRAFICA WHERE ID_CITTADINI=@recordId
            """,
        38 => """
            SELECT A.RAGIONE_SOCIALE, A.E_MAIL FROM PRG_PROGETTI P
            JOIN GCF_ANAGRAFICA A ON A.ID_CONTO=P.ID_CONTO WHERE P.ID_PROGETTO=@recordId
            """,
        _ => null,
    };

    // Cache per processo: la presenza di una colonna non cambia a runtime e il
    // metodo sotto gira a ogni richiesta.
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> PresentColumns = new();

    /// <summary>
    /// Only positive results are cached, so a missing column is checked again on every call and is
    /// picked up once it is added.
    /// </summary>
    private static bool HasColumn(System.Data.IDbConnection conn, string table, string column)
    {
        var key = table + "." + column;
        // A cached key always means present, since only true is ever stored.
        if (PresentColumns.ContainsKey(key)) return true;
        var present = conn.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM sys.columns WHERE object_id=OBJECT_ID(@table) AND name=@column", new { table, column }) > 0;
        if (present) PresentColumns.TryAdd(key, true);
        return present;
    }

    /// <summary>
    /// Table, column and filter are spliced into the SQL text, and only args is parameterised. The
    /// result is "" when the column is missing, no row matches or the value is null.
    /// </summary>
    private static string Column(System.Data.IDbConnection conn, string table, string column, string where, object? args)
    {
        if (!HasColumn(conn, table, column)) return "";
        return conn.ExecuteScalar<string>($"SELECT TOP (1) {column} FROM {table} {where}", args) ?? "";
    }
}
