/*
 * Reads lookup lists of provinces, states and municipalities. Each call opens its own connection
 * from the injected factory and disposes it on return. Dapper's dynamic rows are cast to
 * dictionaries and passed through AsDict into the matching record's FromRow.
 */
using System.Data;
using Dapper;
using Syrilio.Config;

namespace Syrilio.Localita;

public sealed class LocalitaRepository {
  private readonly IDbConnectionFactory _db;
  public LocalitaRepository(IDbConnectionFactory db) => _db = db;

  public List<Provincia> Province() {
    using IDbConnection c = _db.Create();
    return c.Query("SELECT COD_PROVINCIA, DESCR_PROVINCIA, COD_STATO"
                   + " FROM TAB_PROVINCE ORDER BY DESCR_PROVINCIA")
            .Select(r => Provincia.FromRow(((IDictionary<string, object?>)r).AsDict())).ToList();
  }

  public List<Stato> Stati() {
    using IDbConnection c = _db.Create();
    return c.Query("SELECT COD_STATO, DESCR_STATO FROM TAB_STATI ORDER BY DESCR_STATO")
            .Select(r => Stato.FromRow(((IDictionary<string, object?>)r).AsDict())).ToList();
  }

  public List<Comune> SearchComuni(string q, string? codStato, int top = 50) {
    var term = (q ?? "").Trim();
    // The limit is clamped: zero or negative becomes 50, and anything above 10000 becomes 10000.
    if (top <= 0) top = 50;
    if (top > 10000) top = 10000;
    // Wildcards in the user's text match literally, so "a_b" gives the pattern "%a\_b%".
    var pattern = "%" + EscapeLike(term) + "%";
    var stato = string.IsNullOrWhiteSpace(codStato) ? null : codStato!.Trim();
    using IDbConnection c = _db.Create();
    // An empty term skips the name filter and a blank state code skips the state filter, so empty
    // input returns the first rows by name.
    return c.Query(@"
                SELECT TOP (@top) ID_COMUNE, DESCR_COMUNE, COD_PROVINCIA, CAP, COD_STATO
                FROM TAB_COMUNI
                WHERE (@term = '' OR DESCR_COMUNE LIKE @pattern ESCAPE '\')
                  AND (@stato IS NULL OR COD_STATO = @stato)
                ORDER BY DESCR_COMUNE", new { top, term, pattern, stato })
            .Select(r => Comune.FromRow(((IDictionary<string, object?>)r).AsDict())).ToList();
  }

  /// <summary>
  /// Backslash is replaced first so the backslashes added by the later replacements are not
  /// doubled.
  /// </summary>
  private static string EscapeLike(string s) => s
    .Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_").Replace("[", "\\[");
}
