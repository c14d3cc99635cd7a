/*
 * Written for AltreAnagraficheAccess: reads the access state of one asset record (CES_ANAGRAFICA,
 * CES_PERMESSI) for the calling user. Detail, LoadFoto and Interventi are written for the record
 * sheet print (RegistryPrintService): the labelled detail with its visible tabs, the photo and the
 * programmed and executed maintenance.
 */
using System.Globalization;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.AltreAnagrafiche;

/// <summary>
/// Two groups of readers share one connection factory, and each public method opens and disposes
/// its own connection. AccessState turns a single flag row into a CespiteAccessState. Detail fills
/// in two placeholders of its query, reads one row and hands it to DetailOf together with a photo
/// flag that LoadFoto decides. Interventi runs the program and register queries one after the other
/// on the same connection. All readers map rows through DapperExtensions.AsDict and the Cols
/// helpers, and the private Date and NDec helpers make dates ISO strings and numbers nullable
/// decimals.
/// </summary>
public class AltreAnagraficheRepository
{
    /// <summary>
    /// Every flag comes back as a 0/1 integer. The LEFT JOIN keeps the record even when the user
    /// has no CES_PERMESSI row, and ISNULL then counts O and M as 'N'. A record whose PROF_ID is
    /// not 0 yields no row, just like a missing one.
    /// </summary>
    private const string AccessStateSql = """

        SELECT CA.ID_CESPITE_PADRE, CA.ISLOCKED,
               CASE WHEN CA.ID_TEMPLATE IS NULL THEN 0 ELSE 1 END AS IS_TEMPLATE,
               CASE WHEN ISNULL(CP.O,'N') = 'Y' THEN 1 ELSE 0 END AS CAN_O,
               CASE WHEN ISNULL(CP.M,'N') = 'Y' THEN 1 ELSE 0 END AS CAN_M,
               CASE WHEN CA.ID_REFERENTE = @idUtente THEN 1 ELSE 0 END AS IS_REFERENTE,
               CASE WHEN EXISTS (SELECT 1 FROM V_UTENTI_DIPENDENTI VUD
                                 WHERE VUD.ID_DIPENDENTE = CA.ID_RESPONSABILE AND VUD.ID_UTENTE = @idUtente)
                    THEN 1 ELSE 0 END AS IS_RESPONSABILE
        FROM CES_ANAGRAFICA CA
          LEFT JOIN CES_PERMESSI CP ON CP.ID_CESPITE = CA.ID_CESPITE AND CP.ID_UTENTE = @idUtente
        WHERE CA.ID_CESPITE = @id AND CA.PROF_ID = 0
        """;

