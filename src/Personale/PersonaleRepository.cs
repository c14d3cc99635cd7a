namespace Syrilio.Personale;

using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Common.Visibility;
using Syrilio.Config;

/// <summary>Read-only access to the personnel registry (PER_ANAGRAFICA) and its lookups.</summary>
public sealed class PersonaleRepository
{
    /// <summary>
    /// Each method opens its own connection from this factory and disposes it on return, so the
    /// repository never holds a connection between calls.
    /// </summary>
    private readonly IDbConnectionFactory _db;

    /// <summary>List SQL: the table scans (ID_DIPENDENTE), with the type joined for the table's Tipo column,
    /// and the module-7 visibility condition appended. Aliased p.</summary>
    private static string ListSql(VisibilityContext ctx) => $@"
        SELECT p.ID_DIPENDENTE, p.NRO_MATRICOLA, p.COGNOME, p.NOME, p.ID_TIPO_ANAGR,
               t.DESCR_TIPO_ANAGR, p.COMUNE, p.COD_PROVINCIA, p.E_MAIL, p.STATO
        FROM PER_ANAGRAFICA p
        LEFT JOIN PER_TIPI_ANAGR t ON t.ID_TIPO_ANAGR = p.ID_TIPO_ANAGR
        WHERE 1 = 1{ModuleVisibility.AndWhere(7, "p", ctx)}
        ORDER BY p.COGNOME, p.NOME
        ";


    /// <summary>Detail SQL: the record joined to its type (and the type's visibility flags) and the lookup
    /// descriptions. <paramref name="noteHtmlCol"/> is the NOTE_HTML fragment — the real column when the
    /// schema has it, else NULL AS NOTE_HTML.
    ///
    /// HAS_COLLEGAMENTI is 'Y' when the record has reverse references (reference type KORD_APP=7, not a model),
    /// an active custom-data link of type 13 to it, or active Qapp data rows.</summary>
    private static string ByIdSql(string noteHtmlCol) => $@"
        SELECT p.ID_DIPENDENTE, p.ID_TIPO_ANAGR, p.NRO_MATRICOLA, p.STATO, p.COGNOME, p.NOME,
               p.CODICE_FISCALE, p.SESSO, p.STATO_CIVILE, p.DATA_NASCITA, p.LUOGO_NASCITA,
               p.COD_PROVINCIA_NASCITA, p.COD_STATO_NASCITA, p.INDIRIZZO, p.CAP, p.COMUNE,
               p.COD_PROVINCIA, p.COD_STATO, p.TELEFONO, p.CELLULARE, p.E_MAIL, p.EMAIL_SECONDARIA,
               p.TELEFONO_AZ, p.CELLULARE_AZ, p.ID_UTENTE, p.ID_TIPO_RAPPORTO, p.PART_TIME,
               p.DATA_ASSUNZIONE, p.DATA_SCADENZA_PROVA, p.DATA_CESSAZIONE, p.COSTO_ORARIO,
               p.ADDEBITO_ORARIO, p.ID_TITOLO_DI_STUDIO, p.EXT_CODE, {noteHtmlCol},
               t.DESCR_TIPO_ANAGR, t.SHOW_CUSTOMDATA, t.SHOW_REFERENCES, t.SHOW_CAREER,
               t.SHOW_PROMEMORIA, t.SHOW_DOCUMENTS, t.SHOW_SCOPE,
               tr.DESCR_TIPO_RAPPORTO, ts.DESCR_TITOLO_DI_STUDIO, n.DESCR_STATO AS DESCR_NAZIONE,
               rep.DESCR_REPARTO,
               -- Collegamenti tab is shown only when the record actually has reverse references (destination
               -- KORD_APP=7), faithful to the Delphi ShowLinkTab count gate (hide the tab when empty).
               CASE WHEN EXISTS (SELECT 1 FROM EVA_REFERENCES ER
                                 JOIN EVA_REFERENCE_TYPES ERT ON ERT.ID_EVA_REFERENCE_TYPES = ER.ID_EVA_REFERENCE_TYPES
                                 WHERE ER.ID_FOR_ALL = p.ID_DIPENDENTE AND ER.IS_MODELLO = 'N' AND ERT.KORD_APP = 7)
                    OR EXISTS (SELECT 1 FROM CDATA_MODULE_VALUES CMV  -- or a custom-data link to this personale (type 13)
                               JOIN CDATA_FIELDS CF ON CF.ID_CDATA_FLD = CMV.ID_CDATA_FLD
                               JOIN CDATA_SECTIONS CS ON CS.ID_CDATA_SEC = CF.ID_CDATA_SEC
                               WHERE CMV.VALUE = p.ID_DIPENDENTE AND CF.CDATA_TYPE = 13
                                 AND CS.ATTIVO = 'Y' AND CF.ATTIVO = 'Y' AND CMV.ISMODELLO = 'N')
                    -- or active Qapp data rows of this personale (the QApp sub-tab)
                    OR {QappDataLinks.Exists("p.ID_DIPENDENTE", 7)}
                    THEN 'Y' ELSE 'N' END AS HAS_COLLEGAMENTI
        FROM PER_ANAGRAFICA p
        LEFT JOIN PER_TIPI_ANAGR t ON t.ID_TIPO_ANAGR = p.ID_TIPO_ANAGR
        LEFT JOIN PER_TIPI_RAPPORTO tr ON tr.ID_TIPO_RAPPORTO = p.ID_TIPO_RAPPORTO
        LEFT JOIN TAB_TITOLI_DI_STUDIO ts ON ts.ID_TITOLO_DI_STUDIO = p.ID_TITOLO_DI_STUDIO
        LEFT JOIN TAB_STATI n ON n.COD_STATO = p.COD_STATO
        -- Reparto: through the linked user (PER.ID_UTENTE → NGT_UTENTI.ID_REPARTO → NGT_REPARTI), read-only.
        LEFT JOIN NGT_UTENTI u ON u.ID_UTENTE = p.ID_UTENTE
        LEFT JOIN NGT_REPARTI rep ON rep.ID_REPARTO = u.ID_REPARTO
        WHERE p.ID_DIPENDENTE = @id
        ";

