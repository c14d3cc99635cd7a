/*
 * Gathers the tag data for a document template from SQL Server through Dapper. Load checks the
 * module, drops references the user may not read, opens one connection and appends, in a fixed
 * order, the record's main row, its own CData, a one-row merge of every selected reference, the
 * CData of each referenced record and a summary of references and linked Eventi. ReadOne turns a
 * query's first row into named columns, and RefCdata turns CData field rows into suffixed text
 * columns. Candidates lists a record's references with display texts, and LoadEnvironment reads
 * user and company details on its own connection.
 */
using System.Data;
using Dapper;
using Syrilio.Cdata;
using Syrilio.Config;

namespace Syrilio.Documenti;

/// <summary>Data access for <see cref="ModelloTagEngine"/>.</summary>
public sealed class ModelloTagDataLoader
{
    // Clifor = 5, Funzioni = 6, Personale = 7, Articoli = 4, Eventi = 14, Cespiti = 22,
    // Progetto = 38 — the MODULE_KORD_ID of each main document.
    public const int Clifor = 5;
    /// <summary>
    /// These numbers are compared with KORD_APP and MODULE_KORD_ID in the queries below, so
    /// changing one changes which rows every query picks for that module.
    /// </summary>
    public const int Personale = 7;
    public const int Funzioni = 6;
    public const int Eventi = 14;
    public const int Articoli = 4;
    public const int Progetti = 38;
    /// <summary>
    /// Value 22 is the module whose records live in CES_ANAGRAFICA. The CASE lists below also
    /// handle a kind 46 (CIT_ANAGRAFICA) that has no constant here and that Supports rejects, so
    /// kind 46 only ever appears as a reference value.
    /// </summary>
    public const int AltreAnagrafiche = 22;

    /// <summary>
    /// Connection source. Each public method creates its own connection from it and disposes it
    /// before returning, so the loader keeps no open connection between calls.
    /// </summary>
    private readonly IDbConnectionFactory _db;

    /// <summary>Module kords the tag loader supports.</summary>
    public static bool Supports(int kord) => kord is Articoli or Clifor or Funzioni or Personale
        or Eventi or AltreAnagrafiche or Progetti;

    /// <summary>
    /// Stores the factory only; no query runs until a public method is called.
    /// </summary>
    public ModelloTagDataLoader(IDbConnectionFactory db)
    {
        _db = db;
    }

    // ---- environment ----

    public ModelloTagEnvironment LoadEnvironment(int userId, DateTime now, string nomeFile)
    {
        // The connection lives for this call only and serves both lookups.
        using var conn = _db.Create();
        // If the user id matches no row, Dapper's QueryFirstOrDefault returns the default tuple,
        // so Autore, DescrReparto and EmailUser come out null instead of throwing. The e-mail is
        // taken from the first employee row linked to the user, and is NULL when there is none. A
        // user with no department still returns a row because of the outer join.
        var user = conn.QueryFirstOrDefault<(string Descr, string Reparto, string Email)>(
            """
            SELECT NU.DESCR_UTENTE, NR.DESCR_REPARTO,
                   (SELECT TOP 1 PA.E_MAIL FROM PER_ANAGRAFICA PA WHERE PA.ID_UTENTE = NU.ID_UTENTE)
            FROM NGT_UTENTI NU LEFT OUTER JOIN NGT_REPARTI NR ON NU.ID_REPARTO = NR.ID_REPARTO
            WHERE NU.ID_UTENTE = @userId
            """, new { userId });
        // Company data comes from a single row of TAB_PARAMETRI_1. An empty table yields the
        // default tuple, and all four company fields are then null.
        var ditta = conn.QueryFirstOrDefault<(string D1, string D2, string D3, string Email)>(
            "SELECT TOP 1 DESCR_DITTA_1, DESCR_DITTA_2, DESCR_DITTA_3, E_MAIL FROM TAB_PARAMETRI_1");
        // now and nomeFile pass through unchanged, so the caller decides the timestamp and file
        // name that end up in the tags.
        return new ModelloTagEnvironment
        {
            Now = now,
            Autore = user.Descr,
            DescrReparto = user.Reparto,
            EmailUser = user.Email,
            DescrDitta1 = ditta.D1,
            DescrDitta2 = ditta.D2,
            DescrDitta3 = ditta.D3,
            EmailDitta = ditta.Email,
            NomeFile = nomeFile,
        };
    }

    /// <summary>True when the record exists in its module's table (same tables and keys as
    /// <see cref="ModuleTipo"/>); false for an unsupported module.</summary>
    public bool RecordExists(int kord, int recordId)
    {
        var sql = kord switch
        {
            Articoli => "SELECT COUNT(1) FROM ART_ANAGRAFICA WHERE ID_ARTICOLO=@id",
            Clifor => "SELECT COUNT(1) FROM GCF_ANAGRAFICA WHERE ID_CONTO=@id",
            Progetti => "SELECT COUNT(1) FROM PRG_PROGETTI WHERE ID_PROGETTO=@id",
            AltreAnagrafiche => "SELECT COUNT(1) FROM CES_ANAGRAFICA WHERE ID_CESPITE=@id",
            Eventi => "SELECT COUNT(1) FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO=@id",
            Funzioni => "SELECT COUNT(1) FROM MSQ_FUNZIONI WHERE ID_FUNZIONE=@id",
            Personale => "SELECT COUNT(1) FROM PER_ANAGRAFICA WHERE ID_DIPENDENTE=@id",
            _ => null,
        };
        if (sql is null) return false;
        using var conn = _db.Create();
        return conn.ExecuteScalar<int>(sql, new { id = recordId }) > 0;
    }

    // ---- candidates ----

    /// <summary>The active references of a record for the module (for the Evento module only those
    /// with <c>IS_MODELLO='N'</c>), each with its display value.</summary>
    public IReadOnlyList<ModelloRefCandidate> Candidates(int kord, int recordId)
    {
        // Only Evento references get the IS_MODELLO = 'N' filter, which leaves out rows flagged as
        // model rows. For any other module the string is empty and adds nothing to the WHERE
        // clause.
        var extra = kord == Eventi ? " AND ER.IS_MODELLO = 'N'" : "";
        using var conn = _db.Create();
        // The $$ raw string makes {{extra}} and {{RefNotHiddenEvento}} the interpolation holes,
        // while recordId and kord go in as parameters. RefValue depends on the referenced kind: a
        // reference with KORD_APP 5 and ID_FOR_ALL 12 shows RAGIONE_SOCIALE of account 12, and an
        // unlisted kind yields NULL. IdForAll is 0 when the reference has no linked id.
        // ContattoName is '' when the type has no IS_COMMON value; otherwise it is the active
        // contact's name, or NULL if no active contact matches. Rows are ordered by kind, then
        // reference id.
        return conn.Query<ModelloRefCandidate>($$"""
            SELECT ER.ID_EVA_REFERENCES AS IdRef, ERT.KORD_APP AS KordApp, ISNULL(ER.ID_FOR_ALL, 0) AS IdForAll,
                   ER.ID_CONTATTO AS IdContatto, ERT.REF_NAME AS RefName,
                   CASE
                    WHEN ERT.KORD_APP = 5 THEN (SELECT RAGIONE_SOCIALE FROM GCF_ANAGRAFICA WHERE ID_CONTO = ER.ID_FOR_ALL)
                    WHEN ERT.KORD_APP = 7 THEN (SELECT NOME + ' ' + COGNOME FROM PER_ANAGRAFICA WHERE ID_DIPENDENTE = ER.ID_FOR_ALL)
                    WHEN ERT.KORD_APP = 22 THEN (SELECT COD_CESPITE + ' ' + DESCR_CESPITE FROM CES_ANAGRAFICA WHERE ID_CESPITE = ER.ID_FOR_ALL)
                    WHEN ERT.KORD_APP = 4 THEN (SELECT COD_ARTICOLO + ' ' + DESCR_ARTICOLO FROM ART_ANAGRAFICA WHERE ID_ARTICOLO = ER.ID_FOR_ALL)
                    WHEN ERT.KORD_APP = 46 THEN (SELECT NOME + ' ' + COGNOME FROM CIT_ANAGRAFICA WHERE ID_CITTADINI = ER.ID_FOR_ALL)
                    WHEN ERT.KORD_APP = 6 THEN (SELECT DESCR_FUNZIONE FROM MSQ_FUNZIONI WHERE ID_FUNZIONE = ER.ID_FOR_ALL)
                    WHEN ERT.KORD_APP = 38 THEN (SELECT COD_PROGETTO + ' - ' + DESCR_PROGETTO FROM PRG_PROGETTI WHERE ID_PROGETTO = ER.ID_FOR_ALL)
                    WHEN ERT.KORD_APP = 14 THEN (SELECT CONVERT(VARCHAR(10), ID_EVENTO) + ' - ' + NRO_EVENTO + ' - '
                        + ISNULL(DESCR_TITOLO, '') FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO = ER.ID_FOR_ALL)
                   END AS RefValue,
                   CASE WHEN ERT.IS_COMMON IS NULL THEN ''
                        ELSE (SELECT ISNULL(COGNOME, '') + ' ' + ISNULL(NOME, '') FROM GCF_CONTATTI
                              WHERE ATTIVO = 'Y' AND ID_CONTATTO = ER.ID_CONTATTO) END AS ContattoName
            FROM EVA_REFERENCES ER
              INNER JOIN EVA_REFERENCE_TYPES ERT ON ER.ID_EVA_REFERENCE_TYPES = ERT.ID_EVA_REFERENCE_TYPES
            WHERE ER.ID_EVENTO = @recordId AND ERT.MODULE_KORD_ID = @kord AND ERT.ATTIVO = 'Y'{{extra}}
              AND {{RefNotHiddenEvento}}
            ORDER BY ERT.KORD_APP, ER.ID_EVA_REFERENCES
            """, new { recordId, kord }).ToList();
    }

    /// <summary>References to an Evento are left out when that Evento is hidden. Applies to
    /// reference linkage only, not to CData rows.</summary>
    private static readonly string RefNotHiddenEvento =
        $"(ERT.KORD_APP <> {Eventi} OR NOT EXISTS (SELECT 1 FROM EVA_TESTATA_EVENTO HEV" +
        $" WHERE HEV.ID_EVENTO = ER.ID_FOR_ALL AND NOT {Syrilio.Evento.Domain.HiddenClass.RowVisible("HEV")}))";