    /// <summary>
    /// The record with the labels of its lookups, the tab flags of its type (CES_TIPI_CESPITE) and
    /// whether it has programs or links; {NOTE_HTML} is the column when the schema has it.
    /// </summary>
    private const string DetailSql = """

        SELECT CA.ID_CESPITE, CA.ID_CESPITE_PADRE, CA.ID_TIPO_CESPITE, CTC.ID_TIPO_CESPITE AS MAIN_TIPO,
               CA.ID_STATO_CESPITE, CA.ID_REFERENTE, CA.ID_RESPONSABILE, CA.ID_UBICAZIONE,
               CA.ID_CONTO_FORNITORE, CA.ID_CONTO_PROPRIETA, CA.ID_USO_STRUMENTO,
               CA.COD_CESPITE, CA.DESCR_CESPITE, CTC.DESCR_TIPO_CESPITE, CTS.DESCR_STATO_CESPITE,
               NU.DESCR_UTENTE AS DESCR_REFERENTE, VUD.DESCR_DIPENDENTE AS DESCR_RESPONSABILE,
               CTU.DESCR_UBICAZIONE, GCF2.RAGIONE_SOCIALE AS FORNITORE, GCF1.RAGIONE_SOCIALE AS PROPRIETARIO,
               CUS.DESCR_USO_STRUMENTO, CA.DATA_ACQUISTO, CA.DATA_ENTRATA_FUNZIONE, CA.DATA_DISMISSIONE,
               CA.DATA_SCAD_GARANZIA, CA.NRO_IDENTIFICAZIONE, CA.MARCA, CA.MODELLO, CA.COSTRUTTORE,
               CA.MATRICOLA_COSTRUTTORE, CA.ANNO_COSTRUZIONE, CA.CAMPO_MISURA, CA.CRITERI_ACC, CA.RISOLUZIONE,
               CA.IMMATERIALE, CA.BENE_USATO, CA.MARCATURA_CE, CA.NOTE_TXT, {NOTE_HTML} AS NOTE_HTML, CA.ISLOCKED,
               CTC.SHOW_ITEMS, CTC.SHOW_MEMORANDUMS, CTC.SHOW_USERS, CTC.SHOW_DOCUMENTS, CTC.SHOW_MAINTAINANCE,
               CTC.SHOW_CUSTOMDATA, CTC.SHOW_REFERENCES,
               CASE WHEN EXISTS (SELECT 1 FROM MAN_PRG_OPERAZIONI MPO WHERE MPO.ID_CESPITE = CA.ID_CESPITE)
                    THEN 'Y' ELSE 'N' END AS HAS_PROGRAM,
               CASE WHEN EXISTS (SELECT 1 FROM EVA_REFERENCES ER
                                 JOIN EVA_REFERENCE_TYPES ERT ON ERT.ID_EVA_REFERENCE_TYPES = ER.ID_EVA_REFERENCE_TYPES
                                 WHERE ER.ID_FOR_ALL = CA.ID_CESPITE AND ER.IS_MODELLO = 'N' AND ERT.KORD_APP = 22)
                    OR {QAPP_LINKS}
                    THEN 'Y' ELSE 'N' END AS HAS_COLLEGAMENTI
        FROM CES_ANAGRAFICA CA
          INNER JOIN CES_TAB_STATI CTS ON CTS.ID_STATO_CESPITE = CA.ID_STATO_CESPITE
          LEFT OUTER JOIN CES_TIPI_CESPITE CTC ON CTC.ID_TIPI_INFRSTR = CA.ID_TIPO_CESPITE
          LEFT OUTER JOIN CES_TAB_UBICAZIONI CTU ON CTU.ID_UBICAZIONE = CA.ID_UBICAZIONE
          LEFT OUTER JOIN CES_TAB_USO_STRUMENTI CUS ON CUS.ID_USO_STRUMENTO = CA.ID_USO_STRUMENTO
          LEFT OUTER JOIN GCF_ANAGRAFICA GCF1 ON GCF1.ID_CONTO = CA.ID_CONTO_PROPRIETA
          LEFT OUTER JOIN GCF_ANAGRAFICA GCF2 ON GCF2.ID_CONTO = CA.ID_CONTO_FORNITORE
          LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = CA.ID_RESPONSABILE
          LEFT OUTER JOIN NGT_UTENTI NU ON NU.ID_UTENTE = CA.ID_REFERENTE
        WHERE CA.ID_CESPITE = @id AND CA.PROF_ID = 0
        """;