    public PersonaleRepository(IDbConnectionFactory db) => _db = db;

    /// <summary>Personale anagrafica rows, the module-7 visibility appended.</summary>
    public List<Personale> FindAll(VisibilityContext ctx)
    {
        using var cx = _db.Create();
        // The WHERE fragment and ctx.Parameters() both come from the same ctx, so the visibility
        // condition and its bound values stay in step. Each Dapper row is read as a column-name
        // dictionary, so the SELECT aliases must match the names FromRow reads.
        return cx.Query(ListSql(ctx), ctx.Parameters()).Select(r => ((IDictionary<string, object>)r).AsDict()).Select(Personale.FromRow).ToList();
    }

    public PersonaleDetail? FindById(int id)
    {
        // The NOTE_HTML check runs on this same connection before the query, so the chosen
        // fragment matches the schema actually being queried.
        using var cx = _db.Create();
        // NOTE_HTML exists only on some schemas — absent is valid data, so emulate the column rather than
        // erroring. The column expression is a fixed internal fragment, never caller input.
        var noteHtmlCol = SchemaSql.OptionalSelect(SchemaColumns.Has(cx, "PER_ANAGRAFICA", "NOTE_HTML"), "p.NOTE_HTML", "NOTE_HTML", "nvarchar(max)");
        // Returns null when no PER_ANAGRAFICA row has this id. The LEFT JOINs keep the record when
        // its type, contract, qualification, country, user or department is missing, leaving those
        // descriptions null; only the first row is used.
        return cx.Query(ByIdSql(noteHtmlCol), new { id }).FirstOrDefault() is { } row
            ? PersonaleDetail.FromRow(((IDictionary<string, object>)row).AsDict()) : null;
    }

