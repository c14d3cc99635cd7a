using System.Collections;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Syrilio.Auth;
using Syrilio.Common;

namespace Syrilio.Contatti;

/// <summary>Riga GET /api/contatti: id, cognome, nome e ragione sociale per il combobox.</summary>
public sealed record Contatto(int Id, string Cognome, string Nome, string RagioneSociale)
{
    /// <summary>
    /// A missing ID_CONTATTO column gives id 0.
    /// </summary>
    public static Contatto FromRow(IDictionary<string, object> r) => new(
        Cols.IntOr(r, "ID_CONTATTO", 0),
        Cols.Str(r, "COGNOME"), Cols.Str(r, "NOME"), Cols.Str(r, "RAGIONE_SOCIALE"));
}

/// <summary>
/// Elenco dei contatti visibili all'utente corrente.
/// </summary>
[ApiController]
[Route("api/contatti")]
public sealed class ContattoController : ControllerBase
{
    private readonly ContattoRepository _repo;
    private readonly CurrentUser _current;
    private readonly VisibilityContextFactory _visibility;

    public ContattoController(ContattoRepository repo, CurrentUser current, 
        VisibilityContextFactory visibility)
    {
        _repo = repo; _current = current;
        _visibility = visibility;
    }
/// <summary>
/// Contatti visibili nel tenant, per il combobox di selezione.
/// </summary>
    [HttpGet]
    public List<Contatto> Contatti()
    {
        // The permission check runs before any query, so a refused user triggers no read.
        _current.RequireClifor(Perm.Execute);
        // A visibility context is built on each request, so the list follows the current user.
        return _repo.All(_visibility.Create());
    }
}
