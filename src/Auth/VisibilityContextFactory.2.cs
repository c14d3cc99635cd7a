using System.Data;
using Dapper;
using Syrilio.Common.Visibility;
using Syrilio.Config;

namespace Syrilio.Auth;

/// <summary>Builds the request's <see cref="VisibilityContext"/> from the session user and the
/// two server-side parameters VisibilityWriter already uses (§15): ENABLE_SCOPE_BASED_USER_VISIBILITY
/// from TAB_PARAMETRI_1 and the employee id behind ID_UTENTE. DTO-level filtering only (§21).</summary>
public sealed class VisibilityContextFactory
{
    private readonly CurrentUser _current;
    private readonly IDbConnectionFactory _db;

    public VisibilityContextFactory(CurrentUser current, IDbConnectionFactory db)
    {
        _current = current;
        _db = db;
    }

    public VisibilityContext Create()
    {
        using var conn = _db.Create();
        return Create(conn);
    }

    /// <summary>Same as Create() but reuses the caller's connection — the restricted-user
    /// filtering is server work and belongs in the server-time metric (§21).</summary>
    public VisibilityContext Create(IDbConnection conn)
    {
        var idUtente = _current.RequireUser().Id;
        // Only "Y", ignoring case and surrounding spaces, turns scope visibility on. A missing row
        // or NULL leaves it off.
        var scopeEnabled = string.Equals(
            conn.ExecuteScalar<string?>("SELECT TOP 1 ENABLE_SCOPE_BASED_USER_VISIBILITY FROM TAB_PARAMETRI_1")?.Trim(),
            "Y", StringComparison.OrdinalIgnoreCase);
        // A user with no linked employee gets id 0.
        var idDipendente = conn.ExecuteScalar<int?>(
            "SELECT ID_DIPENDENTE FROM V_UTENTI_DIPENDENTI WHERE ID_UTENTE = @idUtente", new { idUtente }) ?? 0;
        // The Altre Anagrafiche flags are read once and feed all three career values below.
        var altre = _current.AltreAnagrafichePers();
        return new VisibilityContext(idUtente, idDipendente, _current.HasCliforPers1(), _current.HasPersonalePers1(),
            scopeEnabled, _current.HasEventiPers1(), _current.HasProgettiAdmin(), _current.IsDocArchivioAdmin(),
            // CARRIERA-01: Gestione della carriera visibility = the GENERIC form's scheda-utente
            // bits = Altre Anagrafiche (KORD_APP=7) bits 1/2 — "print only" (bit3) does NOT count.
            carrieraFullAccess: altre.Pers1 || altre.Pers2, carrieraPers1: altre.Pers1, carrieraPers2: altre.Pers2);
    }
}