    /// <summary>
    /// Programmed operations of the asset in sequence order; the executor and the responsible are an
    /// employee or, with the IS_FUNCTION flags, a function.
    /// </summary>
    private const string ProgrammaSql = """

        SELECT MPO.ID_PROG_OPERAZIONE, MPO.SEQUENZA, MPO.DESCR_TITOLO_OPERAZIONE, MTT.DESCR_TIPO_OPERAZIONE, MPO.NOTE,
               dbo.sf_GetMaxDATA_EXEC(MPO.ID_PROG_OPERAZIONE) AS LAST_DATA_EXEC, MPO.DATA_ULTIMA, MPO.DATA_SCADENZA,
               CASE WHEN MPO.IS_FUNCTION_RESPONSIBLE = 'Y' THEN MFR.DESCR_FUNZIONE ELSE VUDR.DESCR_DIPENDENTE END AS RESPONSABILE,
               CASE WHEN MPO.IS_FUNCTION = 'Y' THEN MFE.DESCR_FUNZIONE ELSE VUDE.DESCR_DIPENDENTE END AS ESECUTORE,
               GCF.RAGIONE_SOCIALE AS FORNITORE, MPO.RIPETIZIONE, MPO.RIPETIZIONE_CONTINUA, MPO.RIPETI_FINO_A,
               MPO.FREQUENZA, MPO.ID_TIPO_FREQUENZA, MU.DESCR_UM, MPO.IS_ADVANCE, MPO.ADV_FREQUENZA,
               MPO.ID_TIPO_ADV_FREQUENZA, MPO.VALORE, MPO.LAST_VALUE, MPO.ORE_LAVORO_PREVISTE,
               MPO.GIORNI_INTERVENTO_PREVISTI, MPO.COSTO_FISSO, MPO.NOTIFICA_SCADENZA, MPO.SOSPESO, MPO.IS_FATHER
        FROM MAN_PRG_OPERAZIONI MPO
          LEFT OUTER JOIN MAN_TIPI_OPERAZIONI MTT ON MTT.ID_TIPO_OPERAZIONE = MPO.ID_TIPO_OPERAZIONE
          LEFT OUTER JOIN MAN_UM MU ON MU.ID_UM = MPO.ID_UM
          LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUDR ON VUDR.ID_DIPENDENTE = MPO.ID_RESPONSABILE
          LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUDE ON VUDE.ID_DIPENDENTE = MPO.ID_ESECUTORE
          LEFT OUTER JOIN MSQ_FUNZIONI MFR ON MFR.ID_FUNZIONE = MPO.ID_RESPONSABILE
          LEFT OUTER JOIN MSQ_FUNZIONI MFE ON MFE.ID_FUNZIONE = MPO.ID_ESECUTORE
          LEFT OUTER JOIN GCF_ANAGRAFICA GCF ON GCF.ID_CONTO = MPO.ID_CONTO_FORNITORE
        WHERE MPO.ID_CESPITE = @id
        ORDER BY MPO.SEQUENZA, MPO.ID_PROG_OPERAZIONE
        """;

    /// <summary>The asset's interventions, newest first.</summary>
    private const string RegistroSql = """

        SELECT MTO.ID_TESTATA_OP, MTO.DESCR_TITOLO_OPERAZIONE, MTT.DESCR_TIPO_OPERAZIONE, MTO.STATO,
               MTO.DATA_PREVISTA, MTO.DATA_EXEC, VUD.DESCR_DIPENDENTE AS RESPONSABILE,
               MTE.DESCR_TIPO_ESITO, MTO.COSTO_TOTALE, MTO.NOTE_DI_CHIUSURA
        FROM MAN_TESTATA_OPERAZIONI MTO
          LEFT OUTER JOIN MAN_TIPI_OPERAZIONI MTT ON MTT.ID_TIPO_OPERAZIONE = MTO.ID_TIPO_OPERAZIONE
          LEFT OUTER JOIN MAN_TIPI_ESITO_OP MTE ON MTE.ID_TIPO_ESITO = MTO.ID_TIPO_ESITO
          LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = MTO.ID_RESPONSABILE
        WHERE MTO.ID_CESPITE = @id
        ORDER BY MTO.DATA DESC, MTO.ID_TESTATA_OP DESC
        """;

    /// <summary>
    /// Only the factory is held, so an instance keeps no connection between calls.
    /// </summary>
    private readonly IDbConnectionFactory _db;

    public AltreAnagraficheRepository(IDbConnectionFactory db) { _db = db; }

