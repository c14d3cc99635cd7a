/*
 * Reads the sender's identity and recipient suggestions from the business database with Dapper.
 * Identity combines the user's name and linked staff e-mail, the company name and either the
 * company or the personal HTML signature, chosen by a per-user flag when that column exists.
 * Search turns the query into up to six LIKE patterns and queries up to four sources, each with a
 * ModuleVisibility clause appended. It then splits semicolon-separated addresses and drops those
 * EmailRules rejects. RecordRecipients gathers a record's owner and its active references and
 * removes repeated addresses, ignoring case. Column checks are cached statically, so every
 * instance shares them.
 */
using Dapper;
using Syrilio.Common;
using Syrilio.Common.Visibility;
using Syrilio.Config;
using System.Collections.Concurrent;
using System.Globalization;

namespace Syrilio.Email;

public sealed class EmailRepository
{
    /// <summary>
    /// Caps each source query, so Search reads at most 60 database rows, though splitting can yield
    /// more suggestions.
    /// </summary>
    const int SuggestionsPerSource = 15;
    /// <summary>
    /// Only columns found to exist are cached, so a missing column is looked up again on every
    /// call.
    /// </summary>
    internal const int MaxSearchWords=6; static readonly ConcurrentDictionary<string,bool> PresentColumns=new();
    readonly IDbConnectionFactory _db; public EmailRepository(IDbConnectionFactory db) { _db=db; }
    public EmailIdentity Identity(int userId)
    {
        using var conn=_db.Create();
        // The LEFT JOIN keeps a user with no staff record, giving a null e-mail. The ORDER BY
        // picks the lowest ID_DIPENDENTE when several are linked, and an unknown user yields empty
        // strings.
        var user=conn.QueryFirstOrDefault<(string? Name,string? Email)>("""
            SELECT U.DESCR_UTENTE, P.E_MAIL
            FROM NGT_UTENTI U LEFT JOIN PER_ANAGRAFICA P ON P.ID_UTENTE=U.ID_UTENTE
            WHERE U.ID_UTENTE=@userId ORDER BY P.ID_DIPENDENTE
            """,new{userId});
        var companyName=conn.ExecuteScalar<string?>("SELECT DESCR_DITTA_1 FROM TAB_PARAMETRI_1")??
            "";
        // The company signature is used when the column is absent or the user has no row.
        // Otherwise a trimmed value of "y" or "Y" selects it.
        var useCompanySignature=!HasColumn(conn,"DIS_PARAMETRI_UTENTE","USE_COMPANY_SIGNATURE")||
            (conn.ExecuteScalar<string?>("SELECT USE_COMPANY_SIGNATURE FROM DIS_PARAMETRI_UTENTE WHERE ID_UTENTE=@userId",new{userId})??"Y")
            .Trim().Equals("Y",StringComparison.OrdinalIgnoreCase);
        // Column returns "" when the column is missing or holds null, so the signature is never
        // null.
        var signature=useCompanySignature?Column(conn,"TAB_PARAMETRI_1","FIRMA_EMAIL_HTML"):
            Column(conn,"DIS_PARAMETRI_UTENTE","USER_SIGNATURE_HTML","WHERE ID_UTENTE=@userId",new{userId});
        var userName=user.Name?.Trim()??"";
        return new(userName,NoteHtml.UnwrapBody(signature),new(companyName.Trim(),userName,user.Email?.Trim()??""));
    }
    public IReadOnlyList<EmailRecipientSuggestion> Search(string query, VisibilityContext ctx, bool clifor, bool personale, bool privati)
    {
        // Queries shorter than two characters return nothing without opening a connection.
        var words=SearchWords(query); if(words.Count==0) return [];
        var parameters=new Dictionary<string,object?>();
        // Parameters w0, w1 and so on each hold one escaped %word% pattern, shared by all four
        // queries.
        for(var i=0;i<words.Count;i++) parameters[WordParameter(i)]=ContainsPattern(words[i]);
        // Every word must match at least one column: for two words and columns A and B this gives
        // (A LIKE @w0 OR B LIKE @w0) AND (A LIKE @w1 OR B LIKE @w1).
        string wordsWhere(params string[] columns)=>WordsWhere(columns,words.Count);
        using var conn=_db.Create();
        var rows=new List<EmailRecipientSuggestion>();
        if(clifor) rows.AddRange(conn.Query<EmailRecipientSuggestion>($"""
                SELECT TOP ({SuggestionsPerSource})
                    LTRIM(RTRIM(A.RAGIONE_SOCIALE)) Name, LTRIM(RTRIM(A.E_MAIL)) Email, 'Cliente/fornitore' Source,
                    LTRIM(RTRIM(A.COD_CONTO)) Detail
                FROM GCF_ANAGRAFICA A
                WHERE ISNULL(LTRIM(A.E_MAIL),'')<>'' AND {wordsWhere("A.RAGIONE_SOCIALE","A.E_MAIL")}
                  {ModuleVisibility.AndWhere(5,"A",ctx)}
                ORDER BY A.RAGIONE_SOCIALE
                """,ctx.ParametersWith(parameters)));
        // Contacts are filtered by the visibility of their owning account, not by their own.
        if(clifor) rows.AddRange(conn.Query<EmailRecipientSuggestion>($"""
                SELECT TOP ({SuggestionsPerSource})
                    LTRIM(RTRIM(ISNULL(C.COGNOME,'')+' '+ISNULL(C.NOME,''))) Name, LTRIM(RTRIM(C.E_MAIL)) Email,
                    'Contatto' Source, LTRIM(RTRIM(A.RAGIONE_SOCIALE)) Detail
                FROM GCF_CONTATTI C JOIN GCF_ANAGRAFICA A ON A.ID_CONTO=C.ID_CONTO
                WHERE ISNULL(LTRIM(C.E_MAIL),'')<>'' AND {wordsWhere("C.COGNOME","C.NOME","C.E_MAIL","A.RAGIONE_SOCIALE")}
                  {ModuleVisibility.AndWhere(5,"A",ctx)}
                ORDER BY C.COGNOME, C.NOME
                """,ctx.ParametersWith(parameters)));
        // A blank primary e-mail falls back to EMAIL_SECONDARIA in both the output and the filter.
        if(personale) rows.AddRange(conn.Query<EmailRecipientSuggestion>($"""
                SELECT TOP ({SuggestionsPerSource})
                    LTRIM(RTRIM(ISNULL(P.COGNOME,'')+' '+ISNULL(P.NOME,''))) Name,
                    LTRIM(RTRIM(ISNULL(NULLIF(LTRIM(P.E_MAIL),''),P.EMAIL_SECONDARIA))) Email, 'Personale' Source, CAST(NULL AS nvarchar(1)) Detail
                FROM PER_ANAGRAFICA P
                WHERE ISNULL(LTRIM(ISNULL(NULLIF(LTRIM(P.E_MAIL),''),P.EMAIL_SECONDARIA)),'')<>''
                  AND {wordsWhere("P.COGNOME","P.NOME","P.E_MAIL","P.EMAIL_SECONDARIA")}
                  {ModuleVisibility.AndWhere(7,"P",ctx)}
                ORDER BY P.COGNOME, P.NOME
                """,ctx.ParametersWith(parameters)));
        if(privati) rows.AddRange(conn.Query<EmailRecipientSuggestion>($"""
                SELECT TOP ({SuggestionsPerSource})
                    LTRIM(RTRIM(ISNULL(C.COGNOME,'')+' '+ISNULL(C.NOME,''))) Name, LTRIM(RTRIM(C.E_MAIL)) Email,
                    'Privato' Source, CAST(NULL AS nvarchar(1)) Detail
                FROM CIT_ANAGRAFICA C
                WHERE ISNULL(LTRIM(C.E_MAIL),'')<>'' AND {wordsWhere("C.COGNOME","C.NOME","C.E_MAIL")}
                  {ModuleVisibility.AndWhere(46,"C",ctx)}
                ORDER BY C.COGNOME, C.NOME
                """,ctx.ParametersWith(parameters)));
        return rows.SelectMany(row=>row.Source=="Cliente/fornitore"&&row.Email.Contains(';')?MatchingAccountAddresses(row,words):ExpandAddresses(row))
            .Where(r=>EmailRules.TryAddress(r.Email,out _)).ToList();
    }
    internal static IReadOnlyList<string> SearchWords(string? query)
    {
        var trimmed=(query??"").Trim();
        // Queries shorter than two characters yield no words.
        if(trimmed.Length<2)return Array.Empty<string>();
        var words=trimmed.Split((char[]?)null,StringSplitOptions.RemoveEmptyEntries);
        // Single letters are dropped unless every word is one letter: "a rossi" becomes "rossi",
        // while "a b" stays "a b".
        if(words.Any(w=>w.Length>1))words=words.Where(w=>w.Length>1).ToArray();
        return words.Take(MaxSearchWords).ToList();
    }
    /// <summary>
    /// Escapes LIKE wildcards so they match literally, for example 50%_x becomes %50[%][_]x%. "["
    /// is replaced first so the brackets added later are not escaped again.
    /// </summary>
    internal static string ContainsPattern(string word)=>"%"+word.Replace("[","[[]").Replace("%","[%]").Replace("_","[_]")+"%";
    internal static IEnumerable<EmailRecipientSuggestion> MatchingAccountAddresses(
        EmailRecipientSuggestion account,IReadOnlyList<string> words)=>
        ExpandAddresses(account).Where(row=>words.All(word=>(row.Name?.Contains(word,StringComparison.OrdinalIgnoreCase)??false)||
            row.Email.Contains(word,StringComparison.OrdinalIgnoreCase)));
    /// <summary>
    /// The invariant culture keeps parameter names as plain digits.
    /// </summary>
    static string WordParameter(int index)=>"w"+index.ToString(CultureInfo.InvariantCulture);
    internal static string WordsWhere(IReadOnlyList<string> columns,int words)=>string.Join(" AND ",
        Enumerable.Range(0,words).Select(i=>"("+string.Join(" OR ",
            columns.Select(c=>c+" LIKE @"+WordParameter(i)))+")"));

