/*
 * Reads articoli from the database for the Articoli screens: the full list, one article's detail,
 * and the lookup lists that fill the form's dropdowns. Each public method opens its own connection
 * from the injected factory and runs one query through Dapper. It then turns each dynamic row into
 * a dictionary and maps it to a model or lookup record. The detail query is built on each call,
 * because its select list depends on whether the NOTE_HTML column exists in the connected
 * database. No state is kept between calls apart from the factory.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Articoli;

/// <summary>
/// Read-side Articoli adapter: list, detail and the form's lookups.
/// </summary>
public sealed class ArticoloRepository {
    /// <summary>
    /// Source of connections; each method creates its own and disposes it before returning.
    /// </summary>
    private readonly IDbConnectionFactory _db;

    public ArticoloRepository(IDbConnectionFactory db) => _db = db;

    /// <summary>
    /// The LEFT JOINs keep articles that have no tipo, categoria or marca; their description
    /// columns then come back null rather than the row being dropped. Rows sort by code, then by
    /// description.
    /// </summary>
    private const string List = @"
        SELECT a.ID_ARTICOLO, a.COD_ARTICOLO, a.DESCR_ARTICOLO, a.STATO,
               a.ID_TIPO_ARTICOLO, t.DESCR_TIPO_ARTICOLO,
               a.ID_CATEGORIA_MERCE, cm.DESCR_CATEGORIA_MERCE,
               m.DESCRIZIONE AS DESCR_MARCHE, a.COD_UM_GESTIONE, a.PZZO_VENDITA
        FROM ART_ANAGRAFICA a
        LEFT JOIN ART_TIPI_ARTICOLO t ON t.ID_TIPO_ARTICOLO = a.ID_TIPO_ARTICOLO
        LEFT JOIN ART_CATEGORIE_MERCE cm ON cm.ID_CATEGORIA_MERCE = a.ID_CATEGORIA_MERCE
        LEFT JOIN ART_MARCHE m ON m.ID_MARCHE = a.ID_MARCHE
        ORDER BY a.COD_ARTICOLO, a.DESCR_ARTICOLO";

    /// <summary>Detail row with the tab-visibility flags of the tipo + the Collegamenti sub-tab gate
    /// ("hide when empty" like Delphi ShowLinkTab/IntLinkTabCount). NOTE_HTML is optional (some installs lack it).</summary>
    private static string ByIdSql(string noteHtmlCol) => $@"
        SELECT a.ID_ARTICOLO, a.COD_ARTICOLO, a.DESCR_ARTICOLO, a.EXT_CODE, a.STATO, a.INTERNAL_EXTERNAL,
               a.ID_MARCHE, a.ID_PRODUTTORE, a.ID_TIPO_ARTICOLO, a.ID_CATEGORIA_MERCE, a.ID_FAMIGLIE,
               a.ID_CORRISPONDENTE_ART, a.ART_ACQUISTO, a.ART_VENDITA,
               a.COD_UM_GESTIONE, a.COD_UM_ACQUISTO, a.COD_UM_VENDITA,
               a.PESO_GESTIONE, a.PESO_ACQUISTO, a.PESO_VENDITA,
               a.LUNGHEZZA_GEST, a.ALTEZZA_GEST, a.LARGHEZZA_GEST,
               a.PZZO_ACQUISTO, a.PZZO_VENDITA, a.DATA_INS, {noteHtmlCol},
               t.DESCR_TIPO_ARTICOLO, t.SHOW_CUSTOMDATA, t.SHOW_REFERENCES, t.SHOW_PROMEMORIA,
               t.SHOW_DOCUMENTI, t.SHOW_CORRELAZIONI, t.SHOW_DATITECNICI, t.SHOW_IMMAGINE,
               cm.DESCR_CATEGORIA_MERCE, m.DESCRIZIONE AS DESCR_MARCHE, fa.DESCRIZIONE AS DESCR_FAMIGLIE,
               ug.DESCR_UM AS DESCR_UM_GEST, ua.DESCR_UM AS DESCR_UM_ACQ, uv.DESCR_UM AS DESCR_UM_VEN,
               prod.RAGIONE_SOCIALE AS DESCR_PRODUTTORE,
               LTRIM(RTRIM(ISNULL(corr.COD_ARTICOLO,'') + ' ' + ISNULL(corr.DESCR_ARTICOLO,''))) AS DESCR_CORR_ART,
               -- Collegamenti tab shown only when the articolo has reverse references (destination KORD_APP=4),
               -- faithful to the Delphi ShowLinkTab count gate (hide the tab when empty).
               CASE WHEN EXISTS (SELECT 1 FROM EVA_REFERENCES ER
                                 JOIN EVA_REFERENCE_TYPES ERT ON ERT.ID_EVA_REFERENCE_TYPES = ER.ID_EVA_REFERENCE_TYPES
                                 WHERE ER.ID_FOR_ALL = a.ID_ARTICOLO AND ER.IS_MODELLO = 'N' AND ERT.KORD_APP = 4)
                    OR EXISTS (SELECT 1 FROM CDATA_MODULE_VALUES CMV  -- or a custom-data link to this articolo (type 8)
                               JOIN CDATA_FIELDS CF ON CF.ID_CDATA_FLD = CMV.ID_CDATA_FLD
                               JOIN CDATA_SECTIONS CS ON CS.ID_CDATA_SEC = CF.ID_CDATA_SEC
                               WHERE CMV.VALUE = a.ID_ARTICOLO AND CF.CDATA_TYPE = 8
                                 AND CS.ATTIVO = 'Y' AND CF.ATTIVO = 'Y' AND CMV.ISMODELLO = 'N')
                    -- or active Qapp data rows of this articolo (the QApp sub-tab)
                    OR {Syrilio.Common.QappDataLinks.Exists("a.ID_ARTICOLO", 4)}
                    THEN 'Y' ELSE 'N' END AS HAS_COLLEGAMENTI
        FROM ART_ANAGRAFICA a
        LEFT JOIN ART_TIPI_ARTICOLO t ON t.ID_TIPO_ARTICOLO = a.ID_TIPO_ARTICOLO
        LEFT JOIN ART_CATEGORIE_MERCE cm ON cm.ID_CATEGORIA_MERCE = a.ID_CATEGORIA_MERCE
        LEFT JOIN ART_MARCHE m ON m.ID_MARCHE = a.ID_MARCHE
        LEFT JOIN ART_FAMIGLIE fa ON fa.ID_FAMIGLIE = a.ID_FAMIGLIE
        LEFT JOIN ART_UM ug ON ug.COD_UM = a.COD_UM_GESTIONE
        LEFT JOIN ART_UM ua ON ua.COD_UM = a.COD_UM_ACQUISTO
        LEFT JOIN ART_UM uv ON uv.COD_UM = a.COD_UM_VENDITA
        LEFT JOIN GCF_ANAGRAFICA prod ON prod.ID_CONTO = a.ID_PRODUTTORE
        LEFT JOIN ART_ANAGRAFICA corr ON corr.ID_ARTICOLO = a.ID_CORRISPONDENTE_ART
        WHERE a.ID_ARTICOLO = @id";

    /// <summary>
    /// Returns every row of ART_ANAGRAFICA, with no filter on STATO.
    /// </summary>
    public List<Articolo> FindAll() {
        using var c = _db.Create();
        // Dapper's untyped Query yields rows that implement IDictionary<string, object>, which is
        // what makes this cast valid; each row is normalised by AsDict and then mapped by
        // Articolo.FromRow.
        return c.Query(List).Select(r => Articolo.FromRow(DapperExtensions.AsDict((IDictionary<string, object?>)r))).ToList();
    }

    public ArticoloDetail? FindById(int id) {
        using var c = _db.Create();
        // Checks the live schema for ART_ANAGRAFICA.NOTE_HTML and builds the select fragment that
        // ByIdSql splices in place of {noteHtmlCol}, so the same query text works with and without
        // that column; the check runs on the same connection, once per call.
        var noteHtml = SchemaSql.OptionalSelect(
            SchemaColumns.Has(c, "ART_ANAGRAFICA", "NOTE_HTML"), "a.NOTE_HTML", "NOTE_HTML", "nvarchar(max)");
        // The id is sent as the @id parameter. Besides the article columns, the row carries the
        // tipo's SHOW_* flags and HAS_COLLEGAMENTI. That flag is 'Y' as soon as any one of the
        // three EXISTS checks matches, for example a single non-model EVA_REFERENCES row whose
        // type has KORD_APP = 4.
        var r = c.Query(ByIdSql(noteHtml), new { id }).FirstOrDefault();
        // An unknown id gives no row, so FirstOrDefault returns null and the method returns null
        // instead of throwing.
        return r == null ? null : ArticoloDetail.FromRow(DapperExtensions.AsDict((IDictionary<string, object?>)r));
    }

    // ── write-support lookups (form dropdowns, Delphi ArtAnagrafica lkup data units) ──

    public List<ArticoloTipoLookup> Tipi() {
        using var c = _db.Create();
        // Unlike Marche and Famiglie, no active filter is applied: every tipo is listed, ordered
        // by description.
        return c.Query(@"SELECT ID_TIPO_ARTICOLO, DESCR_TIPO_ARTICOLO,
                     SHOW_CUSTOMDATA, SHOW_REFERENCES, SHOW_PROMEMORIA, SHOW_DOCUMENTI,
                     SHOW_CORRELAZIONI, SHOW_DATITECNICI, SHOW_IMMAGINE
              FROM ART_TIPI_ARTICOLO ORDER BY DESCR_TIPO_ARTICOLO")
            .Select(r => { var d = DapperExtensions.AsDict((IDictionary<string, object?>)r);
                // The SHOW_* columns are the same ones the detail query reads through the tipo
                // join, so the form gets each tipo's tab flags along with its id and description.
                return new ArticoloTipoLookup(Cols.IntOr(d, "ID_TIPO_ARTICOLO"),
                    Cols.Str(d, "DESCR_TIPO_ARTICOLO"),
                    Cols.IsY(d, "SHOW_CUSTOMDATA"), Cols.IsY(d, "SHOW_REFERENCES"),
                    Cols.IsY(d, "SHOW_PROMEMORIA"), Cols.IsY(d, "SHOW_DOCUMENTI"),
                    Cols.IsY(d, "SHOW_CORRELAZIONI"), Cols.IsY(d, "SHOW_DATITECNICI"),
                    Cols.IsY(d, "SHOW_IMMAGINE")); })
            .ToList();
    }

    /// <summary>Categorie merceologiche (id and description) for the form dropdown.</summary>
    public List<ArticoloLookup> CategorieMerce() {
        using var c = _db.Create();
        // All categories are listed, with no active filter, ordered by description.
        return c.Query(@"SELECT ID_CATEGORIA_MERCE, DESCR_CATEGORIA_MERCE FROM ART_CATEGORIE_MERCE ORDER BY DESCR_CATEGORIA_MERCE")
            .Select(r => { var d = DapperExtensions.AsDict((IDictionary<string, object?>)r);
                return new ArticoloLookup(Cols.IntOr(d, "ID_CATEGORIA_MERCE"), Cols.Str(d, "DESCR_CATEGORIA_MERCE")); })
            .ToList();
    }

    public List<ArticoloLookup> Marche() {
        using var c = _db.Create();
        // ISNULL maps a null ATTIVO to 'Y', so a brand is left out only when ATTIVO is exactly
        // 'N'; a null or any other value keeps it. SEQUENZA drives the order, with the description
        // breaking ties.
        return c.Query(@"SELECT ID_MARCHE, DESCRIZIONE FROM ART_MARCHE WHERE ISNULL(ATTIVO,'Y') <> 'N' ORDER BY SEQUENZA, DESCRIZIONE")
            .Select(r => { var d = DapperExtensions.AsDict((IDictionary<string, object?>)r);
                return new ArticoloLookup(Cols.IntOr(d, "ID_MARCHE"), Cols.Str(d, "DESCRIZIONE")); })
            .ToList();
    }

    public List<ArticoloLookup> Famiglie() {
        using var c = _db.Create();
        // Same active rule and ordering as Marche, applied to ART_FAMIGLIE.
        return c.Query(@"SELECT ID_FAMIGLIE, DESCRIZIONE FROM ART_FAMIGLIE WHERE ISNULL(ATTIVO,'Y') <> 'N' ORDER BY SEQUENZA, DESCRIZIONE")
            .Select(r => { var d = DapperExtensions.AsDict((IDictionary<string, object?>)r);
                return new ArticoloLookup(Cols.IntOr(d, "ID_FAMIGLIE"), Cols.Str(d, "DESCRIZIONE")); })
            .ToList();
    }

    public List<ArticoloUm> UnitaMisura() {
        using var c = _db.Create();
        // Units are ordered by code rather than description, and none are filtered out.
        return c.Query(@"SELECT COD_UM, DESCR_UM, NRO_DECIMALI FROM ART_UM ORDER BY COD_UM")
            .Select(r => { var d = DapperExtensions.AsDict((IDictionary<string, object?>)r);
                // A null COD_UM becomes an empty string so the unit's code is never null;
                // NRO_DECIMALI is read as an int through Cols.IntOr.
                return new ArticoloUm(Cols.Str(d, "COD_UM") ?? "", Cols.Str(d, "DESCR_UM"), Cols.IntOr(d, "NRO_DECIMALI")); })
            .ToList();
    }
}