    /// <summary>Null when the record does not exist.</summary>
    public virtual CespiteAccessState? AccessState(int id, int idUtente, bool pers1)
    {
        // The connection is disposed when the method returns, including when a mapping step
        // throws.
        using var conn = _db.Create();
        // Only the first row is read; no row means the record is absent or filtered out by
        // PROF_ID.
        var row = conn.Query(AccessStateSql, new { id, idUtente }).FirstOrDefault();
        if (row is null) return null;
        var r = DapperExtensions.AsDict((IDictionary<string, object>)row);
        // A flag counts only when the query produced exactly 1; a missing column falls back to 0
        // and so to false.
        var referente = Cols.IntOr(r, "IS_REFERENTE", 0) == 1;
        var responsabile = Cols.IntOr(r, "IS_RESPONSABILE", 0) == 1;
        var m = Cols.IntOr(r, "CAN_M", 0) == 1;
        // CanModify is pers1 or the M flag alone, so a referent without M may open the record but
        // not modify it. Locked needs both ISLOCKED = 'Y' and no parent, e.g. a locked child
        // record reads as unlocked.
        return new CespiteAccessState(
            id,
            AltreAnagrafichePolicy.CanOpen(pers1, Cols.IntOr(r, "CAN_O", 0) == 1, referente, responsabile),
            pers1 || m,
            Cols.IsY(r, "ISLOCKED") && Cols.Integer(r, "ID_CESPITE_PADRE") is null,
            Cols.IntOr(r, "IS_TEMPLATE", 0) == 1);
    }
    /// <summary>Null when the record does not exist.</summary>
    public virtual AltraAnagraficaDetail? Detail(int id)
    {
        using var conn = _db.Create();
        // The schema is probed on each call. When the column is absent, a literal NULL keeps
        // NOTE_HTML in the result set, so DetailOf reads null and falls back to NOTE_TXT.
        var noteHtml = SchemaColumns.Has(conn, "CES_ANAGRAFICA", "NOTE_HTML") ? "CA.NOTE_HTML" : "NULL";
        // Both placeholders must be replaced before the query runs, or the SQL is invalid. The
        // Qapp fragment is built for the same app code 22 that the EVA_REFERENCES subquery filters
        // on.
        var sql = DetailSql.Replace("{NOTE_HTML}", noteHtml).Replace("{QAPP_LINKS}", QappDataLinks.Exists("CA.ID_CESPITE", 22));
        // The INNER JOIN on CES_TAB_STATI means a record whose state has no matching row also
        // comes back as null here.
        var row = conn.Query(sql, new { id }).FirstOrDefault();
        // HasFoto is true exactly when LoadFoto returns bytes, which means when the image file
        // exists on disk.
        return row is null ? null : DetailOf(DapperExtensions.AsDict((IDictionary<string, object>)row), LoadFoto(id) is not null);
    }