    /// <summary>Recipients associated with the selected business record.</summary>
    public IReadOnlyList<EmailRecipientSuggestion> RecordRecipients(int moduleKord,int recordId)
    {
        // The owner is added first, so DistinctBy keeps it over a reference with the same address.
        using var conn=_db.Create(); var rows=new List<EmailRecipientSuggestion>();
        // Modules without owner SQL return only their references.
        var owner=OwnerSql(moduleKord);
        if(owner is not null)
        {
            var (name,email)=conn.QueryFirstOrDefault<(string? Name,string? Email)>(owner,new{recordId});
            if(!string.IsNullOrWhiteSpace(name)&&!string.IsNullOrWhiteSpace(email)) rows.Add(new(name.Trim(),email.Trim(),"",null));
        }
        // Uses the contact's e-mail when it is non-empty, otherwise the account's. The name is the
        // company name when no contact is set.
        rows.AddRange(conn.Query<EmailRecipientSuggestion>("""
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
            """,new{recordId,moduleKord}).Where(r=>!string.IsNullOrWhiteSpace(r.Email)).Select(r=>r with{Name=r.Name?.Trim()??"",Email=r.Email.Trim()}));
        // Splitting before DistinctBy removes repeats inside combined fields too, keeping the
        // first occurrence.
        return rows.SelectMany(ExpandAddresses).DistinctBy(r=>r.Email,StringComparer.OrdinalIgnoreCase).ToList();
    }
    /// <summary>
    /// Each trimmed piece keeps the row's name, source and detail.
    /// </summary>
    static IEnumerable<EmailRecipientSuggestion> ExpandAddresses(EmailRecipientSuggestion row)=>
        row.Email.Split(';',StringSplitOptions.TrimEntries|StringSplitOptions.RemoveEmptyEntries).Select(email=>row with{Email=email});
    /// <summary>
    /// Module 5 reads the account, 7 the staff record, 46 the private citizen and 38 the project's
    /// account.
    /// </summary>
    static string? OwnerSql(int moduleKord)=>moduleKord switch
    {
        5=>"SELECT RAGIONE_SOCIALE, E_MAIL FROM GCF_ANAGRAFICA WHERE ID_CONTO=@recordId",
        7=>"""
            SELECT LTRIM(RTRIM(ISNULL(COGNOME,'')+' '+ISNULL(NOME,''))),
            ISNULL(NULLIF(LTRIM(E_MAIL),''),EMAIL_SECONDARIA) FROM PER_ANAGRAFICA WHERE ID_DIPENDENTE=@recordId
            """,
        46=>"""
            SELECT LTRIM(RTRIM(ISNULL(COGNOME,'')+' '+ISNULL(NOME,''))), E_MAIL
            FROM CIT_ANAGRAFICA WHERE ID_CITTADINI=@recordId
            """,
        38=>"""
            SELECT A.RAGIONE_SOCIALE, A.E_MAIL FROM PRG_PROGETTI P
            JOIN GCF_ANAGRAFICA A ON A.ID_CONTO=P.ID_CONTO WHERE P.ID_PROGETTO=@recordId
            """,_=>null
    };
    static bool HasColumn(System.Data.IDbConnection conn,string table,string column)
    {
        var key=table+"."+column; if(PresentColumns.ContainsKey(key))return true;
        var exists=conn.ExecuteScalar<int>("SELECT COUNT(*) FROM sys.columns WHERE object_id=OBJECT_ID(@table) AND name=@column",new{table,column})>0;
        if(exists)PresentColumns.TryAdd(key,true); return exists;
    }
    static string Column(System.Data.IDbConnection conn,string table,string column,string where="",object? args=null)
        =>HasColumn(conn,table,column)?conn.ExecuteScalar<string>($"SELECT TOP (1) {column} FROM {table} {where}",args) ?? "":"";
}
