/*
 * Decides whether the current user may open one record of a gated module, keyed by module number
 * and record id. EnsureCanOpen wraps CanOpen and reports a denied record as not found, using the
 * module's message. CanOpen checks RecordOpenRule.Applies, then returns a cached answer or runs
 * Probe, which queries the database for that module. The visibility context is fetched lazily,
 * once per instance, and reused.
 */
using Dapper;
using Microsoft.Extensions.Caching.Memory;
using Syrilio.Common;
using Syrilio.Common.Visibility;
using Syrilio.Config;
using Syrilio.Evento;

namespace Syrilio.Auth;

// Gates opening a record per (app, id); results are cached per instance
public sealed class RecordOpenGate
{
    public const string CliforNotFound = "Cliente/fornitore non trovato.";
    public const string PersonaleNotFound = "Dipendente non trovato.";

    private readonly IDbConnectionFactory _db;
    private readonly HiddenClassGate _hidden;
    private readonly Func<int> _userId;
    private readonly Func<VisibilityContext> _context;
    private VisibilityContext? _ctx;
    /// <summary>
    /// Both allowed and denied answers stay here for the instance's lifetime and are never removed,
    /// so repeated checks skip the database.
    /// </summary>
    private readonly Dictionary<(int App, int Id), bool> _cache = new();

    public RecordOpenGate(IDbConnectionFactory db, HiddenClassGate hidden,
        Func<int> userId, Func<VisibilityContext> context)
    {
        _db = db; _hidden = hidden; _userId = userId; _context = context;
    }

    /// <summary>
    /// Only modules 5, 7 and 14 have messages; any other number throws.
    /// </summary>
    public static string NotFoundMessage(int kordApp) => kordApp switch
    {
        5 => CliforNotFound,
        7 => PersonaleNotFound,
        14 => "Evento non trovato.",
        _ => throw new ArgumentOutOfRangeException(nameof(kordApp), kordApp, "RecordOpenRule does not gate this module.")
    };

    public bool CanOpen(int kordApp, int id)
    {
        if (!RecordOpenRule.Applies(kordApp)) throw new ArgumentOutOfRangeException(nameof(kordApp), kordApp, "RecordOpenRule does not gate this module.");
        if (_cache.TryGetValue((kordApp, id), out var open)) return open;
        open = Probe(kordApp, id);
        _cache[(kordApp, id)] = open;
        return open;
    }

    public void EnsureCanOpen(int kordApp, int id)
    {
        if (!CanOpen(kordApp, id)) throw ApiException.NotFound(NotFoundMessage(kordApp));
    }

    private bool Probe(int kordApp, int id)
    {
        // Hidden events are denied before any connection is opened, and that denial is cached like
        // any other answer.
        if (kordApp == 14 && _hidden.IsEventoHidden(id)) return false;
        var userId = _userId();
        using var c = _db.Create();
        int hits;
        switch (kordApp)
        {
            case 5:
                // privilege lane (PERS1) or customer visibility (VISUALIZZA on the contact's type row)
                hits = c.ExecuteScalar<int>(@"
                SELECT CASE WHEN
                     EXISTS (SELECT 1 FROM NGT_PRIVILEGI P
                             JOIN NGT_APPLICAZIONI A ON A.ID_APPLICAZIONE = P.ID_APPLICAZIONE
                             WHERE A.KORD_APP = 5 AND P.ID_UTENTE = @userId AND P.PRIV_PERS1 = 'Y')
                  OR EXISTS (SELECT 1 FROM GCF_ANAGRAFICA GA
                             JOIN GCF_TIPI_CONTO GTC ON GTC.ID_TIPI_CLIFOR = GA.ID_TIPO_CONTO
                             WHERE GA.ID_CONTO = @id
                               AND EXISTS (SELECT 1 FROM GCF_TIPI_RUOLI GTR
                                           WHERE GTR.ID_TIPI_CLIFOR = GTC.ID_TIPI_CLIFOR
                                             AND GTR.ID_UTENTE = @userId AND GTR.VISUALIZZA = 'Y'))
                  THEN 1 ELSE 0 END", new { id, userId });
                break;
            case 14:
                hits = c.ExecuteScalar<int>(RecordOpenRule.CanOpenItemSql, new { id, userId, kord = 14 });
                break;
            // Every gated module other than 5 and 14 lands here; its SQL and parameters come from
            // the shared visibility context, merged with id and userId.
            default:
                var ctx = Context();
                hits = c.ExecuteScalar<int>(RecordOpenRule.PersonaleSql(ctx), ctx.ParametersWith(new { id, userId }));
                break;
        }
        // Any nonzero count or flag means the record can be opened.
        return hits != 0;
    }

    /// <summary>
    /// Calls the context factory on first use only; later probes reuse the stored context.
    /// </summary>
    private VisibilityContext Context() => _ctx ??= _context();
}