    /// <summary>
    /// Combines two parameter objects into one DynamicParameters bag. This lets a query take its
    /// record id or flags together with the shared Labels texts, as the Articolo main query and the
    /// Progetto customer/article query need.
    /// </summary>
    private static Dapper.DynamicParameters Merge(object a, object b)
    {
        var p = new DynamicParameters(a);
        p.AddDynamicParams(b);
        return p;
    }

    /// <summary>Reads an int column off a dataset row (null when absent / DBNull).</summary>
    private static int? IntOf(ModelloTagDataset ds, string name)
    {
        // Row is accessed null-conditionally, so an empty dataset gives null. The first column
        // whose name matches exactly, with case-sensitive comparison, supplies the value.
        var cell = ds.Row?.FirstOrDefault(c => c.Name == name)?.Value;
        // DBNull and a missing column both map to null, which callers read as no linked record.
        // Any other value is converted with the invariant culture; for example, a long 12 becomes
        // the int 12.
        return cell is null or DBNull ? null : Convert.ToInt32(cell, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>One scalar-per-column row, column labels → tag names; columns of (n)text type or
    /// of maximum size are flagged <c>isNText</c>.</summary>
    private static ModelloTagDataset ReadOne(IDbConnection conn, string sql, object param)
    {
        // The reader is disposed when the method ends, which frees the connection for the next
        // query of the same load.
        using var reader = conn.ExecuteReader(sql, param);
        // Only the first row is read, and any further rows the query returns are ignored.
        if (!reader.Read())
        {
            // A query with no rows gives the shared Empty dataset. Callers still add it to their
            // list, so a missing record leaves an empty slot and later sets keep their positions.
            return ModelloTagDataset.Empty;
        }

        // The schema table has one row per result column, in column order, which is why schema row
        // i is paired with field i below.
        var schema = reader.GetSchemaTable();
        var cols = new List<ModelloTagColumn>(reader.FieldCount);
        for (var i = 0; i < reader.FieldCount; i++)
        {
            var isNText = false;
            // Without schema information for a column, it is treated as ordinary text and never
            // flagged.
            if (schema is not null && i < schema.Rows.Count)
            {
                var row = schema.Rows[i];
                // Depending on the provider, ColumnSize may come back as int or long. Anything
                // else, including DBNull, counts as 0.
                var size = row["ColumnSize"] is int s ? s : row["ColumnSize"] is long l ? l : 0L;
                // DataTypeName is optional in the schema. When it is absent or null, an empty type
                // name is used and only the size decides.
                var type = (schema.Columns.Contains("DataTypeName") ? row["DataTypeName"] as string : null) ?? "";
                // A column is flagged when its reported size is 1073741823 or more, or its type
                // name is ntext or text. A column reporting size 4000 with type nvarchar stays
                // unflagged.
                isNText = size >= 1073741823 || type is "ntext" or "text";
            }

            // The column keeps the query's label as its name, so the AS aliases in the SQL are the
            // tag names. DBNull values become null.
            cols.Add(new ModelloTagColumn(
                reader.GetName(i),
                reader.IsDBNull(i) ? null : reader.GetValue(i),
                isNText));
        }

        return new ModelloTagDataset(cols);
    }

    // ---- one module's CData values ----

    /// <summary>
    /// The CData field values of one record of a module, each column named after the field plus
    /// <paramref name="suffix"/>; values are rendered as text. Sections the user has no
    /// permission for are left out unless <paramref name="hasDatiP"/> is set.
    /// </summary>
    private static ModelloTagDataset RefCdata(IDbConnection conn, int kord, int recordId, int userId, bool hasDatiP, string suffix, bool filterTipo)
    {
        // A zero or negative id means no record is selected. The method then returns an empty
        // dataset without querying, so the caller's slot in the list is still filled.
        if (recordId <= 0)
        {
            return new ModelloTagDataset([]);   // NULL reference → empty source
        }

        // With filterTipo, the record's type id is looked up first and pins the sections to that
        // type. Without it, the value is 0 and the SQL never reads it.
        var idTipo = filterTipo ? ModuleTipo(conn, kord, recordId) : 0;
        // IS_DATIP is 1 when the user has the DatiP right, which makes the SQL skip the
        // per-section permission check. With 2, a section is included only if it has a
        // CDATA_SECTIONS_PERMESSI row for ID_UTENTE.
        var rows = conn.Query<(string Name, string Value)>(RefCdataSql(filterTipo), new
        {
            KORD_APP = kord,
            ID_TIPO = idTipo,
            ID_MODULE_REC_ID = recordId,
            IS_DATIP = hasDatiP ? 1 : 2,
            ID_UTENTE = userId,
        });
        var cols = new List<ModelloTagColumn>();
        // Ordinal comparison, so names that differ only in case become separate columns.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (name, value) in rows)
        {
            // Blank names are skipped, and a repeated name keeps its first value. The SQL's
            // DISTINCT works on name and value together, so two active fields both named Lotto
            // with different values return two rows, and only the first becomes Lotto_DP_C.
            if (!string.IsNullOrEmpty(name) && seen.Add(name + suffix))
            {
                // A NULL value, such as a field with nothing stored for this record, becomes an
                // empty string, so the tag still resolves. CData columns are never flagged as
                // ntext.
                cols.Add(new ModelloTagColumn(name + suffix, value ?? "", false));
            }
        }
        return new ModelloTagDataset(cols);
    }

    /// <summary>The record's type id in its module — CMT.ID_TIPO pin for the CData query
    /// above. 0 for unknown modules or when the value is NULL.</summary>
    private static int ModuleTipo(IDbConnection conn, int kord, int id)
    {
        // Each module reads its type column from its own table. For Eventi the ID_CLASSE column is
        // used, and for Funzioni the query selects ID_FUNZIONE from the same row it filters on.
        var sql = kord switch
        {
            Articoli => "SELECT ID_TIPO_ARTICOLO FROM ART_ANAGRAFICA WHERE ID_ARTICOLO=@id",
            Clifor => "SELECT ID_TIPO_CONTO FROM GCF_ANAGRAFICA WHERE ID_CONTO=@id",
            Progetti => "SELECT ID_TIPO_PROGETTO FROM PRG_PROGETTI WHERE ID_PROGETTO=@id",
            AltreAnagrafiche => "SELECT ID_TIPO_CESPITE FROM CES_ANAGRAFICA WHERE ID_CESPITE=@id",
            Eventi => "SELECT ID_CLASSE FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO=@id",
            Funzioni => "SELECT ID_FUNZIONE FROM MSQ_FUNZIONI WHERE ID_FUNZIONE=@id",
            Personale => "SELECT ID_TIPO_ANAGR FROM PER_ANAGRAFICA WHERE ID_DIPENDENTE=@id",
            _ => null,
        };
        // A kord outside the switch, a missing row and a NULL column all give 0. With 0, the CData
        // query is pinned to sections typed 0.
        return sql is null ? 0 : conn.ExecuteScalar<int?>(sql, new { id }) ?? 0;
    }

    /// <summary>
    /// One dataset with <c>RIFERIMENTI</c> (the record's references, <c>RefName</c> and
    /// <c>RefValue</c>) and <c>EVENTI_COLLEGATI</c> (the Eventi linked to the record, by direct
    /// reference or through an Evento CData field pointing at it).
    /// </summary>
    private static ModelloTagDataset RiferimentiDataset(IDbConnection conn, int kord, int recordId)
    {
        // Returns the record's references for this module, ordered by reference type id, each with
        // its type name and a display value chosen by referenced kind. Hidden Eventi are filtered
        // by the shared RefNotHiddenEvento condition. Unlike Candidates, this query has no ATTIVO
        // or IS_MODELLO filter, and Evento values lack the numeric id prefix.
        var riferimenti = conn.Query<ModelloRiferimentoRow>($"""
            SELECT ERT.ID_EVA_REFERENCE_TYPES AS IdType, ERT.REF_NAME AS RefName, CASE
             WHEN KORD_APP = 5 THEN (SELECT RAGIONE_SOCIALE FROM GCF_ANAGRAFICA WHERE ID_CONTO = ER.ID_FOR_ALL)
             WHEN KORD_APP = 7 THEN (SELECT (NOME + SPACE(1) + COGNOME) FROM PER_ANAGRAFICA WHERE ID_DIPENDENTE = ER.ID_FOR_ALL)
             WHEN KORD_APP = 22 THEN (SELECT (COD_CESPITE + SPACE(1) + DESCR_CESPITE) FROM CES_ANAGRAFICA WHERE ID_CESPITE = ER.ID_FOR_ALL)
             WHEN KORD_APP = 4 THEN (SELECT (COD_ARTICOLO + SPACE(1) + DESCR_ARTICOLO) FROM ART_ANAGRAFICA WHERE ID_ARTICOLO = ER.ID_FOR_ALL)
             WHEN KORD_APP = 46 THEN (SELECT (NOME + SPACE(1) + COGNOME) FROM CIT_ANAGRAFICA WHERE ID_CITTADINI = ER.ID_FOR_ALL)
             WHEN KORD_APP = 6 THEN (SELECT DESCR_FUNZIONE FROM MSQ_FUNZIONI WHERE ID_FUNZIONE = ER.ID_FOR_ALL)
             WHEN KORD_APP = 38 THEN (SELECT (COD_PROGETTO + ' - ' + DESCR_PROGETTO) FROM PRG_PROGETTI WHERE ID_PROGETTO = ER.ID_FOR_ALL)
             WHEN ERT.KORD_APP = 14 THEN (SELECT NRO_EVENTO + ' - ' + ISNULL(DESCR_TITOLO, '') FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO = ER.ID_FOR_ALL)
             END AS RefValue
            FROM EVA_REFERENCE_TYPES ERT INNER JOIN EVA_REFERENCES ER ON ERT.ID_EVA_REFERENCE_TYPES = ER.ID_EVA_REFERENCE_TYPES
            WHERE ER.ID_EVENTO = @recordId AND ERT.MODULE_KORD_ID = @kord AND {RefNotHiddenEvento}
            ORDER BY ERT.ID_EVA_REFERENCE_TYPES
            """, new { recordId, kord });

        // Finds Eventi linked to the record in two ways: by a non-model reference whose ID_FOR_ALL
        // is the record id, or by an active field in an active Evento CData section whose value
        // equals the record id. UNION removes an Evento found both ways, because the inner selects
        // carry ID_EVENTO and NRO_EVENTO. Hidden Eventi are excluded in both branches, and the
        // outer query orders by NRO_EVENTO.
        var eventi = conn.Query<string>($"""
            SELECT EVENTI_COLLEGATI FROM (
              SELECT ETE.ID_EVENTO, ETE.NRO_EVENTO, NRO_EVENTO + ' - ' + ISNULL(DESCR_TITOLO, '') AS EVENTI_COLLEGATI
              FROM EVA_TESTATA_EVENTO ETE INNER JOIN EVA_REFERENCES ER ON ER.ID_EVENTO = ETE.ID_EVENTO
                INNER JOIN EVA_REFERENCE_TYPES ERT ON ERT.ID_EVA_REFERENCE_TYPES = ER.ID_EVA_REFERENCE_TYPES
              WHERE ER.IS_MODELLO = 'N' AND ER.ID_FOR_ALL = @recordId AND ERT.MODULE_KORD_ID = {Eventi} AND ERT.KORD_APP = @kord AND {Syrilio.Evento.Domain.HiddenClass.RowVisible("ETE")}
              UNION
              SELECT ETE.ID_EVENTO, ETE.NRO_EVENTO, NRO_EVENTO + ' - ' + ISNULL(DESCR_TITOLO, '') AS EVENTI_COLLEGATI
              FROM EVA_TESTATA_EVENTO ETE INNER JOIN CDATA_MODULE_VALUES CMV ON CMV.ID_MODULE_REC_ID = ETE.ID_EVENTO
                INNER JOIN CDATA_FIELDS CF ON CMV.ID_CDATA_FLD = CF.ID_CDATA_FLD
                INNER JOIN CDATA_SECTIONS CS ON CF.ID_CDATA_SEC = CS.ID_CDATA_SEC
              WHERE CS.ATTIVO = 'Y' AND CF.ATTIVO = 'Y' AND CS.KORD_APP = {Eventi} AND CMV.VALUE = @recordId
                AND CF.CDATA_TYPE = @ctype
                AND {Syrilio.Evento.Domain.HiddenClass.RowVisible("ETE")}) AS T
            ORDER BY NRO_EVENTO
            """, new { recordId, kord, ctype = CdataModuleLabel.TypeCodeForTargetKord(kord) });

        // ModelloRiferimentiText collapses each list into a single value. The result is always a
        // two-column dataset, even when either list is empty.
        return new ModelloTagDataset([
            new("RIFERIMENTI", ModelloRiferimentiText.Riferimenti(riferimenti), IsMemo: false),
            new("EVENTI_COLLEGATI", ModelloRiferimentiText.EventiCollegati(eventi), IsMemo: false),
        ]);
    }

    // ---- dataset sets per module ----

    /// <param name="ownCdata">The requesting module's own CData tree; see ModelloCdataDataset.</param>
    public IReadOnlyList<ModelloTagDataset> Load(
        int kord, int recordId, ModelloUniqueRef u, int userId, ModelloTagAccess access,
        IReadOnlyList<CdataSection> ownCdata)
    {
        // Checked before any connection is opened, so an unsupported kord fails without database
        // work.
        if (!Supports(kord))
        {
            // Supports lists exactly the kords the switch below handles, so every kord that gets
            // past this check has a branch.
            throw new ArgumentOutOfRangeException(nameof(kord));
        }

        // References the user may not read are dropped before any reference query.
        u = u.Readable(access.CanRead);

        using var conn = _db.Create();
        // Opened once, so every query of this load runs on the same open connection.
        conn.Open();
        // The note schema is read once from this connection and passed into each SQL builder that
        // emits note or description expressions.
        var s = ModelloNoteSchema.Of(conn);
        // The module's own CData comes from the caller's section tree, not from the database. The
        // same dataset object goes into the list for every module.
        var cdata = ModelloCdataDataset.From(ownCdata);

        // The list is positional: each module appends its sets in a fixed order, and the trailing
        // reference CData and summary sets follow in the same order for all modules. An Evento
        // yields 11 sets, a Progetto 15, and any other module 11.
        var sets = new List<ModelloTagDataset>();
        switch (kord)
        {
            // Evento order: main row, reference row, own CData. The reference row comes before the
            // own CData here, unlike in the other branches.
            case Eventi:
            {
                // The status labels are passed as parameters, so the CASE on ID_STATO_EVENTO maps
                // states 1, 2, 3 and 9 to them. Any other state gives NULL.
                sets.Add(ReadOne(conn, EventoMainSql(s), new
                {
                    ID = recordId,
                    IMMESSO = "Immesso",
                    IN_ANALISI = "In analisi",
                    IN_ATTUAZIONE = "In attuazione",
                    CHIUSO = "Chiuso",
                }));
                // eventi: true leaves the NOTE_F column out of the reference row.
                sets.Add(ReadOne(conn, ReferenceSql(eventi: true, s), RefParams(recordId, u)));
                sets.Add(cdata);
                break;
            }

            // Progetto order: empty set, main row, own CData, customer/article row, customer
            // CData, article CData, reference row.
            case Progetti:
            {
                // The empty set at the head of the Progetto list puts the main row in second
                // place.
                sets.Add(ModelloTagDataset.Empty);
                // Kept in a local because its ID_CONTO and ID_ARTICOLO columns pick the customer
                // and article whose CData is loaded below.
                var main = ReadOne(conn, ProgettoMainSql(s), new { ID = recordId });
                sets.Add(main);
                sets.Add(cdata);
                // The Progetto's customer and article, then the CData of each, before the
                // reference set.
                var readCli = access.CanRead(Clifor);
                // Read rights are checked per module. A missing right blanks that half of the next
                // query and skips the matching CData.
                var readArt = access.CanRead(Articoli);
                // CAN_CLIFOR and CAN_ARTICOLI are 1 or 0 and sit inside the join conditions.
                // Without the right, the customer or article columns come back NULL, but the row
                // itself is still returned.
                sets.Add(ReadOne(conn, ProgettoCliArtSql(s), Merge(new { ID = recordId, CAN_CLIFOR = readCli ? 1 : 0, CAN_ARTICOLI = readArt ? 1 : 0 }, Labels)));
                // IntOf gives null when the Progetto has no customer or article, or when the main
                // query found no row.
                var idConto = IntOf(main, "ID_CONTO");
                var idArt = IntOf(main, "ID_ARTICOLO");
                // Customer CData is loaded only with read rights and a positive account id. Its
                // columns get the _C suffix and are not pinned to the record type. In every other
                // case an empty set keeps the position.
                sets.Add(readCli && idConto is > 0 ? RefCdata(conn, Clifor, idConto.Value, userId, access.HasDatiP(Clifor), "_C", filterTipo: false) : ModelloTagDataset.Empty);
                // Same rule for the article: read rights and a positive id are required, the
                // suffix is _A, and an empty set fills the slot otherwise.
                sets.Add(readArt && idArt is > 0 ? RefCdata(conn, Articoli, idArt.Value, userId, access.HasDatiP(Articoli), "_A", filterTipo: false) : ModelloTagDataset.Empty);
                sets.Add(ReadOne(conn, ReferenceSql(eventi: false, s), RefParams(recordId, u)));
                break;
            }

            // Other modules: main row, own CData, reference row. The `_` arm covers
            // AltreAnagrafiche, the only supported kord left after the check at the top; its query
            // also takes the user id for CAN_MODIFY.
            default:
            {
                // Articoli/Clifor/Funzioni/Personale/Cespiti.
                sets.Add(kord switch
                {
                    Clifor => ReadOne(conn, CliforMainSql(s), new { ID = recordId }),
                    Personale => ReadOne(conn, PersonaleMainSql(s), new { ID = recordId }),
                    Funzioni => ReadOne(conn, FunzioneMainSql, new { ID = recordId }),
                    Articoli => ReadOne(conn, ArticoloMainSql(s), Merge(new { ID = recordId }, Labels)),
                    _ => ReadOne(conn, CespiteMainSql(s), new { ID = recordId, ID_UTENTE = userId }),
                });
                sets.Add(cdata);
                sets.Add(ReadOne(conn, ReferenceSql(eventi: false, s), RefParams(recordId, u)));
                break;
            }
        }

        // The CData of each selected reference in C/F/D/I/P/A/E order, then the references text.
        foreach (var select in new[]
        {
            (Clifor, "_DP_C"), (Funzioni, "_DP_F"), (Personale, "_DP_D"),
            (AltreAnagrafiche, "_DP_I"), (Progetti, "_DP_P"), (Articoli, "_DP_A"),
            (Eventi, "_DP_E"),
        })
        {
            // Each module's selected reference gets its CData with _DP_ plus that module's letter,
            // pinned to the referenced record's type. When the id for a module is zero or
            // negative, RefCdata returns an empty set, so all seven slots are present.
            sets.Add(RefCdata(conn, select.Item1, u.IdFor(select.Item1), userId, access.HasDatiP(select.Item1), select.Item2, filterTipo: true));
        }

        // The summary of references and linked Eventi always closes the list.
        sets.Add(RiferimentiDataset(conn, kord, recordId));
        return sets;
    }

    // ---- SQL — one query per module ----

    private static object RefParams(int recordId, ModelloUniqueRef u) => new
    {
        ID_MODULE_REC_ID = recordId,
        ID_EVENTO = u.IdEvento,
        ID_CESPITE = u.IdCespite,
        ID_PROGETTO = u.IdProgetto,
        ID_ARTICOLO = u.IdArticolo,
        ID_CONTO_CLIENTE = u.IdConto,
        ID_CONTATTO_CLIENTE = u.IdContatto,
        ID_DIPENDENTE = u.IdDipendente,
        ID_FUNZIONE = u.IdFunzione,
        ID_CITTADINI = u.IdCittadini,
        IMMESSO = "Immesso",
        IN_ANALISI = "In analisi",
        IN_ATTUAZIONE = "In attuazione",
        CHIUSO = "Chiuso",
        ATTIVO = "Attivo",
        OBSOLETO = "Obsoleto",
        NON_DISPONIBILE = "Non disponibile",
        POTENZIALE = "Potenziale",
        AZIENDALE = "Aziendale",
        CONCORRENZA = "Concorrenza",
    };

    /// <summary>
    /// Status texts for the queries that turn stored codes into labels, passed in through Merge.
    /// The same texts also appear in RefParams and in the Evento main query's parameters, so a
    /// label change affects all three places.
    /// </summary>
    private static readonly object Labels = new
    {
        ATTIVO = "Attivo",
        OBSOLETO = "Obsoleto",
        NON_DISPONIBILE = "Non disponibile",
        POTENZIALE = "Potenziale",
        AZIENDALE = "Aziendale",
        CONCORRENZA = "Concorrenza",
        IMMESSO = "Immesso",
        IN_ANALISI = "In analisi",
        IN_ATTUAZIONE = "In attuazione",
        CHIUSO = "Chiuso",
    };

    // Main record of a Funzione.
    internal const string FunzioneMainSql = """

        SELECT DISTINCT MF.ID_FUNZIONE AS ID_FUNZIONE, MF.COD_FUNZIONE AS COD_FUNZIONE,
          MF.DESCR_FUNZIONE AS DESCR_FUNZIONE, MF.NOTE AS NOTE
        FROM MSQ_FUNZIONI MF
        WHERE MF.ID_FUNZIONE = @ID
        """;

    // Main record of a Clifor.
    internal static string CliforMainSql(ModelloNoteSchema s) => $"""

        SELECT GA.ID_CONTO, GA.COD_CONTO, GA.ID_TIPO_CONTO, GTC.ID_TIPO_CONTO AS MAIN_TYPE, GA.STATO_CONTO, GA.DATA_CHIUSURA,
          GA.RAGIONE_SOCIALE, GA.INDIRIZZO, GA.CAP, GA.COMUNE, GA.TELEFONO, GA.FAX, GA.TELEX, GA.CELLULARE, GA.E_MAIL, GA.INTERNET,
          {ModelloNoteSql.Note("GA", s.Clifor)} AS NOTE, GA.TIPO_PERSONA, GA.PARTITA_IVA, GA.CODICE_FISCALE, GA.COD_PROVINCIA, GA.COD_STATO, GA.CONTATTO_PRINCIPALE,
          GTC.DESCR_TIPO_CONTO, TS.DESCR_STATO,
          dbo.sf_ComponiIndirizzo(GA.CAP, GA.COMUNE, GA.COD_PROVINCIA, '', 0, 0) AS COMUNE_COMPLETO,
          GA.PROF_ID, PC.DESCRIPTION AS PROF_COMPANY, GA.IS_MAIN_COMPANY AS IS_MAIN_COMPANY, GA.PARENT_PROF_ID AS PARENT_PROF_ID,
          GA.PROF_PRINT_LOGO_EXT, GA.NOTE_TXT, PC.ATTIVO AS ATTIVO,
          TP.DESCR_PROVINCIA AS DESCR_PROVINCIA, GTC.DESCR_TIPO_CONTO AS DESCR_TIPO_CONTO_NEW, {ModelloNoteSql.Note("GA", s.Clifor)} AS NOTE_COMPLETE
        FROM GCF_ANAGRAFICA GA
          LEFT OUTER JOIN PRO_CUSTOMERS PC ON PC.PROF_ID = GA.PROF_ID
          INNER JOIN GCF_TIPI_CONTO GTC ON GTC.ID_TIPI_CLIFOR = GA.ID_TIPO_CONTO
          LEFT OUTER JOIN TAB_STATI TS ON TS.COD_STATO = GA.COD_STATO
          LEFT OUTER JOIN TAB_PROVINCE TP ON TP.COD_PROVINCIA = GA.COD_PROVINCIA
        WHERE GA.ID_CONTO = @ID
        """;

    // Main record of a Personale.
    internal static string PersonaleMainSql(ModelloNoteSchema s) => $"""

        SELECT PA.ID_DIPENDENTE, PA.ID_TIPO_ANAGR, PTA.DESCR_TIPO_ANAGR, PA.NRO_MATRICOLA, PA.STATO, PA.COGNOME, PA.NOME, PA.INDIRIZZO,
          PA.CAP, PA.COMUNE, PA.COD_PROVINCIA, PA.COD_STATO, TS.DESCR_STATO AS DESCR_NAZIONE, PA.COD_PROVINCIA_NASCITA, PA.COD_STATO_NASCITA,
          TS2.DESCR_STATO AS DESCR_STATO_NASCITA, PA.TELEFONO, PA.CELLULARE, PA.E_MAIL, PA.EMAIL_SECONDARIA, PA.ID_UTENTE, PA.DATA_NASCITA,
          PA.LUOGO_NASCITA, PA.SESSO, PA.STATO_CIVILE, TTS.DESCR_TITOLO_DI_STUDIO, PA.CODICE_FISCALE, PA.ID_TIPO_RAPPORTO,
          PTR.DESCR_TIPO_RAPPORTO, PA.PART_TIME, PA.DATA_ASSUNZIONE, PA.DATA_CESSAZIONE, PA.DATA_SCADENZA_PROVA, PA.COSTO_ORARIO,
          PA.ADDEBITO_ORARIO, PA.NOTE_TXT, {ModelloNoteSql.Note("PA", s.Personale)} AS NOTE, NU.DESCR_UTENTE, PA.PROF_ID, NR.DESCR_REPARTO,
          PA.ID_TITOLO_DI_STUDIO, PA.TELEFONO_AZ, PA.CELLULARE_AZ,
          TP.DESCR_PROVINCIA AS DESCR_PROVINCIA, TPN.DESCR_PROVINCIA AS DESCR_PROVINCIA_NASCITA,
          ISNULL(PA.COGNOME, '') + ' ' + ISNULL(PA.NOME, '') AS NOME_COMPLETO,
          dbo.sf_ComponiIndirizzo(PA.CAP, PA.COMUNE, PA.COD_PROVINCIA, '', 0, 0) AS COMUNE_COMPLETO,
          {ModelloNoteSql.Note("PA", s.Personale)} AS NOTE_COMPLETE,
          CASE PA.STATO WHEN 1 THEN 'Attivo' WHEN 2 THEN 'Licenz/chiuso' WHEN 3 THEN 'Potenziale' ELSE '' END AS DESCR_STATO,
          CASE PA.SESSO WHEN 'M' THEN 'Maschio' WHEN 'F' THEN 'Femmina' ELSE '' END AS DESCR_SESSO,
          CASE PA.STATO_CIVILE WHEN 1 THEN 'Celibe' WHEN 2 THEN 'Coniugato' WHEN 3 THEN 'Vedovo'
               WHEN 4 THEN 'Separato/a legalmente' WHEN 5 THEN 'Divorziato' WHEN 6 THEN 'Deceduto' ELSE '' END AS DESCR_STATO_CIVILE
        FROM PER_ANAGRAFICA PA
          LEFT OUTER JOIN PER_TIPI_RAPPORTO PTR ON PTR.ID_TIPO_RAPPORTO = PA.ID_TIPO_RAPPORTO
          LEFT OUTER JOIN PER_TIPI_ANAGR PTA ON PTA.ID_TIPO_ANAGR = PA.ID_TIPO_ANAGR
          LEFT OUTER JOIN TAB_STATI TS ON TS.COD_STATO = PA.COD_STATO
          LEFT OUTER JOIN TAB_STATI TS2 ON TS2.COD_STATO = PA.COD_STATO_NASCITA
          LEFT OUTER JOIN NGT_UTENTI NU ON NU.ID_UTENTE = PA.ID_UTENTE
          LEFT OUTER JOIN NGT_REPARTI NR ON NR.ID_REPARTO = NU.ID_REPARTO
          LEFT OUTER JOIN TAB_TITOLI_DI_STUDIO TTS ON TTS.ID_TITOLO_DI_STUDIO = PA.ID_TITOLO_DI_STUDIO
          LEFT OUTER JOIN TAB_PROVINCE TP ON TP.COD_PROVINCIA = PA.COD_PROVINCIA
          LEFT OUTER JOIN TAB_PROVINCE TPN ON TPN.COD_PROVINCIA = PA.COD_PROVINCIA_NASCITA
        WHERE PA.ID_DIPENDENTE = @ID
        """;

    // Main record of an Articolo.
    internal static string ArticoloMainSql(ModelloNoteSchema s) => $"""

        SELECT DISTINCT
          AAA.ID_ARTICOLO AS ID_ARTICOLO, AAA.COD_ARTICOLO AS COD_ARTICOLO,
          CASE AAA.STATO WHEN 'A' THEN @ATTIVO WHEN 'O' THEN @OBSOLETO WHEN 'N' THEN @NON_DISPONIBILE WHEN 'P' THEN @POTENZIALE END AS DESCR_STATO_ARTICOLO,
          CASE AAA.INTERNAL_EXTERNAL WHEN 1 THEN @AZIENDALE WHEN 2 THEN @CONCORRENZA END AS AZIENDALE_CONCORRENZA,
          AAA.DESCR_ARTICOLO AS DESCR_ARTICOLO, AAA.DATA_INS AS DATA_INS, AM.DESCRIZIONE AS DESCR_MARCHE,
          VGA.RAGIONE_SOCIALE AS DESCR_PRODUTTORE, ATA.DESCR_TIPO_ARTICOLO AS DESCR_TIPO_ARTICOLO,
          ACM.DESCR_CATEGORIA_MERCE AS DESCR_CATEGORIA_MERCE, AF.DESCRIZIONE AS DESCR_FAMIGLIA,
          AA1.COD_ARTICOLO + ' ' + AA1.DESCR_ARTICOLO AS DESCR_CORR_ART, {ModelloNoteSql.Note("AAA", s.Articoli)} AS NOTE
        FROM ART_ANAGRAFICA AAA
          LEFT OUTER JOIN GCF_ANAGRAFICA VGA ON AAA.ID_PRODUTTORE = VGA.ID_CONTO
          LEFT OUTER JOIN ART_ANAGRAFICA AA1 ON AAA.ID_CORRISPONDENTE_ART = AA1.ID_ARTICOLO
          LEFT OUTER JOIN ART_MARCHE AM ON AAA.ID_MARCHE = AM.ID_MARCHE
          LEFT OUTER JOIN ART_FAMIGLIE AF ON AAA.ID_FAMIGLIE = AF.ID_FAMIGLIE
          LEFT OUTER JOIN ART_TIPI_ARTICOLO ATA ON ATA.ID_TIPO_ARTICOLO = AAA.ID_TIPO_ARTICOLO
          LEFT OUTER JOIN ART_CATEGORIE_MERCE ACM ON ACM.ID_CATEGORIA_MERCE = AAA.ID_CATEGORIA_MERCE
        WHERE AAA.ID_ARTICOLO = @ID
        """;

    // Main record of an Evento.
    internal static string EventoMainSql(ModelloNoteSchema s) => $"""

        SELECT DISTINCT
          ETE.ID_EVENTO AS NUMERO_EVENTO, ETE.NRO_EVENTO AS RIF_EVENTO, ETE.DATA_EVENTO AS DATA_EVENTO, ETE.DATA_CREAZIONE AS DATA_CREAZIONE,
          CASE ETE.ID_STATO_EVENTO WHEN 1 THEN @IMMESSO WHEN 2 THEN @IN_ANALISI WHEN 3 THEN @IN_ATTUAZIONE WHEN 9 THEN @CHIUSO END AS DESCR_STATO_EVENTO,
          EC.DESCR_CLASSE + ' ' + EC.DESCR_AMBITO + ' ' + EA.DESCR_AMBITO AS DESCR_CLASSE, NU2.DESCR_UTENTE AS DESCR_UTENTE_RESP,
          ETI.DESCR_TIPOLOGIA AS DESCR_TIPOLOGIA, PA1.NOME + ' ' + PA1.COGNOME AS DESCR_DIP_AVVIO, NU1.DESCR_UTENTE AS DESCR_UTENTE_INS,
          NU3.DESCR_UTENTE AS DESCR_UTENTE_CHIUS, ETE.DATA_CHIUSURA AS DATA_CHIUSURA, EGE.DESCR_GRAVITA AS DESCR_GRAVITA, ETE.LOTTO AS LOTTO,
          ETE.QTA_ARTICOLO AS QTA_ARTICOLO, {ModelloNoteSql.DescrEvento("ETE", s.Eventi)} AS DESCR_EVENTO, ETE.DESCR_TITOLO AS DESCR_TITOLO
        FROM EVA_TESTATA_EVENTO ETE
          INNER JOIN EVA_TIPOLOGIE_EVENTO ETI ON ETI.ID_TIPOLOGIA = ETE.ID_TIPOLOGIA
          LEFT OUTER JOIN EVA_CLASSI_EVENTO EC ON EC.ID_CLASSE = ETE.ID_CLASSE
          LEFT OUTER JOIN EVA_AMBITI_EVENTO EA ON EA.ID_AMBITO = ETE.ID_AMBITO
          LEFT OUTER JOIN PER_ANAGRAFICA PA1 ON PA1.ID_DIPENDENTE = ETE.ID_DIP_AVVIO
          LEFT OUTER JOIN NGT_UTENTI NU1 ON NU1.ID_UTENTE = ETE.ID_UTENTE_INS
          LEFT OUTER JOIN NGT_UTENTI NU2 ON NU2.ID_UTENTE = ETE.ID_UTENTE_RESP
          LEFT OUTER JOIN NGT_UTENTI NU3 ON NU3.ID_UTENTE = ETE.ID_UTENTE_CHIUS
          LEFT OUTER JOIN EVA_GRAVITA_EVENTO EGE ON EGE.ID_GRAVITA = ETE.ID_GRAVITA
        WHERE ETE.ID_EVENTO = @ID
        """;

    // Main record of a Progetto.
    internal static string ProgettoMainSql(ModelloNoteSchema s) => $"""

        SELECT PP.ID_PROGETTO, PP.ID_PROGETTO_PADRE, PP.ID_TIPO_PROGETTO, PP.ID_RESPONSABILE, PP.ID_RESPONSABILE AS ID_RESPONSABILE_ORIGINAL,
          PP.ID_CONTO, PP.ID_ARTICOLO, PP.COD_PROGETTO, PP.DESCR_PROGETTO, PP.DATA_INIZIO, PP.DATA_FINE, PP.ID_CARTELLA_DOC,
          ISNULL(PP.ID_TIPO_PRIORITA, 0) AS ID_TIPO_PRIORITA, PTPA.COD_DESCR_PRIORITA, PTPA.DESCR_PRIORITA, PP.DATA_INIZIO_PREV,
          PP.DATA_FINE_PREV, PP.CARTELLA_ESTERNA, dbo.sf_CreaPathCartella(PP.ID_CARTELLA_DOC) AS DESCR_CARTELLA, {ModelloNoteSql.Note("PP", s.Progetti)} AS NOTE, PP.NOTE_TXT,
          PP.PROGETTO_TIPO, PTP.DESCR_TIPO_PROGETTO, PTP.CLIENTE, PTP.ARTICOLO, PTP.VIS_REQUISITI, PTP.VIS_INTERFACCE, PTP.VIS_FASI,
          PTP.VIS_EVENTI, PTP.VIS_ATTIVITA, PTP.VIS_COSTI, PTP.VIS_DOCUMENTI, GCF.RAGIONE_SOCIALE AS DESCR_CLIENTE,
          AA.COD_ARTICOLO + ' ' + AA.DESCR_ARTICOLO AS DESCR_ARTICOLO, VUD.DESCR_UTENTE AS DESCR_RESPONSABILE, VUD.ID_DIPENDENTE, PP.PROF_ID,
          {ModelloNoteSql.Note("PP", s.Progetti)} AS NOTE_PROGETTO
        FROM PRG_PROGETTI PP
          INNER JOIN PRG_TIPI_PROGETTO PTP ON PTP.ID_TIPO_PROGETTO = PP.ID_TIPO_PROGETTO
          LEFT OUTER JOIN PRG_TIPI_PRIORITA PTPA ON PP.ID_TIPO_PRIORITA = PTPA.ID_TIPO_PRIORITA
          LEFT OUTER JOIN GCF_ANAGRAFICA GCF ON GCF.ID_CONTO = PP.ID_CONTO
          LEFT OUTER JOIN ART_ANAGRAFICA AA ON AA.ID_ARTICOLO = PP.ID_ARTICOLO
          LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_UTENTE = PP.ID_RESPONSABILE
        WHERE PP.ID_PROGETTO = @ID
        """;

    // The Progetto's own customer and article, each read only when the user may read its module.
    internal static string ProgettoCliArtSql(ModelloNoteSchema s) => $"""

        SELECT GA1.ID_CONTO AS ID_CONTO, GA1.COD_CONTO AS COD_CONTO, GTC1.DESCR_TIPO_CONTO AS DESCR_TIPO_CONTO, GSC1.DESCR_STATO_CONTO AS DESCR_STATO,
          GA1.DATA_CHIUSURA AS DATA_CHIUSURA, GA1.RAGIONE_SOCIALE AS DESCR_CONTO, GA1.RAGIONE_SOCIALE AS RAGIONE_SOCIALE, GA1.INDIRIZZO AS INDIRIZZO,
          GA1.CAP AS CAP, GA1.COMUNE AS COMUNE, GA1.TELEFONO AS TELEFONO, GA1.FAX AS FAX, GA1.TELEX AS TELEX, GA1.CELLULARE AS CELLULARE,
          GA1.E_MAIL AS E_MAIL, GA1.INTERNET AS INTERNET, GA1.TIPO_PERSONA AS TIPO_PERSONA, GA1.PARTITA_IVA AS PARTITA_IVA,
          GA1.CODICE_FISCALE AS CODICE_FISCALE, GA1.COD_PROVINCIA AS COD_PROVINCIA, GA1.CONTATTO_PRINCIPALE AS CONTATTO_PRINCIPALE,
          TP1.DESCR_PROVINCIA AS DESCR_PROVINCIA, GA1.COD_STATO AS COD_STATO, TS1.DESCR_STATO AS STATO, {ModelloNoteSql.Note("GA1", s.Clifor)} AS NOTE_CLIFOR,
          AAA.ID_ARTICOLO AS ID_ARTICOLO, AAA.COD_ARTICOLO AS COD_ARTICOLO,
          CASE AAA.STATO WHEN 'A' THEN @ATTIVO WHEN 'O' THEN @OBSOLETO WHEN 'N' THEN @NON_DISPONIBILE WHEN 'P' THEN @POTENZIALE END AS DESCR_STATO_ARTICOLO,
          CASE AAA.INTERNAL_EXTERNAL WHEN 1 THEN @AZIENDALE WHEN 2 THEN @CONCORRENZA END AS AZIENDALE_CONCORRENZA,
          AAA.DESCR_ARTICOLO AS DESCR_ARTICOLO, AAA.DATA_INS AS DATA_INS,
          AM.DESCRIZIONE AS DESCR_MARCHE, VGA.RAGIONE_SOCIALE AS DESCR_PRODUTTORE, ATA.DESCR_TIPO_ARTICOLO AS DESCR_TIPO_ARTICOLO,
          ACM.DESCR_CATEGORIA_MERCE AS DESCR_CATEGORIA_MERCE, AF.DESCRIZIONE AS DESCR_FAMIGLIA,
          AA1.COD_ARTICOLO + ' ' + AA1.DESCR_ARTICOLO AS DESCR_CORR_ART, {ModelloNoteSql.Note("AAA", s.Articoli)} AS NOTE,
          {ModelloNoteSql.Note("GA1", s.Clifor)} AS NOTE_COMPLETE
        FROM PRG_PROGETTI PP
          LEFT OUTER JOIN GCF_ANAGRAFICA GA1 ON (GA1.ID_CONTO = PP.ID_CONTO AND @CAN_CLIFOR = 1)
          LEFT OUTER JOIN GCF_TIPI_CONTO GTC1 ON (GTC1.ID_TIPI_CLIFOR = GA1.ID_TIPO_CONTO)
          LEFT OUTER JOIN GCF_STATI_CONTO GSC1 ON (GSC1.STATO_CONTO = GA1.STATO_CONTO)
          LEFT OUTER JOIN TAB_STATI TS1 ON (TS1.COD_STATO = GA1.COD_STATO)
          LEFT OUTER JOIN TAB_PROVINCE TP1 ON (TP1.COD_PROVINCIA = GA1.COD_PROVINCIA)
          LEFT OUTER JOIN ART_ANAGRAFICA AAA ON AAA.ID_ARTICOLO = PP.ID_ARTICOLO AND @CAN_ARTICOLI = 1
          LEFT OUTER JOIN GCF_ANAGRAFICA VGA ON AAA.ID_PRODUTTORE = VGA.ID_CONTO
          LEFT OUTER JOIN ART_ANAGRAFICA AA1 ON AAA.ID_CORRISPONDENTE_ART = AA1.ID_ARTICOLO
          LEFT OUTER JOIN ART_MARCHE AM ON AAA.ID_MARCHE = AM.ID_MARCHE
          LEFT OUTER JOIN ART_FAMIGLIE AF ON AAA.ID_FAMIGLIE = AF.ID_FAMIGLIE
          LEFT OUTER JOIN ART_TIPI_ARTICOLO ATA ON ATA.ID_TIPO_ARTICOLO = AAA.ID_TIPO_ARTICOLO
          LEFT OUTER JOIN ART_CATEGORIE_MERCE ACM ON ACM.ID_CATEGORIA_MERCE = AAA.ID_CATEGORIA_MERCE
        WHERE PP.ID_PROGETTO = @ID
        """;

    // Main record of a Cespite; CAN_MODIFY comes from the user's permission row (@ID_UTENTE).
    internal static string CespiteMainSql(ModelloNoteSchema s) => $"""

        SELECT DISTINCT
          CA.ID_CESPITE, CA.ID_CESPITE_PADRE, CA.COD_CESPITE, CA.DESCR_CESPITE, CA.IMMATERIALE, CA.DATA_ACQUISTO, CA.DATA_ENTRATA_FUNZIONE,
          CA.DATA_DISMISSIONE, CA.BENE_USATO, CA.ID_UBICAZIONE, CA.NRO_IDENTIFICAZIONE, CA.MARCA, CA.MODELLO, CA.MARCATURA_CE,
          CA.ANNO_COSTRUZIONE, CA.MATRICOLA_COSTRUTTORE, CA.COSTRUTTORE, CA.ID_CONTO_FORNITORE,
          CA.ID_TIPO_CESPITE, CTCS.ID_TIPO_CESPITE AS MAIN_TIPO,
          CA.ID_STATO_CESPITE, CA.ID_CONTO_PROPRIETA, CA.ID_RESPONSABILE, CA.DATA_SCAD_GARANZIA, {ModelloNoteSql.Note("CA", s.Cespiti)} AS NOTE, CA.CAMPO_MISURA, CA.CRITERI_ACC,
          CA.RISOLUZIONE, CA.ID_USO_STRUMENTO,
          VUD.DESCR_DIPENDENTE AS DESCR_RESPONSABILE, CTS.DESCR_STATO_CESPITE, GCF1.RAGIONE_SOCIALE AS PROPRIETARIO, GCF2.RAGIONE_SOCIALE AS FORNITORE,
          CTU.DESCR_UBICAZIONE AS DESCR_UBICAZIONE_STATIC, CA.TAGAPPSYNC,
          CA.ID_REFERENTE, CA.TAGAPPDOCSYNC, ISNULL(CP.M, 'N') AS CAN_MODIFY,
          NU.DESCR_UTENTE AS DESCR_REFERENTE, CA.PROF_ID, CA.ID_TEMPLATE, CA.ISLOCKED, CA.NOTE_TXT,
          CUS.DESCR_USO_STRUMENTO AS DESCR_USO_STRUMENTO, CTU.DESCR_UBICAZIONE AS DESCR_UBICAZIONE,
          CTCS.DESCR_TIPO_CESPITE AS DESCR_TIPO_CESPITE,
          CASE WHEN CA.ID_CESPITE_PADRE IS NULL AND CA.ISLOCKED = 'Y' THEN LTRIM(RTRIM(ISNULL(CTCS.DESCR_TIPO_CESPITE, ''))) + ' Container' ELSE '' END AS CESPITE,
          'Scheda ' + ISNULL(CTCS.DESCR_TIPO_CESPITE, '') AS DESCR_TIPO_CESPITE_CAP
        FROM CES_ANAGRAFICA CA
          INNER JOIN CES_TAB_STATI CTS ON CTS.ID_STATO_CESPITE = CA.ID_STATO_CESPITE
          LEFT OUTER JOIN CES_TIPI_CESPITE CTCS ON CA.ID_TIPO_CESPITE = CTCS.ID_TIPI_INFRSTR
          LEFT OUTER JOIN CES_TAB_UBICAZIONI CTU ON CTU.ID_UBICAZIONE = CA.ID_UBICAZIONE
          LEFT OUTER JOIN CES_PERMESSI CP ON CP.ID_CESPITE = CA.ID_CESPITE AND CP.ID_UTENTE = @ID_UTENTE
          LEFT OUTER JOIN CES_TAB_USO_STRUMENTI CUS ON CUS.ID_USO_STRUMENTO = CA.ID_USO_STRUMENTO
          LEFT OUTER JOIN GCF_ANAGRAFICA GCF1 ON GCF1.ID_CONTO = CA.ID_CONTO_PROPRIETA
          LEFT OUTER JOIN GCF_ANAGRAFICA GCF2 ON GCF2.ID_CONTO = CA.ID_CONTO_FORNITORE
          LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = CA.ID_RESPONSABILE
          LEFT OUTER JOIN NGT_UTENTI NU ON NU.ID_UTENTE = CA.ID_REFERENTE
        WHERE CA.ID_CESPITE = @ID
        """;

    // One row with the fields of every selected reference (Clifor + contact, Personale, Cespite,
    // Progetto, Articolo, Evento, Funzione), each column suffixed with its module letter.
    internal static string ReferenceSql(bool eventi, ModelloNoteSchema s)
    {
        // NOTE_F only outside the Evento module.
        var f0Note = eventi ? "" : ", MF.NOTE AS NOTE_F";

        // The one-row derived table D anchors every LEFT OUTER JOIN, so the query returns a row
        // even when nothing is selected; a kind with no reference simply has NULL columns. Each
        // kind's id parameter drives its own join, so @ID_ARTICOLO 0 matches no article and leaves
        // every _A column NULL. Hidden Eventi are kept out by the join condition and also show as
        // NULL. PP and PPP both follow @ID_PROGETTO; PP feeds only the folder path.
        return $"""

        SELECT DISTINCT
          GA1.ID_CONTO AS ID_CONTO_C, GA1.COD_CONTO AS COD_CONTO_C, GTC1.DESCR_TIPO_CONTO AS DESCR_TIPO_CONTO_C,
          GSC1.DESCR_STATO_CONTO AS DESCR_STATO_C, GA1.DATA_CHIUSURA AS DATA_CHIUSURA_C, GA1.RAGIONE_SOCIALE AS RAGIONE_SOCIALE_C,
          GA1.INDIRIZZO AS INDIRIZZO_C, GA1.CAP AS CAP_C, GA1.COMUNE AS COMUNE_C, GA1.TELEFONO AS TELEFONO_C, GA1.FAX AS FAX_C,
          GA1.TELEX AS TELEX_C, GA1.CELLULARE AS CELLULARE_C, GA1.E_MAIL AS E_MAIL_C, GA1.INTERNET AS INTERNET_C,
          GA1.TIPO_PERSONA AS TIPO_PERSONA_C, GA1.PARTITA_IVA AS PARTITA_IVA_C, GA1.CODICE_FISCALE AS CODICE_FISCALE_C,
          GA1.COD_PROVINCIA AS COD_PROVINCIA_C, GA1.CONTATTO_PRINCIPALE AS CONTATTO_PRINCIPALE_C, TP1.DESCR_PROVINCIA AS DESCR_PROVINCIA_C,
          GA1.COD_STATO AS COD_STATO_C, TS1.DESCR_STATO AS STATO_C, GC1.COGNOME AS COGNOME_C, GC1.NOME AS NOME_C,
          dbo.sf_ComponiIndirizzo(GA1.CAP, GA1.COMUNE, GA1.COD_PROVINCIA, '', 0, 0) AS COMUNE_COMPLETO_C,
          PA.ID_DIPENDENTE AS ID_DIPENDENTE_D, PTA.DESCR_TIPO_ANAGR AS DESCR_TIPO_ANAGR_D, PA.NRO_MATRICOLA AS NRO_MATRICOLA_D,
          PA.STATO AS DESCR_STATO_D, PA.COGNOME AS COGNOME_D, PA.NOME AS NOME_D, PA.COGNOME + ' ' + PA.NOME AS NOME_COMPLETO_D,
          PA.INDIRIZZO AS INDIRIZZO_D, PA.CAP AS CAP_D, PA.COMUNE AS COMUNE_D, PA.COD_PROVINCIA AS COD_PROVINCIA_D,
          PA.TELEFONO AS TELEFONO_D, PA.CELLULARE AS CELLULARE_D, PA.E_MAIL AS E_MAIL_D, PA.DATA_NASCITA AS DATA_NASCITA_D,
          PA.LUOGO_NASCITA AS LUOGO_NASCITA_D, PA.SESSO AS SESSO_D, PA.CODICE_FISCALE AS CODICE_FISCALE_D,
          PA.ID_TIPO_RAPPORTO AS ID_TIPO_RAPPORTO_D, PA.PART_TIME AS PART_TIME_D, PA.DATA_ASSUNZIONE AS DATA_ASSUNZIONE_D,
          PA.DATA_CESSAZIONE AS DATA_CESSAZIONE_D, PA.DATA_SCADENZA_PROVA AS DATA_SCADENZA_PROVA_D,
          PTR.DESCR_TIPO_RAPPORTO AS DESCR_TIPO_RAPPORTO_D, TP.DESCR_PROVINCIA AS DESCR_PROVINCIA_D, TS.DESCR_STATO AS STATO_D,
          TS3.DESCR_STATO AS STATO_NASCITA_D,
          dbo.sf_ComponiIndirizzo(PA.CAP, PA.COMUNE, PA.COD_PROVINCIA, '', 0, 0) AS COMUNE_COMPLETO_D,
          CSA.ID_CESPITE AS ID_CESPITE_I, CSA.COD_CESPITE AS COD_CESPITE_I, CSA.DESCR_CESPITE AS DESCR_CESPITE_I,
          CTC.DESCR_TIPO_CESPITE AS DESCR_TIPO_CESPITE_I, CTS.DESCR_STATO_CESPITE AS DESCR_STATO_CESPITE_I,
          NU.DESCR_UTENTE AS DESCR_REFERENTE_I, VUD.DESCR_DIPENDENTE AS DESCR_RESPONSABILE_I, GCF1.RAGIONE_SOCIALE AS PROPRIETARIO_I,
          CTU.DESCR_UBICAZIONE AS DESCR_UBIZACIONE_I, GCF2.RAGIONE_SOCIALE AS FORNITORE_I, CSA.DATA_ACQUISTO AS DATA_ACQUISTO_I,
          CSA.DATA_ENTRATA_FUNZIONE AS DATA_ENTRATA_FUNZIONE_I, CSA.DATA_SCAD_GARANZIA AS DATA_SCAD_GARANZIA_I,
          CSA.DATA_DISMISSIONE AS DATA_DISMISSIONE_I, {ModelloNoteSql.Note("CSA", s.Cespiti)} AS NOTE_I,
          PPP.ID_PROGETTO AS ID_PROGETTO_P, PPP.COD_PROGETTO AS COD_PROGETTO_P, PPP.DESCR_PROGETTO AS DESCR_PROGETTO_P,
          PTPA.COD_DESCR_PRIORITA AS COD_DESCR_PRIORITA_P, PTPA.DESCR_PRIORITA AS DESCR_PRIORITA_P,
          VUD1.DESCR_UTENTE AS DESCR_RESPONSABILE_P, PTP.DESCR_TIPO_PROGETTO AS DESCR_TIPO_PROGETTO_P,
          GCF.RAGIONE_SOCIALE AS DESCR_CLIENTE_P, AAP.COD_ARTICOLO + ' ' + AAP.DESCR_ARTICOLO AS DESCR_ARTICOLO_P,
          dbo.sf_CreaPathCartella(PP.ID_CARTELLA_DOC) AS DESCR_CARTELLA_P, {ModelloNoteSql.Note("PPP", s.Progetti)} AS NOTE_P,
          PPP.DATA_INIZIO_PREV AS DATA_INIZIO_PREV_P, PPP.DATA_FINE_PREV AS DATA_FINE_PREV_P, PPP.DATA_INIZIO AS DATA_INIZIO_P,
          PPP.DATA_FINE AS DATA_FINE_P,
          AAA.ID_ARTICOLO AS ID_ARTICOLO_A, AAA.COD_ARTICOLO AS COD_ARTICOLO_A,
          CASE AAA.STATO WHEN 'A' THEN @ATTIVO WHEN 'O' THEN @OBSOLETO WHEN 'N' THEN @NON_DISPONIBILE WHEN 'P' THEN @POTENZIALE END AS DESCR_STATO_ARTICOLO_A,
          CASE AAA.INTERNAL_EXTERNAL WHEN 1 THEN @AZIENDALE WHEN 2 THEN @CONCORRENZA END AS AZIENDALE_CONCORRENZA_A,
          AAA.DESCR_ARTICOLO AS DESCR_ARTICOLO_A, AAA.DATA_INS AS DATA_INS_A, AM.DESCRIZIONE AS DESCR_MARCHE_A,
          VGA.RAGIONE_SOCIALE AS DESCR_PRODUTTORE_A, ATA.DESCR_TIPO_ARTICOLO AS DESCR_TIPO_ARTICOLO_A,
          ACM.DESCR_CATEGORIA_MERCE AS DESCR_CATEGORIA_MERCE_A, AF.DESCRIZIONE AS DESCR_FAMIGLIA_A,
          AA1.COD_ARTICOLO + ' ' + AA1.DESCR_ARTICOLO AS DESCR_CORR_ART_A, {ModelloNoteSql.Note("AAA", s.Articoli)} AS NOTE_A,
          ETE.ID_EVENTO AS NUMERO_EVENTO_E, ETE.NRO_EVENTO AS RIF_EVENTO_E, ETE.DATA_EVENTO AS DATA_EVENTO_E,
          ETE.DATA_CREAZIONE AS DATA_CREAZIONE_E,
          CASE ETE.ID_STATO_EVENTO WHEN 1 THEN @IMMESSO WHEN 2 THEN @IN_ANALISI WHEN 3 THEN @IN_ATTUAZIONE WHEN 9 THEN @CHIUSO END AS DESCR_STATO_EVENTO_E,
          EC.DESCR_CLASSE + ' ' + EC.DESCR_AMBITO + ' ' + EA.DESCR_AMBITO AS DESCR_CLASSE_E, NU2.DESCR_UTENTE AS DESCR_UTENTE_RESP_E,
          ETI.DESCR_TIPOLOGIA AS DESCR_TIPOLOGIA_E, PA1.NOME + ' ' + PA1.COGNOME AS DESCR_DIP_AVVIO_E, NU1.DESCR_UTENTE AS DESCR_UTENTE_INS_E,
          NU3.DESCR_UTENTE AS DESCR_UTENTE_CHIUS_E, ETE.DATA_CHIUSURA AS DATA_CHIUSURA_E, EGE.DESCR_GRAVITA AS DESCR_GRAVITA_E,
          ETE.LOTTO AS LOTTO_E, ETE.QTA_ARTICOLO AS QTA_ARTICOLO_E,
          {ModelloNoteSql.DescrEvento("ETE", s.Eventi)} AS DESCR_EVENTO_E, ETE.DESCR_TITOLO AS DESCR_TITOLO_E,
          MF.ID_FUNZIONE AS ID_FUNZIONE_F, MF.COD_FUNZIONE AS COD_FUNZIONE_F, MF.DESCR_FUNZIONE AS DESCR_FUNZIONE_F{f0Note}
        FROM (SELECT 1 AS X) D
          LEFT OUTER JOIN GCF_ANAGRAFICA GA1 ON (GA1.ID_CONTO = @ID_CONTO_CLIENTE)
          LEFT OUTER JOIN GCF_TIPI_CONTO GTC1 ON (GTC1.ID_TIPI_CLIFOR = GA1.ID_TIPO_CONTO)
          LEFT OUTER JOIN GCF_STATI_CONTO GSC1 ON (GSC1.STATO_CONTO = GA1.STATO_CONTO)
          LEFT OUTER JOIN TAB_STATI TS1 ON (TS1.COD_STATO = GA1.COD_STATO)
          LEFT OUTER JOIN TAB_PROVINCE TP1 ON (TP1.COD_PROVINCIA = GA1.COD_PROVINCIA)
          LEFT OUTER JOIN GCF_CONTATTI GC1 ON (@ID_CONTATTO_CLIENTE = GC1.ID_CONTATTO)
          LEFT OUTER JOIN EVA_TESTATA_EVENTO ETE ON (ETE.ID_EVENTO = @ID_EVENTO AND {Syrilio.Evento.Domain.HiddenClass.RowVisible("ETE")})
          LEFT OUTER JOIN EVA_TIPOLOGIE_EVENTO ETI ON ETI.ID_TIPOLOGIA = ETE.ID_TIPOLOGIA
          LEFT OUTER JOIN EVA_CLASSI_EVENTO EC ON EC.ID_CLASSE = ETE.ID_CLASSE
          LEFT OUTER JOIN EVA_AMBITI_EVENTO EA ON EA.ID_AMBITO = ETE.ID_AMBITO
          LEFT OUTER JOIN PER_ANAGRAFICA PA1 ON PA1.ID_DIPENDENTE = ETE.ID_DIP_AVVIO
          LEFT OUTER JOIN NGT_UTENTI NU1 ON NU1.ID_UTENTE = ETE.ID_UTENTE_INS
          LEFT OUTER JOIN NGT_UTENTI NU2 ON NU2.ID_UTENTE = ETE.ID_UTENTE_RESP
          LEFT OUTER JOIN NGT_UTENTI NU3 ON NU3.ID_UTENTE = ETE.ID_UTENTE_CHIUS
          LEFT OUTER JOIN PRG_PROGETTI PP ON PP.ID_PROGETTO = @ID_PROGETTO
          LEFT OUTER JOIN EVA_GRAVITA_EVENTO EGE ON EGE.ID_GRAVITA = ETE.ID_GRAVITA
          LEFT OUTER JOIN PER_ANAGRAFICA PA ON (PA.ID_DIPENDENTE = @ID_DIPENDENTE)
          LEFT OUTER JOIN PER_TIPI_ANAGR PTA ON (PTA.ID_TIPO_ANAGR = PA.ID_TIPO_ANAGR)
          LEFT OUTER JOIN PER_TIPI_RAPPORTO PTR ON (PTR.ID_TIPO_RAPPORTO = PA.ID_TIPO_RAPPORTO)
          LEFT OUTER JOIN TAB_PROVINCE TP ON (TP.COD_PROVINCIA = PA.COD_PROVINCIA)
          LEFT OUTER JOIN TAB_STATI TS ON TS.COD_STATO = PA.COD_STATO
          LEFT OUTER JOIN TAB_STATI TS3 ON TS3.COD_STATO = PA.COD_STATO_NASCITA
          LEFT OUTER JOIN CES_ANAGRAFICA CSA ON (CSA.ID_CESPITE = @ID_CESPITE)
          LEFT OUTER JOIN CES_TAB_STATI CTS ON CTS.ID_STATO_CESPITE = CSA.ID_STATO_CESPITE
          LEFT OUTER JOIN CES_TAB_UBICAZIONI CTU ON CTU.ID_UBICAZIONE = CSA.ID_UBICAZIONE
          LEFT OUTER JOIN GCF_ANAGRAFICA GCF1 ON GCF1.ID_CONTO = CSA.ID_CONTO_PROPRIETA
          LEFT OUTER JOIN GCF_ANAGRAFICA GCF2 ON GCF2.ID_CONTO = CSA.ID_CONTO_FORNITORE
          LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = CSA.ID_RESPONSABILE
          LEFT OUTER JOIN NGT_UTENTI NU ON NU.ID_UTENTE = CSA.ID_REFERENTE
          LEFT OUTER JOIN CES_TIPI_CESPITE CTC ON CTC.ID_TIPI_INFRSTR = CSA.ID_TIPO_CESPITE
          LEFT OUTER JOIN PRG_PROGETTI PPP ON PPP.ID_PROGETTO = @ID_PROGETTO
          LEFT OUTER JOIN PRG_TIPI_PROGETTO PTP ON PTP.ID_TIPO_PROGETTO = PPP.ID_TIPO_PROGETTO
          LEFT OUTER JOIN PRG_TIPI_PRIORITA PTPA ON PPP.ID_TIPO_PRIORITA = PTPA.ID_TIPO_PRIORITA
          LEFT OUTER JOIN GCF_ANAGRAFICA GCF ON GCF.ID_CONTO = PPP.ID_CONTO
          LEFT OUTER JOIN ART_ANAGRAFICA AAP ON AAP.ID_ARTICOLO = PPP.ID_ARTICOLO
          LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUD1 ON VUD1.ID_UTENTE = PPP.ID_RESPONSABILE
          LEFT OUTER JOIN ART_ANAGRAFICA AAA ON AAA.ID_ARTICOLO = @ID_ARTICOLO
          LEFT OUTER JOIN GCF_ANAGRAFICA VGA ON AAA.ID_PRODUTTORE = VGA.ID_CONTO
          LEFT OUTER JOIN ART_ANAGRAFICA AA1 ON AAA.ID_CORRISPONDENTE_ART = AA1.ID_ARTICOLO
          LEFT OUTER JOIN ART_MARCHE AM ON AAA.ID_MARCHE = AM.ID_MARCHE
          LEFT OUTER JOIN ART_FAMIGLIE AF ON AAA.ID_FAMIGLIE = AF.ID_FAMIGLIE
          LEFT OUTER JOIN ART_TIPI_ARTICOLO ATA ON ATA.ID_TIPO_ARTICOLO = AAA.ID_TIPO_ARTICOLO
          LEFT OUTER JOIN ART_CATEGORIE_MERCE ACM ON ACM.ID_CATEGORIA_MERCE = AAA.ID_CATEGORIA_MERCE
          LEFT OUTER JOIN MSQ_FUNZIONI MF ON MF.ID_FUNZIONE = @ID_FUNZIONE
        """;
    }

    // CData values (name, text value) of one record of module @KORD_APP; model rows are skipped.
    // With filterTipo the sections are pinned to the record's type (CMT.ID_TIPO = @ID_TIPO).
    internal static string RefCdataSql(bool filterTipo)
    {
        // pinTipo and joinCmt are used together. With filterTipo, sections are joined to
        // CDATA_MODULE_TYPE and the WHERE keeps only rows whose ID_TIPO equals @ID_TIPO, so a
        // section with no type row drops out despite the outer join. Without filterTipo, every
        // active section of the module counts.
        var pinTipo = filterTipo ? "AND CMT.ID_TIPO = @ID_TIPO" : "";
        var joinCmt = filterTipo
            ? "LEFT OUTER JOIN CDATA_MODULE_TYPE CMT ON CS.ID_CDATA_SEC = CMT.ID_CDATA_SEC"
            : "";

        // Each field's text comes from the table for its CDATA_TYPE, read for @ID_MODULE_REC_ID,
        // with rows marked ISMODELLO = 'Y' skipped. Link types join CDATA_MODULE_VALUES to the
        // linked table. Dates use style 105. Float decimals are the character after the first ';'
        // in CMB_VALUE: 'x;3' gives 3, so 12.5 prints as 12.500, and with no ';' the default of 2
        // applies. A field with nothing stored gives NULL. Sections need a permission row for
        // @ID_UTENTE unless @IS_DATIP is 1.
        return $"""

        SELECT DISTINCT CF.CDATA_NAME AS Name,
          CASE
           WHEN CF.CDATA_TYPE = 1 THEN (SELECT CONVERT(VARCHAR(10), VALUE) FROM CDATA_INTEGER_VALUES WHERE ID_CDATA_FLD = CF.ID_CDATA_FLD AND ID_MODULE_REC_ID = @ID_MODULE_REC_ID AND (ISMODELLO IS NULL OR ISMODELLO <> 'Y'))
           WHEN CF.CDATA_TYPE IN (2, 16) THEN (SELECT LTRIM(STR(VALUE, 19, CAST(ISNULL(NULLIF(
                 SUBSTRING(CF.CMB_VALUE, ISNULL(NULLIF(CHARINDEX(';', CF.CMB_VALUE), 0), -1) + 1, 1), ''), 2) AS INT)))
               FROM CDATA_FLOAT_VALUES WHERE ID_CDATA_FLD = CF.ID_CDATA_FLD AND ID_MODULE_REC_ID = @ID_MODULE_REC_ID AND (ISMODELLO IS NULL OR ISMODELLO <> 'Y'))
           WHEN CF.CDATA_TYPE = 3 THEN (SELECT VALUE FROM CDATA_BOOLEAN_VALUES WHERE ID_CDATA_FLD = CF.ID_CDATA_FLD AND ID_MODULE_REC_ID = @ID_MODULE_REC_ID AND (ISMODELLO IS NULL OR ISMODELLO <> 'Y'))
           WHEN CF.CDATA_TYPE = 4 THEN (SELECT VALUE FROM CDATA_COMBO_VALUES WHERE ID_CDATA_FLD = CF.ID_CDATA_FLD AND ID_MODULE_REC_ID = @ID_MODULE_REC_ID AND (ISMODELLO IS NULL OR ISMODELLO <> 'Y'))
           WHEN CF.CDATA_TYPE = 5 THEN (SELECT VALUE FROM CDATA_TEXT_VALUES WHERE ID_CDATA_FLD = CF.ID_CDATA_FLD AND ID_MODULE_REC_ID = @ID_MODULE_REC_ID AND (ISMODELLO IS NULL OR ISMODELLO <> 'Y'))
           WHEN CF.CDATA_TYPE = 6 THEN (SELECT CAST(VALUE AS NVARCHAR(MAX)) FROM CDATA_MEMO_VALUES WHERE ID_CDATA_FLD = CF.ID_CDATA_FLD AND ID_MODULE_REC_ID = @ID_MODULE_REC_ID AND (ISMODELLO IS NULL OR ISMODELLO <> 'Y'))
           WHEN CF.CDATA_TYPE = 7 THEN (SELECT CONVERT(VARCHAR(10), VALUE, 105) FROM CDATA_DATE_VALUES WHERE ID_CDATA_FLD = CF.ID_CDATA_FLD AND ID_MODULE_REC_ID = @ID_MODULE_REC_ID AND (ISMODELLO IS NULL OR ISMODELLO <> 'Y'))
           WHEN CF.CDATA_TYPE = 8 THEN (SELECT ISNULL(COD_ARTICOLO, '') + ' ' + ISNULL(DESCR_ARTICOLO, '') FROM ART_ANAGRAFICA ART INNER JOIN CDATA_MODULE_VALUES CMV ON CMV.VALUE = ART.ID_ARTICOLO
               WHERE CMV.ID_CDATA_FLD = CF.ID_CDATA_FLD AND CMV.ID_MODULE_REC_ID = @ID_MODULE_REC_ID AND (CMV.ISMODELLO IS NULL OR CMV.ISMODELLO <> 'Y'))
           WHEN CF.CDATA_TYPE = 9 THEN (SELECT RAGIONE_SOCIALE FROM GCF_ANAGRAFICA GCF INNER JOIN CDATA_MODULE_VALUES CMV ON CMV.VALUE = GCF.ID_CONTO
               WHERE CMV.ID_CDATA_FLD = CF.ID_CDATA_FLD AND CMV.ID_MODULE_REC_ID = @ID_MODULE_REC_ID AND (CMV.ISMODELLO IS NULL OR CMV.ISMODELLO <> 'Y'))
           WHEN CF.CDATA_TYPE = 10 THEN (SELECT ISNULL(COGNOME, '') + ' ' + ISNULL(NOME, '') FROM GCF_CONTATTI GC INNER JOIN CDATA_MODULE_VALUES CMV ON CMV.VALUE = GC.ID_CONTATTO
               WHERE CMV.ID_CDATA_FLD = CF.ID_CDATA_FLD AND CMV.ID_MODULE_REC_ID = @ID_MODULE_REC_ID AND (CMV.ISMODELLO IS NULL OR CMV.ISMODELLO <> 'Y'))
           WHEN CF.CDATA_TYPE = 11 THEN (SELECT CONVERT(VARCHAR(10), ID_EVENTO) + ' - ' + ISNULL(NRO_EVENTO, '') + ' - ' + ISNULL(DESCR_TITOLO, '') FROM EVA_TESTATA_EVENTO ETE INNER JOIN CDATA_MODULE_VALUES CMV ON CMV.VALUE = ETE.ID_EVENTO
               WHERE CMV.ID_CDATA_FLD = CF.ID_CDATA_FLD AND CMV.ID_MODULE_REC_ID = @ID_MODULE_REC_ID AND (CMV.ISMODELLO IS NULL OR CMV.ISMODELLO <> 'Y')
                 AND {Syrilio.Evento.Domain.HiddenClass.RowVisible("ETE")})
           WHEN CF.CDATA_TYPE = 12 THEN (SELECT ISNULL(COD_CESPITE, '') + ' ' + ISNULL(DESCR_CESPITE, '') FROM CES_ANAGRAFICA CA INNER JOIN CDATA_MODULE_VALUES CMV ON CMV.VALUE = CA.ID_CESPITE
               WHERE CMV.ID_CDATA_FLD = CF.ID_CDATA_FLD AND CMV.ID_MODULE_REC_ID = @ID_MODULE_REC_ID AND (CMV.ISMODELLO IS NULL OR CMV.ISMODELLO <> 'Y'))
           WHEN CF.CDATA_TYPE = 13 THEN (SELECT ISNULL(DESCR_UTENTE, DESCR_DIPENDENTE) FROM V_UTENTI_DIPENDENTI PA INNER JOIN CDATA_MODULE_VALUES CMV ON CMV.VALUE = PA.ID_DIPENDENTE
               WHERE CMV.ID_CDATA_FLD = CF.ID_CDATA_FLD AND CMV.ID_MODULE_REC_ID = @ID_MODULE_REC_ID AND (CMV.ISMODELLO IS NULL OR CMV.ISMODELLO <> 'Y'))
           WHEN CF.CDATA_TYPE = 14 THEN (SELECT ISNULL(COD_PROGETTO, '') + ' - ' + ISNULL(DESCR_PROGETTO, '') FROM PRG_PROGETTI PP INNER JOIN CDATA_MODULE_VALUES CMV ON CMV.VALUE = PP.ID_PROGETTO
               WHERE CMV.ID_CDATA_FLD = CF.ID_CDATA_FLD AND CMV.ID_MODULE_REC_ID = @ID_MODULE_REC_ID AND (CMV.ISMODELLO IS NULL OR CMV.ISMODELLO <> 'Y'))
           WHEN CF.CDATA_TYPE = 15 THEN (SELECT DESCR_FUNZIONE FROM MSQ_FUNZIONI MF INNER JOIN CDATA_MODULE_VALUES CMV ON CMV.VALUE = MF.ID_FUNZIONE
               WHERE CMV.ID_CDATA_FLD = CF.ID_CDATA_FLD AND CMV.ID_MODULE_REC_ID = @ID_MODULE_REC_ID AND (CMV.ISMODELLO IS NULL OR CMV.ISMODELLO <> 'Y'))
          END AS Value
        FROM CDATA_SECTIONS CS
          INNER JOIN CDATA_FIELDS CF ON CF.ID_CDATA_SEC = CS.ID_CDATA_SEC
          {joinCmt}
        WHERE CS.KORD_APP = @KORD_APP {pinTipo}
          AND ((1 = @IS_DATIP) OR EXISTS (SELECT * FROM CDATA_SECTIONS_PERMESSI CSP
                                          WHERE CS.ID_CDATA_SEC = CSP.ID_CDATA_SEC AND CSP.ID_UTENTE = @ID_UTENTE))
          AND CF.ATTIVO = 'Y' AND CS.ATTIVO = 'Y'
        """;
    }
}
