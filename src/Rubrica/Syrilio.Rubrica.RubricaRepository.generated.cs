/*
 * Reads address-book lists and detail panels from a SQL database through Dapper, with one
 * connection per public call that is created by the injected factory and disposed before the
 * method returns. Each list method passes its role and scope flags as SQL parameters, runs a fixed
 * query and maps every dynamic row, cast to a string-keyed dictionary, through the row type's
 * FromRow. The custom-data methods first look up the record's type on the same connection, then
 * run the shared custom-data query with the application constant for clifor or personale records.
 * The query texts are constants or strings built once, and every caller value reaches the database
 * as a parameter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using Dapper;
using Syrilio.Config;

namespace Syrilio.Rubrica
{
    /// <summary>
    /// Read access for the Rubrica (Address Book): the clienti / fornitori / personale / cittadini
    /// lists, filtered by the user's role visibility, plus the detail panels (Contatti / Indirizzi,
    /// and the per-record custom data).
    /// </summary>
    public sealed class RubricaRepository
    {
        /// <summary>
        /// The clifor list query; <c>{0}</c> is the tipo-conto filter (Clienti or Fornitori).
        /// The query projects GA.CAP, GA.COMUNE and GA.COD_PROVINCIA, and the Comune text is
        /// composed in C# (RubricaAddress). Closed accounts (STATO_CONTO = 'C') are left out.
        /// </summary>
        private const string CliforSelect = @"
        SELECT
          GA.ID_CONTO, GA.COD_CONTO,
          -- STATO_CONTO (the code) rides along with its description: the UI colours the stato chip by code,
          -- and the description alone cannot be mapped to a colour.
          GTC.DESCR_TIPO_CONTO, GSC.DESCR_STATO_CONTO, GA.STATO_CONTO,
          -- CAP / COMUNE / COD_PROVINCIA feed the Comune text, composed in C# (RubricaAddress) instead of the
          -- per-row scalar UDF sf_ComponiIndirizzo (QW-549). Only the columns the Rubrica shows are projected.
          GA.RAGIONE_SOCIALE, GA.INDIRIZZO, GA.CAP, GA.COMUNE, GA.COD_PROVINCIA,
          GA.TELEFONO, GA.FAX, GA.CELLULARE, GA.E_MAIL, GA.INTERNET,
          GA.CONTATTO_PRINCIPALE
        FROM GCF_ANAGRAFICA GA
          INNER JOIN GCF_TIPI_CONTO GTC ON GTC.ID_TIPI_CLIFOR = GA.ID_TIPO_CONTO
          INNER JOIN GCF_STATI_CONTO GSC ON GSC.STATO_CONTO = GA.STATO_CONTO
          INNER JOIN PRO_CUSTOMERS PC ON PC.PROF_ID = GA.PROF_ID
        WHERE {0}
          AND ((1 = @pers1) OR (EXISTS (SELECT * FROM GCF_TIPI_RUOLI GTR
                WHERE GTR.ID_TIPI_CLIFOR = GTC.ID_TIPI_CLIFOR AND GTR.ID_UTENTE = @idUtente AND GTR.VISUALIZZA = 'Y')))
          AND GSC.STATO_CONTO <> 'C'
        ORDER BY GA.RAGIONE_SOCIALE";

        /// <summary>
        /// Built once when the type initialises, with {0} replaced by the Clienti tipo-conto
        /// filter. Because string.Format parses the whole query text, CliforSelect must contain no
        /// other braces, or the type initialiser throws and every use of the class fails.
        /// </summary>
        private static readonly string ClientiSql =
            string.Format(RubricaRepository.CliforSelect, "((GTC.ID_TIPO_CONTO = 1) OR (GTC.ID_TIPO_CONTO = 3))");

        /// <summary>
        /// Uses the same template with tipi 2 and 3. An account of tipo 1 appears only in Clienti,
        /// one of tipo 2 only here, and one of tipo 3 in both lists.
        /// </summary>
        private static readonly string FornitoriSql =
            string.Format(RubricaRepository.CliforSelect, "((GTC.ID_TIPO_CONTO = 2) OR (GTC.ID_TIPO_CONTO = 3))");

        /// <summary>
        /// This is the only state the repository keeps. Every public method asks it for a fresh
        /// connection and disposes that connection in a using block, so no connection outlives a
        /// call.
        /// </summary>
        private readonly IDbConnectionFactory _db;
        /// <summary>
        /// The factory is stored as given, so a null factory only fails later, when a method calls
        /// Create.
        /// </summary>
        public RubricaRepository(IDbConnectionFactory db) { _db = db; }

        /// <summary>The Clienti list, filtered by the clifor-level <c>pers1</c> ruolo snapshot (AD-020).</summary>
        public List<RubricaClifor> Clienti(int idUtente, bool cliforPers1)
        {
            // Hands the prebuilt Clienti query to the shared runner. Closed accounts and tipi the
            // user may not view are dropped in SQL, not in C#.
            return Clifor(ClientiSql, idUtente, cliforPers1);
        }

        /// <summary>The Fornitori list, filtered by the clifor-level <c>pers1</c> ruolo snapshot (AD-020).</summary>
        public List<RubricaClifor> Fornitori(int idUtente, bool cliforPers1)
        {
            // Same runner as Clienti, with the query limited to tipi 2 and 3.
            return Clifor(FornitoriSql, idUtente, cliforPers1);
        }

        private List<RubricaClifor> Clifor(string sql, int idUtente, bool cliforPers1)
        {
            using (var conn = _db.Create())
            {
                // With @pers1 = 1 every tipo is listed; otherwise only the tipi the user may view
                // (GCF_TIPI_RUOLI.VISUALIZZA = 'Y' for @idUtente).
                return conn.Query(sql, new { pers1 = cliforPers1 ? 1 : 2, idUtente })
                    .Select(r => RubricaClifor.FromRow(((IDictionary<string, object>)r).AsDict()))
                    .ToList();
            }
        }

        public List<RubricaContatto> Contatti(int idConto)
        {
            using (var conn = _db.Create())
            {
                return conn.Query(ContattiSql, new { idConto })
                    .Select(r => RubricaContatto.FromRow(((IDictionary<string, object>)r).AsDict()))
                    .ToList();
            }
        }

        /// <summary>
        /// Returns the addresses of one account, each joined to its address-type description. An
        /// address whose type has no GCF_TIPI_INDIRIZZO row is dropped by the inner join. Row order
        /// is not fixed, so a caller that needs a stable order has to sort the list itself.
        /// </summary>
        public List<RubricaIndirizzo> Indirizzi(int idConto)
        {
            using (var conn = _db.Create())
            {
                return conn.Query(IndirizziSql, new { idConto })
                    .Select(r => RubricaIndirizzo.FromRow(((IDictionary<string, object>)r).AsDict()))
                    .ToList();
            }
        }

        /// <summary>The Personale list.</summary>
        public List<RubricaPersonale> Personale(int idUtente, bool personalePers1)
        {
            using (var conn = _db.Create())
            {
                // With @pers1 = 1 every tipo anagrafica is listed; otherwise only the tipi the user may
                // view (PER_TIPI_RUOLI.VISUALIZZA = 'Y' for @idUtente). @ambitoVis is 2 when the
                // scope-based visibility flag (TAB_PARAMETRI_1) is on, which limits the rows to owners
                // in a scope the user may view; with 1 the scope filter does not apply.
                var bag = new { pers1 = personalePers1 ? 1 : 2, idUtente, ambitoVis = ScopeBased(conn) ? 2 : 1 };
                // The scope flag is read on this same connection just before this query, so each
                // call makes two round trips. The flag is not cached, so a change in
                // TAB_PARAMETRI_1 takes effect at the next call.
                return conn.Query(PersonaleSql, bag)
                    .Select(r => RubricaPersonale.FromRow(((IDictionary<string, object>)r).AsDict()))
                    .ToList();
            }
        }

        private const string ScopeFlagSql =
            "SELECT TOP 1 ENABLE_SCOPE_BASED_USER_VISIBILITY FROM TAB_PARAMETRI_1";

        /// <summary>
        /// An empty table or a NULL value gives null, which compares unequal and counts as off. The
        /// value is trimmed and compared ignoring case, so " y " counts as on, while "N" or "Yes"
        /// count as off.
        /// </summary>
        private static bool ScopeBased(IDbConnection conn)
        {
            var flag = conn.QuerySingleOrDefault<string>(ScopeFlagSql);
            return string.Equals(flag?.Trim(), "Y", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The custom-data panel for a clifor row, for the account's tipo conto.
        /// </summary>
        public List<RubricaCdata> CdataForClifor(int idConto)
        {
            // Looks up ID_TIPO_CONTO for the account. A missing account and a NULL tipo both give
            // null, and then the panel is empty without running the custom-data query. Otherwise
            // the tipo is matched against CDATA_MODULE_TYPE.ID_TIPO, and the account id serves as
            // the record id for the value lookups.
            using (var conn = _db.Create())
            {
                // No tipo, no custom-data fields.
                var idTipo = conn.QuerySingleOrDefault<int?>(TipoContoSql, new { idConto });
                return idTipo == null ? new List<RubricaCdata>() : Cdata(conn, CliforKordApp, idTipo.Value, idConto);
            }
        }

        /// <summary>The Cittadini list.</summary>
        public List<RubricaCittadino> Cittadini()
        {
            using (var conn = _db.Create())
            {
                // Takes no parameters and applies no role or scope filter. It returns every
                // CIT_ANAGRAFICA row that has a matching PRO_CUSTOMERS row, sorted by surname and
                // then name.
                return conn.Query(CittadiniSql).Select(r => RubricaCittadino.FromRow(((IDictionary<string, object>)r).AsDict())).ToList();
            }
        }

        /// <summary>
        /// The custom-data panel for a personale row, for the dipendente's tipo anagrafica.
        /// </summary>
        public List<RubricaCdata> CdataForPersonale(int idDipendente)
        {
            using (var conn = _db.Create())
            {
                // The property is named idDip rather than idDipendente because Dapper binds it by
                // name to @idDip in TipoAnagrSql. As with clifor, a null tipo yields an empty
                // panel, and the dipendente id becomes @recId.
                var idTipo = conn.QuerySingleOrDefault<int?>(TipoAnagrSql, new { idDip = idDipendente });
                return idTipo == null ? new List<RubricaCdata>() : Cdata(conn, PersonaleKordApp, idTipo.Value, idDipendente);
            }
        }

        private static List<RubricaCdata> Cdata(IDbConnection conn, int kordApp, int idTipo, int recId)
        {
            // kordApp selects the application's sections, idTipo the record type, and recId the
            // record whose stored values fill the VALUE column. Each value comes from a scalar
            // subquery, so a field with no stored value is returned with a NULL VALUE rather than
            // left out.
            return conn.Query(CdataSql, new { kordApp, idTipo, recId })
                .Select(r => RubricaCdata.FromRow(((IDictionary<string, object>)r).AsDict()))
                .ToList();
        }

        /// <summary>
        /// The visible CDATA sections/fields for an application (KORD_APP) and record type
        /// (ID_TIPO), each returned with its value read from the matching
        /// <c>CDATA_&lt;type&gt;_VALUES</c> table (or, for the computed types
        /// 8/9/10/11/12/13/14/15/17/18 (CDATA_TYPE), via <c>dbo.sf_GetModuleCustomData</c>)
        /// keyed by the master record id.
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
        WHERE CS.KORD_APP = @kordApp AND CF.RUBRICA = 'Y' AND CF.ATTIVO = 'Y' AND CMT.ID_TIPO = @idTipo
        ORDER BY CS.SEQUENZA, CS.CDATA_SECTION_NAME, CF.SEQUENZA, CF.CDATA_NAME";

        /// <summary>
        /// Fetches the record type that CdataSql matches against CDATA_MODULE_TYPE.ID_TIPO.
        /// QuerySingleOrDefault returns null when no row matches.
        /// </summary>
        private const string TipoContoSql = "SELECT ID_TIPO_CONTO FROM GCF_ANAGRAFICA WHERE ID_CONTO = @idConto";
        private const string TipoAnagrSql = "SELECT ID_TIPO_ANAGR FROM PER_ANAGRAFICA WHERE ID_DIPENDENTE = @idDip";

        // KORD_APP of the custom data for the Clienti / Fornitori panel and for the Personale panel.
        private const int CliforKordApp = 5;
        private const int PersonaleKordApp = 7;

        /// <summary>
        /// The Personale list query: active dipendenti of tipi shown in the Rubrica, filtered by
        /// ruolo (@pers1) and visibility scope (@ambitoVis).
        /// </summary>
        private const string PersonaleSql = @"
        -- No DISTINCT and no MSQ_PERS_FUNZIONI join (QW-549): the Delphi LEFT-joined MSQ_PERS_FUNZIONI, never read
        -- or filtered on it, and the DISTINCT only removed the duplicates that join made. Every remaining join is
        -- to-one (PTA and PRO_CUSTOMERS by primary key), so each dipendente is one row either way.
        SELECT
          PA.ID_DIPENDENTE, PC.DESCRIPTION, PTA.DESCR_TIPO_ANAGR, PA.ID_TIPO_ANAGR,
          PA.NRO_MATRICOLA, PA.COGNOME, PA.NOME, PA.STATO,
          PA.COGNOME + ' ' + PA.NOME AS NOME_COMPLETO,
          PA.E_MAIL, PA.TELEFONO_AZ, PA.CELLULARE_AZ,
          PA.CAP, PA.COMUNE, PA.COD_PROVINCIA
        FROM PER_ANAGRAFICA PA
          INNER JOIN PER_TIPI_ANAGR PTA ON PTA.ID_TIPO_ANAGR = PA.ID_TIPO_ANAGR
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

        /// <summary>
        /// The Cittadini list query.
        /// </summary>
        private const string CittadiniSql = @"
        -- No DISTINCT (QW-549): one CIT_ANAGRAFICA row per cittadino, PRO_CUSTOMERS joined by its primary key.
        SELECT
          CA.ID_CITTADINI, PC.DESCRIPTION, CA.CODICE, CA.COGNOME, CA.NOME,
          CA.COGNOME + ' ' + CA.NOME AS NOME_COMPLETO, CA.INDIRIZZO,
          CA.CAP, CA.COMUNE, CA.COD_PROVINCIA,
          CA.TELEFONO, CA.CELLULARE, CA.E_MAIL
        FROM CIT_ANAGRAFICA CA
          INNER JOIN PRO_CUSTOMERS PC ON PC.PROF_ID = CA.PROF_ID
        ORDER BY CA.COGNOME, CA.NOME";

        /// <summary>
        /// The contatti-panel query: the active contacts of an account.
        /// </summary>
        private const string ContattiSql = @"
        SELECT ID_CONTATTO, COGNOME, NOME, TITOLO, RUOLO, TELEFONO, CELLULARE, FAX,
               TEL_ABITAZIONE, E_MAIL, SKYPE_ID, NOTE
        FROM GCF_CONTATTI
        WHERE ATTIVO = 'Y' AND ID_CONTO = @idConto
        ORDER BY COGNOME, NOME";

        /// <summary>
        /// The indirizzi-panel query: the addresses of an account (no ORDER BY).
        /// </summary>
        private const string IndirizziSql = @"
        SELECT GAI.ID_INDIRIZZO, GTI.DESCR_TIPO_INDIRIZZO, GAI.RAGIONE_SOCIALE, GAI.INDIRIZZO, GAI.CAP,
               GAI.COMUNE, GAI.COD_PROVINCIA, GAI.COD_STATO, GAI.TELEFONO, GAI.FAX, GAI.CELLULARE,
               GAI.E_MAIL, GAI.NOTE
        FROM GCF_ANAGRAFICA_INDIRIZZI GAI
          INNER JOIN GCF_TIPI_INDIRIZZO GTI ON GTI.ID_TIPO_INDIRIZZO = GAI.ID_TIPO_INDIRIZZO
        WHERE GAI.ID_CONTO = @idConto";

        /// <summary>
        /// Whether a single clifor account is visible to the user, with the same filters as the
        /// Clienti / Fornitori lists.
        /// </summary>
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
        /// Whether a single dipendente is visible to the user, with the same filters as the
        /// Personale list.
        /// </summary>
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
    }
}
