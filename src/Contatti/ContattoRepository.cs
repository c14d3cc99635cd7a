/*
 * Reads contacts and the lookup data the contact editor needs, using Dapper over a connection the
 * factory creates for each call and disposes on return. All lists contacts of every account that
 * passes the visibility filter. ForClifor lists one account's contacts. Lookups gathers the
 * distinct roles and titles, the account's contact-type addresses, and the account's own phone and
 * email fields. Dynamic rows are cast to IDictionary and converted with AsDict before mapping.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;
using static Syrilio.Config.DapperExtensions;

namespace Syrilio.Contatti;

public class ContattoRepository {
    private readonly IDbConnectionFactory _db;
    /// <summary>
    /// A null ATTIVO counts as active, so only an explicit 'N' is excluded. The visibility clause
    /// is appended as text, and its parameters come from ctx.Parameters() in All.
    /// </summary>
    private static string SqlAll(Syrilio.Common.Visibility.VisibilityContext ctx) => "\r\n        SELECT c.ID_CONTATTO, c.COGNOME, c.NOME, a.RAGIONE_SOCIALE\r\n        FROM GCF_CONTATTI c LEFT JOIN GCF_ANAGRAFICA a ON a.ID_CONTO = c.ID_CONTO\r\n        WHERE ISNULL(c.ATTIVO, 'Y') <> 'N'\r\n          " + Syrilio.Common.Visibility.ModuleVisibility.AndWhere(5, "a", ctx) + "\r\n        ORDER BY c.COGNOME, c.NOME\r\n        ";
    /// <summary>
    /// DESCR joins a non-blank address description with the type, so "Sede" and "Ufficio" give
    /// "Sede - Ufficio". A blank or null description yields just "Ufficio".
    /// </summary>
    private const string SqlIndirizzi = "\r\n        SELECT GCA.ID_INDIRIZZO,\r\n               CASE WHEN GCA.DESCR_INDIRIZZO IS NOT NULL AND LTRIM(RTRIM(GCA.DESCR_INDIRIZZO)) <> ''\r\n                    THEN GCA.DESCR_INDIRIZZO + ' - ' + GTI.DESCR_TIPO_INDIRIZZO\r\n                    ELSE GTI.DESCR_TIPO_INDIRIZZO END AS DESCR,\r\n               GCA.TELEFONO, GCA.CELLULARE, GCA.FAX, GCA.E_MAIL\r\n        FROM GCF_ANAGRAFICA_INDIRIZZI GCA\r\n        INNER JOIN GCF_TIPI_INDIRIZZO GTI ON GTI.ID_TIPO_INDIRIZZO = GCA.ID_TIPO_INDIRIZZO\r\n        WHERE GCA.ID_CONTO = @idConto AND GTI.CONTATTO = 'Y'\r\n        ORDER BY GCA.ID_INDIRIZZO";
    private const string SqlAccountContatti = "SELECT TELEFONO, CELLULARE, FAX, E_MAIL FROM GCF_ANAGRAFICA WHERE ID_CONTO = @idConto";

    public ContattoRepository(IDbConnectionFactory db) { _db = db; }

    public List<Contatto> All(Syrilio.Common.Visibility.VisibilityContext ctx) {
        using var cn = _db.Create();
        return cn.Query(SqlAll(ctx), ctx.Parameters()).Select(r => Contatto.FromRow(((IDictionary<string, object>)r).AsDict())).ToList();
    }

    /// <summary>
    /// Built once per type. Rows are sorted by SEQ, with ID_CONTATTO breaking ties.
    /// </summary>
    private static readonly string SqlForClifor = ContattiVersions.Sql(false) + " ORDER BY SEQ, ID_CONTATTO";

    public virtual List<CliforContatto> ForClifor(int idConto) {
        using var cn = _db.Create();
        return cn.Query(SqlForClifor, new { idConto }).Select(r => CliforContatto.FromRow(((IDictionary<string, object>)r).AsDict())).ToList();
    }

    public virtual ContattiLookups Lookups(int idConto) {
        using var cn = _db.Create();
        var ruoli   = cn.Query<string>("SELECT DISTINCT RUOLO FROM GCF_CONTATTI WHERE RUOLO IS NOT NULL ORDER BY RUOLO").ToList();
        var titoli  = cn.Query<string>("SELECT DISTINCT TITOLO FROM GCF_CONTATTI WHERE TITOLO IS NOT NULL ORDER BY TITOLO").ToList();
        // A missing ID becomes 0 and a null description becomes an empty string.
        var destinazioni = cn.Query(SqlIndirizzi, new { idConto })
                             .Select(r => { var d = ((IDictionary<string, object>)r).AsDict(); return new IndirizzoLookup(d.IntOr("ID_INDIRIZZO", 0), d.Str("DESCR") ?? "", d.Str("TELEFONO"), d.Str("CELLULARE"), d.Str("FAX"), d.Str("E_MAIL")); })
                             .ToList();
        // When the account has no row, ac is null and all four account fields come back null.
        var row = cn.QueryFirstOrDefault(SqlAccountContatti, new { idConto });
        Dictionary<string, object>? ac = row == null ? null : ((IDictionary<string, object>)row).AsDict();
        return new ContattiLookups(ruoli, titoli, destinazioni, ac?.Str("TELEFONO"), ac?.Str("CELLULARE"), ac?.Str("FAX"), ac?.Str("E_MAIL"));
    }
}
