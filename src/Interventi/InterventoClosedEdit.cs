using Syrilio.AltreAnagrafiche;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Privilegi;

namespace Syrilio.Interventi;

/// <summary>Head data of one intervento.</summary>
public sealed record InterventoHead(int CespiteId, string Stato);

/// <summary>Result of the central intervento access and edit check.</summary>
public sealed record InterventoAccess(int CespiteId, bool CanEditClosed);

/// <summary>Closed interventi are read-only unless the user holds the closed-edit privilege.</summary>
public static class InterventoClosedEdit
{
    /// <summary>
    /// The text names Pers2 and Pers4; keep it in step with Holds.
    /// </summary>
    public const string Refused =
        "Non è possibile modificare un intervento chiuso a meno di non avere il privilegio Pers2 o Pers4 in \"Altre anagrafiche\".";

    private const string Closed = "C";

    /// <summary>
    /// Exact case-sensitive match: null, empty or lowercase "c" all count as not closed.
    /// </summary>
    public static bool IsClosed(string? stato) => stato == Closed;

    public static bool Holds(PersFlags altreAnagrafiche) => altreAnagrafiche.Pers2 || altreAnagrafiche.Pers4;

    /// <summary>Model-free check whether a record in the given state may be changed.</summary>
    public static bool Allowed(string? stato, PersFlags altreAnagrafiche) =>
        !IsClosed(stato) || Holds(altreAnagrafiche);

    /// <summary>Throws the canonical 403 for a closed intervento without the closed-edit privilege.</summary>
    public static void ThrowIfClosed(string? stato, bool canEditClosed)
    {
        if (IsClosed(stato) && !canEditClosed)
            throw ApiException.Forbidden(Refused);
    }

    /// <summary>Load the intervento head and map a missing row to the fixed 404 message.</summary>
    public static InterventoHead RequireHead(InterventiRepository repo, int id)
        => repo.Head(id) ?? throw ApiException.NotFound("Intervento non trovato");

    /// <summary>
    /// The one intervento access feature. Load the head, open the asset in Altre anagrafiche, and on
    /// writes settle closed editability once (one Pers read).
    /// </summary>
    public static InterventoAccess Ensure(
        InterventiRepository repo, AltreAnagraficheAccess assets, CurrentUser current, int id, bool write)
        => Ensure(RequireHead(repo, id), assets, current, write);

    /// <summary>As <see cref="Ensure(InterventiRepository,AltreAnagraficheAccess,CurrentUser,int,bool)"/>,
    /// continuing from a head the caller already loaded.</summary>
    public static InterventoAccess Ensure(
        InterventoHead head, AltreAnagraficheAccess assets, CurrentUser current, bool write)
    {
        assets.EnsureCanOpen(head.CespiteId);
        // Reads skip EnsureEditable, so they do no Pers read and no closed check, and
        // CanEditClosed is always false on reads. EnsureCanOpen runs first, so a user who cannot
        // open the asset gets that refusal rather than the closed-edit one.
        return new InterventoAccess(head.CespiteId, write && EnsureEditable(head.Stato, current));
    }

    /// <summary>Edit-only: load and check one intervento, still closed read-only-aware.</summary>
    public static void EnsureEditable(InterventiRepository repo, CurrentUser current, int id)
        => EnsureEditable(repo.Head(id)?.Stato, current);

    private static bool EnsureEditable(string? stato, CurrentUser current)
    {
        // The privilege is read even for an open intervento, so the returned flag reflects the
        // privilege alone, not the state.
        var canEditClosed = Holds(current.AltreAnagrafichePers());
        ThrowIfClosed(stato, canEditClosed);
        return canEditClosed;
    }
}
