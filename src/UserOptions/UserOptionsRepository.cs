/*
 * Reads and saves per-user options (auto-refresh and HTML signatures) through Dapper, using a
 * SHA-256 hash of the raw row as an optimistic concurrency token. Readers return that hash as
 * Version. Each save opens a transaction and re-reads the row under UPDLOCK/HOLDLOCK, then rejects
 * the save with a conflict when the client's Version differs. It then makes sure the user's row
 * exists, updates it and re-reads to return the new Version before committing. Signature reads
 * first check that the column exists and report Available false when it does not.
 */
using System.Data;
using Syrilio.Common;
using Dapper;
using Syrilio.Config;

namespace Syrilio.UserOptions;

/// <summary>
/// Version is the token returned by a read, sent back unchanged on save so the stored row can be
/// compared.
/// </summary>
public sealed record RefreshSettings(bool Enabled,int Minutes,string Version);
public sealed record SignatureSettings(string Html,bool UseCompany,string Version,bool Available);
public sealed record SignatureInput(string Html,bool UseCompany,string Version);

public class UserOptionsRepository
{
    private readonly IDbConnectionFactory db;
    public UserOptionsRepository(IDbConnectionFactory db) => this.db=db;

    /// <summary>
    /// Hashes the JSON of the raw database values, so the same values always give the same hex
    /// string and any changed stored value gives a different token.
    /// </summary>
    private static string Version(object value) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(value))));
    
    public virtual bool IsAdmin(int id)
    {
        using var c=db.Create();
        // True only when TIPO_UTENTE equals 2; a missing user or a null value gives false.
        return c.ExecuteScalar<int?>("SELECT TIPO_UTENTE FROM NGT_UTENTI WHERE ID_UTENTE=@id",new{id})==2;
    }
    public RefreshSettings Refresh(int id)
    {
        using var c=db.Create();
        return ReadRefresh(c,id);
    }
    private static RefreshSettings ReadRefresh(IDbConnection c,int id,IDbTransaction tx=null)
    {
        // With a transaction, the lock hints hold the row, or the gap where it would be, until
        // commit, so a concurrent save waits. No row yields the default tuple (null, 0).
        var row=c.QuerySingleOrDefault<(string Enabled,int Minutes)>("SELECT AUTO_REFRESH Enabled,AUTO_REFRESH_INTERVAL Minutes FROM DIS_PARAMETRI_UTENTE "+(tx==null?"":"WITH (UPDLOCK,HOLDLOCK) ")+"WHERE ID_UTENTE=@id",new{id},tx);
        // Defaults apply only to the returned values: (null, 0) gives Enabled true and 30 minutes,
        // and ('N', 15) gives false and 15. The version still hashes the raw pair.
        return new(row.Enabled==null||row.Enabled=="Y",row.Minutes>0?row.Minutes:30,Version(new{row.Enabled,row.Minutes}));
    }
    public RefreshSettings SaveRefresh(int id,RefreshSettings input)
    {
        UserOptionsRules.ValidateRefresh(input.Minutes);
        using var c=db.Create();c.Open();using var tx=c.BeginTransaction();
        var old=ReadRefresh(c,id,tx);
        // Throwing here disposes the transaction uncommitted, so nothing is written.
        if(old.Version!=input.Version)throw ApiException.Conflict("Le opzioni sono state modificate. Ricaricarle prima di salvare.");
        EnsureUserRow(c,tx,id);
        c.Execute("UPDATE DIS_PARAMETRI_UTENTE SET AUTO_REFRESH=@enabled,AUTO_REFRESH_INTERVAL=@minutes WHERE ID_UTENTE=@id",new{id,enabled=input.Enabled?"Y":"N",input.Minutes},tx);
        // Re-read inside the transaction so the returned Version matches what is committed.
        var result=ReadRefresh(c,id,tx);tx.Commit();return result;
    }
    public SignatureSettings Signature(int id,bool company)
    {
        using var c=db.Create();return ReadSignature(c,id,company);
    }
    public SignatureSettings CompanySignaturePreview(int id)
    {
        using var c=db.Create();
        var settings=ReadSignature(c,id,true);
        if(!settings.Available)return settings;
        var pa=c.ExecuteScalar<string>("SELECT DESCR_DITTA_1 FROM TAB_PARAMETRI_1");
        // ORDER BY picks the user's lowest ID_DIPENDENTE record when several exist; no user row
        // leaves Name and Email null.
        var user=c.QueryFirstOrDefault<(string Name,string Email)>("SELECT U.DESCR_UTENTE Name, P.E_MAIL Email\r\n            FROM NGT_UTENTI U LEFT JOIN PER_ANAGRAFICA P ON P.ID_UTENTE=U.ID_UTENTE\r\n            WHERE U.ID_UTENTE=@id ORDER BY P.ID_DIPENDENTE",new{id});
        return settings with{Html=UserOptionsRules.SignaturePreview(settings.Html,pa,user.Name,user.Email)};
    }
    private static SignatureSettings ReadSignature(IDbConnection c,int id,bool company,IDbTransaction tx=null)
    {
        string table=company?"TAB_PARAMETRI_1":"DIS_PARAMETRI_UTENTE",column=company?"FIRMA_EMAIL_HTML":"USER_SIGNATURE_HTML";
        // A missing column returns an empty, unavailable result with an empty Version instead of
        // failing the query below.
        if(c.ExecuteScalar<int>("SELECT COUNT(*) FROM sys.columns WHERE object_id=OBJECT_ID(@table) AND name=@column",new{table,column},tx)==0)return new("",true,"",false);
        // The company query has no WHERE, so QuerySingleOrDefault needs the table to hold at most
        // one row, and its flag is the constant 'N'. A missing row becomes a SignatureRow of
        // nulls.
        SignatureRow row=c.QuerySingleOrDefault<SignatureRow>("SELECT "+column+" Html,"+(company?"'N'":"USE_COMPANY_SIGNATURE")+" Company FROM "+table+" "+(tx==null?"":"WITH (UPDLOCK,HOLDLOCK) ")+(company?"":"WHERE ID_UTENTE=@id"),new{id},tx),known=row ?? new();
        // Version hashes the stored, still wrapped HTML, while Html is returned unwrapped.
        return new(NoteHtml.UnwrapBody(known.Html),known.Company==null||known.Company=="Y",Version(known),true);
    }
    public SignatureSettings SaveSignature(int id,SignatureInput input)
    {
        using var c=db.Create();c.Open();using var tx=c.BeginTransaction();
        var old=ReadSignature(c,id,false,tx);
        if(!old.Available)throw ApiException.Conflict("Le firme HTML non sono ancora disponibili: aggiornare il database.");
        if(old.Version!=input.Version)throw ApiException.Conflict("La firma è stata modificata. Ricaricarla prima di salvare.");
        EnsureUserRow(c,tx,id);
        // Stores the HTML wrapped, the form that ReadSignature unwraps.
        c.Execute("UPDATE DIS_PARAMETRI_UTENTE SET USER_SIGNATURE_HTML=@html,USE_COMPANY_SIGNATURE=@flag WHERE ID_UTENTE=@id",
            new{id,html=NoteHtml.Wrap(input.Html),flag=input.UseCompany?"Y":"N"},tx);
        var saved=ReadSignature(c,id,false,tx);tx.Commit();return saved;
    }
    /// <summary>
    /// The lock hints keep the existence check and the insert together across concurrent saves. The
    /// inserted AUTO_REFRESH 'Y', interval 30 and USE_COMPANY_SIGNATURE 'Y' match what the readers
    /// report for a missing row.
    /// </summary>
    private static void EnsureUserRow(IDbConnection c,IDbTransaction tx,int id)
        =>c.Execute("IF NOT EXISTS (SELECT 1 FROM DIS_PARAMETRI_UTENTE WITH (UPDLOCK,HOLDLOCK) WHERE ID_UTENTE=@id)\r\n            INSERT INTO DIS_PARAMETRI_UTENTE\r\n            (ID_UTENTE,AUTO_REFRESH,AUTO_REFRESH_INTERVAL,MAX_CLOSED_DISCUSSION,NOTIFY_DISCUSSION,DISCUSSION_DISPLAY_TIME,\r\n             MENU_AUTOSIZE,MENU_HEIGHT,SPELLCHECK_ACTIVE,SPELLCHECK_IGNORE_EMAILS,SPELLCHECK_IGNORE_MIXED_CASE_WORDS,\r\n             SPELLCHECK_IGNORE_REPEATED_WORDS,SPELLCHECK_IGNORE_UPPER_CASE_WORDS,SPELLCHECK_IGNORE_URLS,\r\n             SPELLCHECK_IGNORE_WORDS_WITH_NUMBERS,USE_COMPANY_SIGNATURE,TOUCH_SCROLLBARS,AGENDA_DISP_MODE,VIEW_NO_OF_COLUMNS,QMOBILE_VIEW)\r\n            VALUES(@id,'Y',30,20,'Y',5,'Y',400,'Y','Y','Y','Y','Y','Y','Y','Y','N',0,1,'N')",new{id},tx);
    /// <summary>
    /// A class rather than a tuple so a missing row can be replaced by new() and Version serializes
    /// named Html and Company properties.
    /// </summary>
    private sealed class SignatureRow{public string Html{get;set;}public string Company{get;set;}}
}