    /// <summary>The PER_TIPI_ANAGR types granted to the user (<c>ModuleVisibility.PersonaleTipoGrant</c>,
    /// bound 1|2 by pers1), type 0 excluded.</summary>
    public List<TipoAnagr> TipiAnagrAttivi(int idUtente, bool pers1)
    {
        using var cx = _db.Create();
        // pers1 is bound as the number 1 when true and 2 when false, never as a boolean. Type 0 is
        // filtered out even when it is granted.
        return cx.Query($@"
            SELECT ID_TIPO_ANAGR, DESCR_TIPO_ANAGR, STATO_ATTIVO, MATRICOLA, SHOW_CUSTOMDATA
            FROM PER_TIPI_ANAGR PTA
            WHERE {ModuleVisibility.PersonaleTipoGrant("PTA.ID_TIPO_ANAGR")}
              AND PTA.ID_TIPO_ANAGR <> 0
            ORDER BY DESCR_TIPO_ANAGR", new { pers1Personale = pers1 ? 1 : 2, idUtente }).Select(r => ((IDictionary<string, object>)r).AsDict()).Select(TipoAnagr.FromRow).ToList();
    }

    /// <summary>Lookup for create mode's ID_TIPO_RAPPORTO dropdown.</summary>
    public List<PersonaleLookup> TipiRapporto()
    {
        using var cx = _db.Create();
        // Ordered by description, so the dropdown is alphabetical.
        return cx.Query("SELECT ID_TIPO_RAPPORTO, DESCR_TIPO_RAPPORTO FROM PER_TIPI_RAPPORTO ORDER BY DESCR_TIPO_RAPPORTO")
            .Select(r => ((IDictionary<string, object>)r).AsDict())
            .Select(r => new PersonaleLookup(Cols.IntOr(r, "ID_TIPO_RAPPORTO"), Cols.Str(r, "DESCR_TIPO_RAPPORTO"))).ToList();
    }

    /// <summary>Lookup for create mode's ID_TITOLO_DI_STUDIO dropdown.</summary>
    public List<PersonaleLookup> TitoliStudio()
    {
        using var cx = _db.Create();
        // Ordered by SEQ rather than by description, so the dropdown keeps the configured
        // sequence.
        return cx.Query("SELECT ID_TITOLO_DI_STUDIO, DESCR_TITOLO_DI_STUDIO FROM TAB_TITOLI_DI_STUDIO ORDER BY SEQ")
            .Select(r => ((IDictionary<string, object>)r).AsDict())
            .Select(r => new PersonaleLookup(Cols.IntOr(r, "ID_TITOLO_DI_STUDIO"), Cols.Str(r, "DESCR_TITOLO_DI_STUDIO"))).ToList();
    }

    /// <summary>Lookup for create mode's ID_UTENTE dropdown (the linked ngt user, with its reparto).</summary>
    public List<UtenteLookup> Utenti()
    {
        using var cx = _db.Create();
        // The LEFT JOIN keeps users with no department; their DESCR_REPARTO is null.
        return cx.Query(@"SELECT u.ID_UTENTE, u.COD_UTENTE, u.DESCR_UTENTE, r.DESCR_REPARTO
              FROM NGT_UTENTI u
              LEFT JOIN NGT_REPARTI r ON r.ID_REPARTO = u.ID_REPARTO
              ORDER BY u.COD_UTENTE")
            .Select(r => ((IDictionary<string, object>)r).AsDict())
            .Select(r => new UtenteLookup(Cols.IntOr(r, "ID_UTENTE"), Cols.Str(r, "COD_UTENTE"), Cols.Str(r, "DESCR_UTENTE"), Cols.Str(r, "DESCR_REPARTO")))
            .ToList();
    }

    /// <summary>Every path-classification the Caratterizzazioni popup can offer (all PER_TIPI_CARATT rows).</summary>
    public List<CarattTipo> CaratterizzazioniTipi()
    {
        using var cx = _db.Create();
        // Ordering by GRUPPO first keeps the entries of each group next to each other in the
        // popup.
        return cx.Query("SELECT ID_TIPO_CARATT, DESCR_CARATT, GRUPPO FROM PER_TIPI_CARATT ORDER BY GRUPPO, DESCR_CARATT")
            .Select(r => ((IDictionary<string, object>)r).AsDict())
            .Select(r => new CarattTipo(Cols.IntOr(r, "ID_TIPO_CARATT"), Cols.Str(r, "DESCR_CARATT"), Cols.Str(r, "GRUPPO"))).ToList();
    }

    /// <summary>The existing path-classification markers of a record (PER_CARATTERIZZAZIONI).</summary>
    public List<Caratterizzazione> Caratterizzazioni(int idDip)
    {
        using var cx = _db.Create();
        // The inner JOIN drops markers whose type row no longer exists. A record with no markers
        // gives an empty list, not null.
        return cx.Query(@"SELECT PC.ID_CARATTERIZZAZIONE, PC.ID_TIPO_CARATT, PTC.DESCR_CARATT, PTC.GRUPPO
              FROM PER_CARATTERIZZAZIONI PC
              JOIN PER_TIPI_CARATT PTC ON PTC.ID_TIPO_CARATT = PC.ID_TIPO_CARATT
              WHERE PC.ID_DIPENDENTE = @idDip
              ORDER BY PTC.GRUPPO, PTC.DESCR_CARATT", new { idDip })
            .Select(r => ((IDictionary<string, object>)r).AsDict())
            .Select(r => new Caratterizzazione(Cols.IntOr(r, "ID_CARATTERIZZAZIONE"), Cols.IntOr(r, "ID_TIPO_CARATT"), Cols.Str(r, "DESCR_CARATT"), Cols.Str(r, "GRUPPO")))
            .ToList();
    }
}