    /// <summary>
    /// The photo flag is passed in rather than looked up, so this mapping reads only the dictionary
    /// and touches neither the database nor the disk.
    /// </summary>
    internal static AltraAnagraficaDetail DetailOf(IDictionary<string, object?> r, bool hasFoto)
    {
        // The parent id is read once because both ParentId and Locked depend on it.
        var parentId = Cols.Integer(r, "ID_CESPITE_PADRE");
        // HAS_PROGRAM and HAS_COLLEGAMENTI are computed 'Y'/'N' columns and sit alongside the
        // type's SHOW_ flags. VisibleTabs derives the tab list from all nine.
        var tabs = new AltreAnagraficheTabFlags(Cols.IsY(r, "SHOW_ITEMS"), Cols.IsY(r, "SHOW_MEMORANDUMS"),
            Cols.IsY(r, "SHOW_USERS"), Cols.IsY(r, "SHOW_DOCUMENTS"), Cols.IsY(r, "SHOW_MAINTAINANCE"),
            Cols.IsY(r, "SHOW_CUSTOMDATA"), Cols.IsY(r, "SHOW_REFERENCES"), Cols.IsY(r, "HAS_PROGRAM"),
            Cols.IsY(r, "HAS_COLLEGAMENTI"));
        // TipoCespite comes from MAIN_TIPO, the id on the joined CES_TIPI_CESPITE row. IdTipo is
        // the record's own ID_TIPO_CESPITE. Identifiers that may be absent use Integer and stay
        // nullable.
        return new AltraAnagraficaDetail
        {
            Id = Cols.IntOr(r, "ID_CESPITE"),
            ParentId = parentId,
            TipoCespite = Cols.IntOr(r, "MAIN_TIPO"),
            IdTipo = Cols.IntOr(r, "ID_TIPO_CESPITE"),
            IdStato = Cols.IntOr(r, "ID_STATO_CESPITE"),
            IdReferente = Cols.Integer(r, "ID_REFERENTE"),
            IdResponsabile = Cols.Integer(r, "ID_RESPONSABILE"),
            IdUbicazione = Cols.Integer(r, "ID_UBICAZIONE"),
            IdContoFornitore = Cols.Integer(r, "ID_CONTO_FORNITORE"),
            IdContoProprieta = Cols.Integer(r, "ID_CONTO_PROPRIETA"),
            IdUsoStrumento = Cols.Integer(r, "ID_USO_STRUMENTO"),
            Cod = Cols.Str(r, "COD_CESPITE"),
            Descr = Cols.Str(r, "DESCR_CESPITE"),
            Tipo = Cols.Str(r, "DESCR_TIPO_CESPITE"),
            Stato = Cols.Str(r, "DESCR_STATO_CESPITE"),
            Referente = Cols.Str(r, "DESCR_REFERENTE"),
            Responsabile = Cols.Str(r, "DESCR_RESPONSABILE"),
            Ubicazione = Cols.Str(r, "DESCR_UBICAZIONE"),
            Fornitore = Cols.Str(r, "FORNITORE"),
            Proprieta = Cols.Str(r, "PROPRIETARIO"),
            UsoStrumento = Cols.Str(r, "DESCR_USO_STRUMENTO"),
            DataAcquisto = Date(r, "DATA_ACQUISTO"),
            DataEntrataFunzione = Date(r, "DATA_ENTRATA_FUNZIONE"),
            DataDismissione = Date(r, "DATA_DISMISSIONE"),
            DataScadenzaGaranzia = Date(r, "DATA_SCAD_GARANZIA"),
            Identificativo = Cols.Str(r, "NRO_IDENTIFICAZIONE"),
            Marca = Cols.Str(r, "MARCA"),
            Modello = Cols.Str(r, "MODELLO"),
            Costruttore = Cols.Str(r, "COSTRUTTORE"),
            MatricolaCostruttore = Cols.Str(r, "MATRICOLA_COSTRUTTORE"),
            AnnoCostruzione = Cols.Integer(r, "ANNO_COSTRUZIONE"),
            CampoMisura = Cols.Str(r, "CAMPO_MISURA"),
            CriteriAccettabilita = Cols.Str(r, "CRITERI_ACC"),
            Risoluzione = Cols.Str(r, "RISOLUZIONE"),
            Immateriale = Cols.IsY(r, "IMMATERIALE"),
            BeneUsato = Cols.IsY(r, "BENE_USATO"),
            MarcaturaCe = Cols.IsY(r, "MARCATURA_CE"),
            NoteTxt = Cols.Str(r, "NOTE_TXT"),
            // Without an HTML note the plain text stands as the body.
            NoteBodyHtml = NoteHtml.UnwrapBody(Cols.Str(r, "NOTE_HTML")) is { Length: > 0 } body ? body : Cols.Str(r, "NOTE_TXT"),
            HasFoto = hasFoto,
            // As in the access state, a lock flag counts only on a record without a parent.
            Locked = Cols.IsY(r, "ISLOCKED") && parentId is null,
            VisibleTabs = tabs.VisibleTabs(),
        };
    }

