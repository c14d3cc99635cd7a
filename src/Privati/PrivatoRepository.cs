/*
 * Reads person records and their lookup lists from the database through Dapper, opening a new
 * connection from the injected factory for each call and disposing it before the method returns.
 * Each row comes back dynamic, is cast to a dictionary and passed through DapperExtensions.AsDict,
 * then mapped by Privato or PrivatoDetail FromRow or by the Cols helpers. FindById builds its
 * query at run time: it adds the note column only when the schema has it and computes a Y/N flag
 * for whether the person has links elsewhere.
 */
using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Privati;

public sealed class PrivatoRepository
{
    /// <summary>
    /// Factory that supplies a fresh connection to every query method.
    /// </summary>
    private readonly IDbConnectionFactory _db;
    public PrivatoRepository(IDbConnectionFactory db) { _db = db; }
    /// <summary>
    /// When includeClosed is false, only rows with STATO '1' or '3' are returned. The LEFT JOINs
    /// keep people whose type or province is missing, leaving those descriptions null.
    /// </summary>
    public List<Privato> FindAll(bool includeClosed)
    {
        using var c = _db.Create();
        return c.Query(@"
            SELECT CA.ID_CITTADINI, CA.CODICE, CA.COGNOME, CA.NOME, CA.ID_TIPO_ANAGR,
                   TA.DESCR_TIPO_ANAGR, CA.INDIRIZZO, CA.CAP, CA.COMUNE, TP.DESCR_PROVINCIA,
                   CA.TELEFONO, CA.CELLULARE, CA.E_MAIL, CA.STATO
            FROM CIT_ANAGRAFICA CA
            LEFT JOIN CIT_TIPI_ANAGR TA ON TA.ID_TIPO_ANAGR = CA.ID_TIPO_ANAGR
            LEFT JOIN TAB_PROVINCE TP ON TP.COD_PROVINCIA = CA.COD_PROVINCIA
            WHERE (@includeClosed = 1 OR CA.STATO IN ('1','3'))
            ORDER BY CA.COGNOME, CA.NOME", new { includeClosed }).Select(r => Privato.FromRow(DapperExtensions.AsDict((IDictionary<string, object?>)r))).ToList();
    }

    /// <summary>
    /// Returns null when no CIT_ANAGRAFICA row has this id.
    /// </summary>
    public PrivatoDetail? FindById(int id)
    {
        using var c = _db.Create();
        // CIT_ANAGRAFICA.NOTE_HTML is optional; NULL on schemas that predate it.
        var noteCol = SchemaSql.OptionalSelect(
            SchemaColumns.Has(c, "CIT_ANAGRAFICA", "NOTE_HTML"),
            "CA.NOTE_HTML", "NOTE_HTML", "nvarchar(max)");
        // HAS_COLLEGAMENTI is 'Y' if any of three checks finds a row: a non-model EVA reference of
        // type KORD_APP 46 for this id, an active custom data field of type 17 whose trimmed value
        // equals the id as text (value ' 123 ' matches id 123), or a QappDataLinks match.
        object? row = c.Query(@$"
            SELECT CA.ID_CITTADINI, CA.CODICE, CA.COGNOME, CA.NOME, CA.INDIRIZZO, CA.CAP,
                   CA.COMUNE, CA.COD_PROVINCIA, CA.TELEFONO, CA.CELLULARE, CA.E_MAIL,
                   CA.DATA_NASCITA, CA.LUOGO_NASCITA, CA.ID_TIPO_ANAGR, CA.STATO, CA.SESSO,
                   CA.STATO_CIVILE, CA.CODICE_FISCALE, CA.COD_STATO, CA.ID_TITOLO_DI_STUDIO,
                   {noteCol}, TA.DESCR_TIPO_ANAGR, TS.DESCR_STATO,
                   TDS.DESCR_TITOLO_DI_STUDIO,
                   CASE WHEN EXISTS (
                       SELECT 1 FROM EVA_REFERENCES ER
                       JOIN EVA_REFERENCE_TYPES ERT ON ERT.ID_EVA_REFERENCE_TYPES=ER.ID_EVA_REFERENCE_TYPES
                       WHERE ER.ID_FOR_ALL=CA.ID_CITTADINI AND RTRIM(ISNULL(ER.IS_MODELLO,'N'))='N'
                         AND ERT.KORD_APP=46)
                     OR EXISTS (
                       SELECT 1 FROM CDATA_MODULE_VALUES CMV
                       JOIN CDATA_FIELDS CF ON CF.ID_CDATA_FLD=CMV.ID_CDATA_FLD
                       JOIN CDATA_SECTIONS CS ON CS.ID_CDATA_SEC=CF.ID_CDATA_SEC
                       WHERE LTRIM(RTRIM(CONVERT(varchar(30),CMV.VALUE)))=CONVERT(varchar(30),CA.ID_CITTADINI)
                         AND CF.CDATA_TYPE=17
                         AND CS.ATTIVO='Y' AND CF.ATTIVO='Y' AND RTRIM(ISNULL(CMV.ISMODELLO,'N'))='N')
                     -- or active Qapp data rows of this privato (the QApp sub-tab)
                     OR {QappDataLinks.Exists("CA.ID_CITTADINI", 46)}
                   THEN 'Y' ELSE 'N' END AS HAS_COLLEGAMENTI
            FROM CIT_ANAGRAFICA CA
            LEFT JOIN CIT_TIPI_ANAGR TA ON TA.ID_TIPO_ANAGR=CA.ID_TIPO_ANAGR
            LEFT JOIN TAB_STATI TS ON TS.COD_STATO=CA.COD_STATO
            LEFT JOIN TAB_TITOLI_DI_STUDIO TDS ON TDS.ID_TITOLO_DI_STUDIO=CA.ID_TITOLO_DI_STUDIO
            WHERE CA.ID_CITTADINI=@id", new { id }).FirstOrDefault();
        // FirstOrDefault yields null on an empty result, so a missing id returns null rather than
        // throwing.
        return row is null ? null : PrivatoDetail.FromRow(DapperExtensions.AsDict((IDictionary<string, object?>)row));
    }

    /// <summary>
    /// Includes inactive types; STATO_ATTIVO and MATRICOLA are read as flags through Cols.IsY.
    /// </summary>
    public List<PrivatoTipo> Tipi() =>
        Rows(@"
        SELECT ID_TIPO_ANAGR,DESCR_TIPO_ANAGR,STATO_ATTIVO,MATRICOLA
        FROM CIT_TIPI_ANAGR ORDER BY DESCR_TIPO_ANAGR")
        .Select(r => new PrivatoTipo(Cols.IntOr(r, "ID_TIPO_ANAGR"), Cols.Str(r, "DESCR_TIPO_ANAGR"), Cols.IsY(r, "STATO_ATTIVO"), Cols.IsY(r, "MATRICOLA"))).ToList();

    /// <summary>
    /// Sorted by SEQ first and by description only among equal SEQ values; inactive entries stay in
    /// the list with their flag.
    /// </summary>
    public List<PrivatoLookup> TitoliStudio() =>
        Rows(@"
        SELECT ID_TITOLO_DI_STUDIO,DESCR_TITOLO_DI_STUDIO,ATTIVO
        FROM TAB_TITOLI_DI_STUDIO ORDER BY SEQ,DESCR_TITOLO_DI_STUDIO")
        .Select(r => new PrivatoLookup(Cols.IntOr(r, "ID_TITOLO_DI_STUDIO"), Cols.Str(r, "DESCR_TITOLO_DI_STUDIO"), Cols.IsY(r, "ATTIVO"))).ToList();

    public List<PrivatoCarattTipo> CaratterizzazioniTipi() =>
        Rows(@"
        SELECT ID_TIPO_CARATT,DESCR_CARATT,GRUPPO FROM CIT_TIPI_CARATT ORDER BY GRUPPO,DESCR_CARATT")
        .Select(r => new PrivatoCarattTipo(Cols.IntOr(r, "ID_TIPO_CARATT"), Cols.Str(r, "DESCR_CARATT"), Cols.Str(r, "GRUPPO"))).ToList();

    /// <summary>
    /// The inner JOIN drops a characterization whose type row no longer exists in CIT_TIPI_CARATT.
    /// </summary>
    public List<PrivatoCaratterizzazione> Caratterizzazioni(int id) =>
        Rows(@"
        SELECT CC.ID_CARATTERIZZAZIONE,CC.ID_TIPO_CARATT,CT.DESCR_CARATT,CT.GRUPPO
        FROM CIT_CARATTERIZZAZIONI CC JOIN CIT_TIPI_CARATT CT ON CT.ID_TIPO_CARATT=CC.ID_TIPO_CARATT
        WHERE CC.ID_CITTADINI=@id ORDER BY CT.GRUPPO,CT.DESCR_CARATT", new { id })
        .Select(r => new PrivatoCaratterizzazione(Cols.IntOr(r, "ID_CARATTERIZZAZIONE"), Cols.IntOr(r, "ID_TIPO_CARATT"), Cols.Str(r, "DESCR_CARATT"), Cols.Str(r, "GRUPPO"))).ToList();

    /// <summary>
    /// ToList builds the whole list inside the using block, so callers never enumerate rows after
    /// the connection is disposed.
    /// </summary>
    private List<IDictionary<string, object?>> Rows(string sql, object? param = null)
    { using var c = _db.Create(); return c.Query(sql, param).Select(r => DapperExtensions.AsDict((IDictionary<string, object?>)r)).Cast<IDictionary<string, object?>>().ToList(); }
}
