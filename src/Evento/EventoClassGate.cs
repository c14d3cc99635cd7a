/*
 * Checks whether a user may see a class's events or models, and whether the class exists and is
 * not hidden, by running scalar probe SQL from EventoClassVisibility. The Ensure methods turn a
 * failed visibility check into an ApiException: Forbidden when the class exists and is not hidden,
 * NotFound otherwise. Probe results are kept in a per-instance dictionary, so repeating a check on
 * the same instance does not query again.
 */
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Evento;

/// <summary>Visibility checks for event and model classes, cached per instance</summary>
public sealed class EventoClassGate
{
    private readonly IDbConnectionFactory _db;
    /// <summary>
    /// Keyed by the rule letter ('E', 'M' or 'X') and the class id, and entries are never removed.
    /// </summary>
    private readonly Dictionary<(char rule, int id), bool> _cache = new();

    public const string ClasseNotFound = "Classe non trovata.";
    public const string EventiForbidden = "Non hai i permessi per accedere a questa classe di eventi.";
    public const string ModelliForbidden = "Non hai i permessi per i modelli di questa classe.";

    public EventoClassGate(IDbConnectionFactory db)
    {
        _db = db;
    }

    public bool IsEventiClasseVisible(int idClasse, int idUtente) =>
        Probe('E', idClasse, idUtente,
            Evento.Domain.EventoClassVisibility.EventiClasseVisibleProbe);

    public bool IsModelliClasseVisible(int idClasse, int idUtente) =>
        Probe('M', idClasse, idUtente,
            Evento.Domain.EventoClassVisibility.ModelliClasseVisibleProbe);

    public bool ClasseExistsNonHidden(int idClasse) =>
        Probe('X', idClasse, -1,
            Evento.Domain.EventoClassVisibility.ClasseExistsNonHiddenProbe);

    public void EnsureEventiClasseVisible(int idClasse, int idUtente)
    {
        if (IsEventiClasseVisible(idClasse, idUtente))
        {
            return;
        }

        // A class that is missing or hidden is reported as not found, and only an existing,
        // non-hidden class yields the forbidden message.
        throw ClasseExistsNonHidden(idClasse)
            ? ApiException.Forbidden(EventiForbidden)
            : ApiException.NotFound(ClasseNotFound);
    }

    public void EnsureModelliClasseVisible(int idClasse, int idUtente)
    {
        if (IsModelliClasseVisible(idClasse, idUtente))
        {
            return;
        }

        throw ClasseExistsNonHidden(idClasse)
            ? ApiException.Forbidden(ModelliForbidden)
            : ApiException.NotFound(ClasseNotFound);
    }

    private bool Probe(char rule, int idClasse, int idUtente, string sql)
    {
        // A cached result, whether true or false, skips the query.
        if (_cache.TryGetValue((rule, idClasse), out var hit))
        {
            return hit;
        }

        using var conn = _db.Create();
        // The probe counts as true only when the scalar equals exactly 1, so 0, 2 or any other
        // value gives false.
        var no =
            conn.ExecuteScalar<int>(
                sql,
                new { idClasse, idUtente }
            ) == 1;
        _cache[(rule, idClasse)] = no;
        return no;
    }
}