    /// <summary>The identifying photo, stored as data/image/anagrafica/{id}.jpg; null without one.</summary>
    public virtual byte[]? LoadFoto(int id)
    {
        // The path is relative to the process working directory. The id is formatted with the
        // invariant culture, so 42 always gives data/image/anagrafica/42.jpg.
        var path = Path.Combine("data", "image", "anagrafica", id.ToString(CultureInfo.InvariantCulture) + ".jpg");
        // The whole file is read into memory when present; a missing file gives null, not an
        // exception.
        return File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    /// <summary>
    /// The record's existence is not checked here, so an unknown id gives two empty lists rather
    /// than null.
    /// </summary>
    public virtual AltraAnagraficaInterventi Interventi(int id)
    {
        using var conn = _db.Create();
        // The arguments are positional and must keep the order of AltraAnagraficaProgrammaRow's
        // parameters. LAST_DATA_EXEC comes from dbo.sf_GetMaxDATA_EXEC, and dates go through Date
        // so they match the detail's ISO strings.
        var programma = conn.Query(ProgrammaSql, new { id })
            .Select(x => DapperExtensions.AsDict((IDictionary<string, object>)x)).Select(r => new AltraAnagraficaProgrammaRow(
                Cols.IntOr(r, "ID_PROG_OPERAZIONE"), Cols.IntOr(r, "SEQUENZA"), Cols.Str(r, "DESCR_TITOLO_OPERAZIONE"),
                Cols.Str(r, "DESCR_TIPO_OPERAZIONE"), Cols.Str(r, "NOTE"), Date(r, "LAST_DATA_EXEC"), Date(r, "DATA_ULTIMA"),
                Date(r, "DATA_SCADENZA"), Cols.Str(r, "RESPONSABILE"), Cols.Str(r, "ESECUTORE"), Cols.Str(r, "FORNITORE"),
                Cols.IsY(r, "RIPETIZIONE"), Cols.IsY(r, "RIPETIZIONE_CONTINUA"), Date(r, "RIPETI_FINO_A"),
                Cols.Integer(r, "FREQUENZA"), Cols.Integer(r, "ID_TIPO_FREQUENZA"), Cols.Str(r, "DESCR_UM"),
                Cols.IsY(r, "IS_ADVANCE"), Cols.Integer(r, "ADV_FREQUENZA"), Cols.Integer(r, "ID_TIPO_ADV_FREQUENZA"),
                NDec(r, "VALORE"), NDec(r, "LAST_VALUE"), NDec(r, "ORE_LAVORO_PREVISTE"),
                Cols.Integer(r, "GIORNI_INTERVENTO_PREVISTI"), NDec(r, "COSTO_FISSO"),
                Cols.IsY(r, "NOTIFICA_SCADENZA"), Cols.IsY(r, "SOSPESO"), Cols.IsY(r, "IS_FATHER"))).ToList();
        // Rows are ordered by MTO.DATA descending with the id as tie-break, so two interventions
        // on the same day list the higher id first.
        var registro = conn.Query(RegistroSql, new { id })
            .Select(x => DapperExtensions.AsDict((IDictionary<string, object>)x)).Select(r => new AltraAnagraficaRegistroRow(
                Cols.IntOr(r, "ID_TESTATA_OP"), Cols.Str(r, "DESCR_TITOLO_OPERAZIONE"), Cols.Str(r, "DESCR_TIPO_OPERAZIONE"),
                Cols.Str(r, "STATO"), Date(r, "DATA_PREVISTA"), Date(r, "DATA_EXEC"), Cols.Str(r, "RESPONSABILE"),
                Cols.Str(r, "DESCR_TIPO_ESITO"), NDec(r, "COSTO_TOTALE"), Cols.Str(r, "NOTE_DI_CHIUSURA"))).ToList();
        // Both lists are materialised with ToList before the connection is disposed, so the result
        // does not depend on the connection.
        return new AltraAnagraficaInterventi(programma, registro);
    }

    /// <summary>Dates as ISO yyyy-MM-dd, which the print formats day/month/year.</summary>
    private static string? Date(IDictionary<string, object?> r, string key) =>
        Cols.Dt(r, key)?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// A missing key, null or DBNull gives null. Any other value goes through Convert.ToDecimal
    /// with the invariant culture, so a string value like "1.5" reads as one and a half.
    /// </summary>
    private static decimal? NDec(IDictionary<string, object?> r, string key) =>
        r.TryGetValue(key, out var v) && v is not null and not DBNull ? Convert.ToDecimal(v, CultureInfo.InvariantCulture) : null;
}
