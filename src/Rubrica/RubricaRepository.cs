/*
 * Reads directory data from the database through Dapper: client and supplier accounts, their
 * active contacts and addresses, active staff, citizens, and the directory-flagged custom-data
 * values of an account or an employee. Each public method opens its own connection from the
 * injected factory and runs fixed SQL text with anonymous-object parameters. Each dynamic row is
 * turned into a dictionary and passed to the matching FromRow mapper. Visibility is decided in
 * SQL: a boolean flag becomes @pers1 = 1, which skips the role check, or 2, which requires a role
 * row with VISUALIZZA = 'Y'; the staff query also reads a scope flag first on the same connection.
 * The two visibility checks reload the full list and search it in memory.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Syrilio.Config;

namespace Syrilio.Rubrica;

/// <summary>
/// Directory (Rubrica) repository: clienti/fornitori with their contacts and addresses, staff,
/// citizens and the custom data of clifor and staff records, read with Dapper named parameters (@param).
///
/// Row headers come back exactly as the SQL aliases them (PascalCase aliases → mixed case,
/// native columns → UPPER).
/// </summary>
public sealed class RubricaRepository
{
    /// <summary>
    /// Source of connections; every query method takes a fresh one from it and disposes it through
    /// a using declaration, so no connection is held between calls.
    /// </summary>
    private readonly IDbConnectionFactory _db;

    public RubricaRepository(IDbConnectionFactory db) => _db = db;

    /// <summary>KORD_APP module codes: 5 (clifor), 7 (personale).</summary>
    private const int CliforKordApp = 5;
    private const int PersonaleKordApp = 7;

    /// <summary>
    /// Clienti and Fornitori share one mapping path and differ only in the SQL text, which picks
    /// account types 1 or 3 versus 2 or 3. An account of type 3 therefore appears in both lists.
    /// </summary>
    public List<RubricaClifor> Clienti(int idUtente, bool cliforPers1) => Clifor(ClientiSql, idUtente, cliforPers1);

    public List<RubricaClifor> Fornitori(int idUtente, bool cliforPers1) => Clifor(FornitoriSql, idUtente, cliforPers1);

    /// <summary>
    /// An account is visible when it stands in a list the user may open: the clienti list when
    /// clienti is set, the fornitori list when fornitori is set.
    /// </summary>
    public bool IsCliforVisible(int idConto, int idUtente, bool cliforPers1, bool clienti, bool fornitori) =>
        (clienti && Clienti(idUtente, cliforPers1).Any(c => c.IdConto == idConto))
        || (fornitori && Fornitori(idUtente, cliforPers1).Any(c => c.IdConto == idConto));

    private List<RubricaClifor> Clifor(string sql, int idUtente, bool cliforPers1)
    {
        using var conn = _db.Create();
        var rows = conn.Query(sql, new { pers1 = cliforPers1 ? 1 : 2, idUtente });
        // Dapper's dynamic rows are cast to IDictionary so AsDict can build the keyed row that
        // FromRow reads; keys follow the SQL column names or aliases, such as COMUNE_COMPLETO.
        return rows.Select(r => RubricaClifor.FromRow(((IDictionary<string, object?>)r).AsDict())).ToList();
    }

    /// <summary>
    /// Built once at type initialization by replacing the {0} placeholder. CliforSelect is a const,
    /// so its value is already available here even though it is declared further down.
    /// </summary>
    private static readonly string ClientiSql = CliforSelect
        .Replace("{0}", "((GTC.ID_TIPO_CONTO = 1) OR (GTC.ID_TIPO_CONTO = 3))");

    private static readonly string FornitoriSql = CliforSelect
        .Replace("{0}", "((GTC.ID_TIPO_CONTO = 2) OR (GTC.ID_TIPO_CONTO = 3))");

    // The clifor SELECT list + the @pers1 visibility blocks ({0} = the tipo-conto filter).
    private const string CliforSelect = @"
        SELECT
          GA.ID_CONTO, GA.COD_CONTO, GA.ID_TIPO_CONTO,
          -- STATO_CONTO (the code) rides along with its description: the UI colours the stato chip by code,
          -- and the description alone cannot be mapped to a colour.
          GTC.DESCR_TIPO_CONTO, GSC.DESCR_STATO_CONTO, GA.STATO_CONTO,
          GA.RAGIONE_SOCIALE, GA.INDIRIZZO, GA.CAP, GA.COMUNE,
          dbo.sf_ComponiIndirizzo(GA.CAP, GA.COMUNE, GA.COD_PROVINCIA, '', 0, 0) AS COMUNE_COMPLETO,
          GA.TELEFONO, GA.FAX, GA.TELEX, GA.CELLULARE, GA.E_MAIL, GA.INTERNET,
          GA.COD_PROVINCIA, TP.DESCR_PROVINCIA, GA.COD_STATO, TS.DESCR_STATO,
          GA.CONTATTO_PRINCIPALE
        FROM GCF_ANAGRAFICA GA
          INNER JOIN GCF_TIPI_CONTO GTC ON GTC.ID_TIPI_CLIFOR = GA.ID_TIPO_CONTO
          INNER JOIN GCF_STATI_CONTO GSC ON GSC.STATO_CONTO = GA.STATO_CONTO
          LEFT OUTER JOIN TAB_STATI TS ON TS.COD_STATO = GA.COD_STATO
          LEFT OUTER JOIN TAB_PROVINCE TP ON TP.COD_PROVINCIA = GA.COD_PROVINCIA
          INNER JOIN PRO_CUSTOMERS PC ON PC.PROF_ID = GA.PROF_ID
        WHERE {0}
          AND ((1 = @pers1) OR (EXISTS (SELECT * FROM GCF_TIPI_RUOLI GTR
                WHERE GTR.ID_TIPI_CLIFOR = GTC.ID_TIPI_CLIFOR AND GTR.ID_UTENTE = @idUtente AND GTR.VISUALIZZA = 'Y')))
          AND GSC.STATO_CONTO <> 'C'
        ORDER BY GA.RAGIONE_SOCIALE";

    private const string CliforVisibleSql = @"
        SELECT TOP 1 1
        FROM GCF_ANAGRAFICA GA
          INNER JOIN GCF_TIPI_CONTO GTC ON GTC.ID_TIPI_CLIFOR = GA.ID_TIPO_CONTO
          INNER JOIN GCF_STATI_CONTO GSC ON GSC.STATO_CONTO = GA.STATO_CONTO
          INNER JOIN PRO_CUSTOMERS PC ON PC.PROF_ID = GA.PROF_ID
        WHERE GA.ID_CONTO = @idConto
          AND GSC.STATO_CONTO <> 'C'
          AND ((@clienti = 1 AND (GTC.ID_TIPO_CONTO = 1 OR GTC.ID_TIPO_CONTO = 3))
            OR (@fornitori = 1 AND (GTC.ID_TIPO_CONTO = 2 OR GTC.ID_TIPO_CONTO = 3)))
          AND ((1 = @pers1) OR EXISTS (SELECT * FROM GCF_TIPI_RUOLI GTR
                WHERE GTR.ID_TIPI_CLIFOR = GTC.ID_TIPI_CLIFOR AND GTR.ID_UTENTE = @idUtente AND GTR.VISUALIZZA = 'Y'))";

    /// <summary>
    /// Returns only contacts flagged ATTIVO = 'Y' for the account, sorted by surname then name; an
    /// unknown idConto simply yields an empty list.
    /// </summary>
    public List<RubricaContatto> Contatti(int idConto)
    {
        using var conn = _db.Create();
        var rows = conn.Query(ContattiSql, new { idConto });
        return rows.Select(r => RubricaContatto.FromRow(((IDictionary<string, object?>)r).AsDict())).ToList();
    }

    private const string ContattiSql = @"
        SELECT ID_CONTATTO, COGNOME, NOME, TITOLO, RUOLO, TELEFONO, CELLULARE, FAX,
               TEL_ABITAZIONE, E_MAIL, SKYPE_ID, NOTE
        FROM GCF_CONTATTI
        WHERE ATTIVO = 'Y' AND ID_CONTO = @idConto
        ORDER BY COGNOME, NOME";

    /// <summary>
    /// Returns every address row of the account, each with the description of its address type. The
    /// inner join drops addresses whose type has no GCF_TIPI_INDIRIZZO row. No ordering is
    /// requested, so row order is whatever the database returns.
    /// </summary>
    public List<RubricaIndirizzo> Indirizzi(int idConto)
    {
        using var conn = _db.Create();
        var rows = conn.Query(IndirizziSql, new { idConto });
        return rows.Select(r => RubricaIndirizzo.FromRow(((IDictionary<string, object?>)r).AsDict())).ToList();
    }

    private const string IndirizziSql = @"
        SELECT GAI.ID_INDIRIZZO, GTI.DESCR_TIPO_INDIRIZZO, GAI.RAGIONE_SOCIALE, GAI.INDIRIZZO, GAI.CAP,
               GAI.COMUNE, GAI.COD_PROVINCIA, GAI.COD_STATO, GAI.TELEFONO, GAI.FAX, GAI.CELLULARE,
               GAI.E_MAIL, GAI.NOTE
        FROM GCF_ANAGRAFICA_INDIRIZZI GAI
          INNER JOIN GCF_TIPI_INDIRIZZO GTI ON GTI.ID_TIPO_INDIRIZZO = GAI.ID_TIPO_INDIRIZZO
        WHERE GAI.ID_CONTO = @idConto";

    /// <summary>An employee is visible when the staff list of this user holds them.</summary>
    public bool IsPersonaleVisible(int idDipendente, int idUtente, bool personalePers1) =>
        Personale(idUtente, personalePers1).Any(p => p.IdDipendente == idDipendente);

    public List<RubricaPersonale> Personale(int idUtente, bool personalePers1)
    {
        using var conn = _db.Create();
        // Scope-based visibility on (2) → only staff within the user's scopes are shown;
        // off (1) → no scope filter.
        int scopeBased = ScopeBased(conn) ? 2 : 1;
        // Both pers1 and ambitoVis use 1 to switch their filter off, because each SQL condition is
        // written as `1 = @param` OR the restricting clause. For example, personalePers1 false
        // with the scope flag on sends pers1 = 2 and ambitoVis = 2, so both the role filter and
        // the scope filter apply.
        var rows = conn.Query(PersonaleSql, new { pers1 = personalePers1 ? 1 : 2, idUtente, ambitoVis = scopeBased });
        return rows.Select(r => RubricaPersonale.FromRow(((IDictionary<string, object?>)r).AsDict())).ToList();
    }

    /// <summary>TAB_PARAMETRI_1.ENABLE_SCOPE_BASED_USER_VISIBILITY — 'Y' turns it on.</summary>
    private static bool ScopeBased(IDbConnection conn)
    {
        // QuerySingleOrDefault yields null when TAB_PARAMETRI_1 has no row, and null counts as
        // off.
        var flag = conn.QuerySingleOrDefault<string?>(ScopeFlagSql);
        // The value is trimmed and compared case-insensitively, so ' y ' turns scope filtering on,
        // while 'N', an empty string or null leave it off.
        return string.Equals(flag?.Trim(), "Y", StringComparison.OrdinalIgnoreCase);
    }

    private const string ScopeFlagSql = "SELECT TOP 1 ENABLE_SCOPE_BASED_USER_VISIBILITY FROM TAB_PARAMETRI_1";

    private const string PersonaleSql = @"
        SELECT DISTINCT
          PA.ID_DIPENDENTE, PC.DESCRIPTION, PTA.DESCR_TIPO_ANAGR, PA.ID_TIPO_ANAGR,
          PA.NRO_MATRICOLA, PA.COGNOME, PA.NOME, PA.STATO,
          PA.COGNOME + ' ' + PA.NOME AS NOME_COMPLETO,
          PA.E_MAIL, PA.TELEFONO_AZ, PA.CELLULARE_AZ,
          dbo.sf_ComponiIndirizzo(PA.CAP, PA.COMUNE, PA.COD_PROVINCIA, '', 0, 0) AS COMUNE_COMPLETO
        FROM PER_ANAGRAFICA PA
          INNER JOIN PER_TIPI_ANAGR PTA ON PTA.ID_TIPO_ANAGR = PA.ID_TIPO_ANAGR
          LEFT OUTER JOIN MSQ_PERS_FUNZIONI MPF ON PA.ID_DIPENDENTE = MPF.ID_DIPENDENTE
          INNER JOIN PRO_CUSTOMERS PC ON PC.PROF_ID = PA.PROF_ID
        WHERE PTA.STATO_ATTIVO = 'Y' AND PTA.SHOW_IN_RUBRICA = 'Y' AND PA.STATO = '1'
          AND ((1 = @pers1) OR EXISTS (SELECT * FROM PER_TIPI_RUOLI PTR
                WHERE PTR.ID_TIPO_ANAGR = PTA.ID_TIPO_ANAGR AND PTR.ID_UTENTE = @idUtente AND PTR.VISUALIZZA = 'Y'))
          AND ((PA.ID_UTENTE IN (SELECT ER.ID_UTENTE FROM EVA_RUOLI_AMBITO ER
                WHERE ID_AMBITO IN (SELECT EAE.ID_AMBITO FROM EVA_AMBITI_EVENTO EAE
                        INNER JOIN EVA_RUOLI_AMBITO ERA ON ERA.ID_AMBITO = EAE.ID_AMBITO
                        WHERE ERA.ID_UTENTE = @idUtente AND VISUALIZZA = 'Y')))
               OR (1 = @ambitoVis))
        ORDER BY PA.COGNOME, PA.NOME";

    private const string PersonaleVisibleSql = @"
        SELECT TOP 1 1
        FROM PER_ANAGRAFICA PA
          INNER JOIN PER_TIPI_ANAGR PTA ON PTA.ID_TIPO_ANAGR = PA.ID_TIPO_ANAGR
          INNER JOIN PRO_CUSTOMERS PC ON PC.PROF_ID = PA.PROF_ID
        WHERE PA.ID_DIPENDENTE = @idDip
          AND PTA.STATO_ATTIVO = 'Y' AND PTA.SHOW_IN_RUBRICA = 'Y' AND PA.STATO = '1'
          AND ((1 = @pers1) OR EXISTS (SELECT * FROM PER_TIPI_RUOLI PTR
                WHERE PTR.ID_TIPO_ANAGR = PTA.ID_TIPO_ANAGR AND PTR.ID_UTENTE = @idUtente AND PTR.VISUALIZZA = 'Y'))
          AND ((PA.ID_UTENTE IN (SELECT ER.ID_UTENTE FROM EVA_RUOLI_AMBITO ER
                WHERE ID_AMBITO IN (SELECT EAE.ID_AMBITO FROM EVA_AMBITI_EVENTO EAE
                        INNER JOIN EVA_RUOLI_AMBITO ERA ON ERA.ID_AMBITO = EAE.ID_AMBITO
                        WHERE ERA.ID_UTENTE = @idUtente AND VISUALIZZA = 'Y')))
               OR (1 = @ambitoVis))";

    /// <summary>
    /// Lists every citizen with no visibility filter and no parameters, sorted by surname then
    /// name. NOME_COMPLETO and COMUNE_COMPLETO are computed in SQL rather than in C#.
    /// </summary>
    public List<RubricaCittadino> Cittadini()
    {
        using var conn = _db.Create();
        var rows = conn.Query(CittadiniSql);
        return rows.Select(r => RubricaCittadino.FromRow(((IDictionary<string, object?>)r).AsDict())).ToList();
    }

    private const string CittadiniSql = @"
        SELECT DISTINCT
          CA.ID_CITTADINI, PC.DESCRIPTION, CA.CODICE, CA.COGNOME, CA.NOME,
          CA.COGNOME + ' ' + CA.NOME AS NOME_COMPLETO, CA.INDIRIZZO,
          dbo.sf_ComponiIndirizzo(CA.CAP, CA.COMUNE, CA.COD_PROVINCIA, '', 0, 0) AS COMUNE_COMPLETO,
          CA.TELEFONO, CA.CELLULARE, CA.E_MAIL
        FROM CIT_ANAGRAFICA CA
          INNER JOIN PRO_CUSTOMERS PC ON PC.PROF_ID = CA.PROF_ID
        ORDER BY CA.COGNOME, CA.NOME";

    public List<RubricaCdata> CdataForClifor(int idConto)
    {
        using var conn = _db.Create();
        var tipoConto = conn.QuerySingleOrDefault<int?>(TipoContoSql, new { idConto });
        // A missing account, or one with a null type, yields an empty list without running the
        // custom-data query. QuerySingleOrDefault would throw if the id matched more than one row.
        if (tipoConto is null) return new List<RubricaCdata>();
        return Cdata(conn, CliforKordApp, tipoConto.Value, idConto);
    }

    private const string TipoContoSql = "SELECT ID_TIPO_CONTO FROM GCF_ANAGRAFICA WHERE ID_CONTO = @idConto";

    /// <summary>
    /// Follows the same two-step flow as CdataForClifor, using the personale module code and the
    /// employee's ID_TIPO_ANAGR. An unknown idDipendente returns an empty list.
    /// </summary>
    public List<RubricaCdata> CdataForPersonale(int idDipendente)
    {
        using var conn = _db.Create();
        var tipoAnagr = conn.QuerySingleOrDefault<int?>(TipoAnagrSql, new { idDip = idDipendente });
        if (tipoAnagr is null) return new List<RubricaCdata>();
        return Cdata(conn, PersonaleKordApp, tipoAnagr.Value, idDipendente);
    }

    private const string TipoAnagrSql = "SELECT ID_TIPO_ANAGR FROM PER_ANAGRAFICA WHERE ID_DIPENDENTE = @idDip";

    /// <summary>
    /// The custom-data fields flagged for the directory (CF.RUBRICA = 'Y'), for one record (@recId)
    /// of a module (@kordApp) and its record type (@idTipo). Each typed value source is read as
    /// NVARCHAR(1000) so the reader hands back a string (or DBNull).
    /// </summary>
    private const string CdataSql = @"
        SELECT DISTINCT
          CS.SEQUENZA, CS.CDATA_SECTION_NAME, CF.CDATA_NAME, CF.SEQUENZA AS SEQUENZA_1,
          CASE
            WHEN CF.CDATA_TYPE=1 THEN (SELECT CAST(VALUE AS NVARCHAR(1000)) FROM CDATA_INTEGER_VALUES WHERE ID_CDATA_FLD=CF.ID_CDATA_FLD AND ID_MODULE_REC_ID=@recId AND ISMODELLO='N')
            WHEN CF.CDATA_TYPE=2 THEN (SELECT CAST(VALUE AS NVARCHAR(1000)) FROM CDATA_FLOAT_VALUES   WHERE ID_CDATA_FLD=CF.ID_CDATA_FLD AND ID_MODULE_REC_ID=@recId AND ISMODELLO='N')
            WHEN CF.CDATA_TYPE=3 THEN (SELECT CAST(VALUE AS NVARCHAR(1000)) FROM CDATA_BOOLEAN_VALUES WHERE ID_CDATA_FLD=CF.ID_CDATA_FLD AND ID_MODULE_REC_ID=@recId AND ISMODELLO='N')
            WHEN CF.CDATA_TYPE=4 THEN (SELECT CAST(VALUE AS NVARCHAR(1000)) FROM CDATA_COMBO_VALUES   WHERE ID_CDATA_FLD=CF.ID_CDATA_FLD AND ID_MODULE_REC_ID=@recId AND ISMODELLO='N')
            WHEN CF.CDATA_TYPE=5 THEN (SELECT CAST(VALUE AS NVARCHAR(1000)) FROM CDATA_TEXT_VALUES    WHERE ID_CDATA_FLD=CF.ID_CDATA_FLD AND ID_MODULE_REC_ID=@recId AND ISMODELLO='N')
            WHEN CF.CDATA_TYPE=6 THEN (SELECT CAST(VALUE AS NVARCHAR(1000)) FROM CDATA_MEMO_VALUES    WHERE ID_CDATA_FLD=CF.ID_CDATA_FLD AND ID_MODULE_REC_ID=@recId AND ISMODELLO='N')
            WHEN CF.CDATA_TYPE=7 THEN (SELECT CAST(VALUE AS NVARCHAR(1000)) FROM CDATA_DATE_VALUES    WHERE ID_CDATA_FLD=CF.ID_CDATA_FLD AND ID_MODULE_REC_ID=@recId AND ISMODELLO='N')
            WHEN CF.CDATA_TYPE=16 THEN (SELECT CAST(VALUE AS NVARCHAR(1000)) FROM CDATA_FLOAT_VALUES  WHERE ID_CDATA_FLD=CF.ID_CDATA_FLD AND ID_MODULE_REC_ID=@recId AND ISMODELLO='N')
            WHEN CF.CDATA_TYPE IN (8,9,10,11,12,13,14,15,17,18)
                 THEN CAST(dbo.sf_GetModuleCustomData(@kordApp, @recId, CF.ID_CDATA_FLD, CF.CDATA_TYPE) AS NVARCHAR(1000))
            ELSE NULL
          END AS VALUE
        FROM CDATA_SECTIONS CS
          INNER JOIN CDATA_FIELDS CF ON CF.ID_CDATA_SEC = CS.ID_CDATA_SEC
          LEFT OUTER JOIN CDATA_MODULE_TYPE CMT ON CS.ID_CDATA_SEC = CMT.ID_CDATA_SEC
        WHERE CS.KORD_APP = @kordApp AND CF.RUBRICA = 'Y' AND CMT.ID_TIPO = @idTipo
        ORDER BY CS.SEQUENZA, CS.CDATA_SECTION_NAME, CF.SEQUENZA, CF.CDATA_NAME";

    /// <summary>
    /// Runs on the caller's open connection, which the caller also disposes. In the SQL, types 1–7
    /// each read their own typed value table, and 16 reads the float table as type 2 does. Types
    /// 8–15, 17 and 18 go through dbo.sf_GetModuleCustomData, and any other type gives NULL. Only
    /// non-model values (ISMODELLO = 'N') are read. SQL Server raises an error if one of the scalar
    /// subqueries finds more than one row for a field and record.
    /// </summary>
    private static List<RubricaCdata> Cdata(IDbConnection conn, int kordApp, int idTipo, int recId)
    {
        // Rows come back ordered by section sequence and name, then field sequence and name. This
        // is the order in which the sections and fields are returned to the caller.
        var rows = conn.Query(CdataSql, new { kordApp, idTipo, recId });
        // Null, empty and blank values are dropped after mapping, so a field with no stored value
        // for this record is left out. A stored 0, such as a false boolean or a zero number, is
        // still non-blank text and is kept.
        return rows.Select(r => RubricaCdata.FromRow(((IDictionary<string, object?>)r).AsDict()))
            // Only fields that actually carry a value come back.
            .Where(c => !string.IsNullOrWhiteSpace(c.Valore))
            .ToList();
    }
}
