namespace Syrilio.Documenti;

/// <summary>
/// Pure permission rules ported from the recutils cycle logic (Check_Out_P/Check_In_P/Annulla_Check_Out_P/Cancella_P
/// + the generic ModificaLocked/ModificaUnlocked/Can*Documento predicates). `lockedBy` mirrors ID_UTENTE_ESTR
///  (locked == non-null). Elevated == the legacy Responsabile-gestione secondary check (O_MODIFICARE on the module).
/// </summary>
public static class DocRules
{
    /// <summary>Check-out: unlocked, or locked by the caller.</summary>
    public static bool CanCheckout(int? lockedBy, int userId)
        => lockedBy is null || lockedBy == userId;

    /// <summary>Check-in: only the user that took the check-out.</summary>
    public static bool CanCheckin(int? lockedBy, int userId)
        => lockedBy.HasValue && lockedBy.Value == userId;

    /// <summary>Annulla check-out: own cycle, or elevated (Responsabile gestione) user.</summary>
    public static bool CanUndo(int? lockedBy, int userId, bool elevated)
        => (lockedBy.HasValue && lockedBy.Value == userId) || (elevated && lockedBy.HasValue);

    /// <summary>Cancella: only when not checked out (recutils hard block).</summary>
    public static bool CanDelete(int? lockedBy)
        => lockedBy is null;

    /// <summary>Ownership rule: the row's creator, or a user with manage-all (O_ADMIN/O_MODIFICARE).</summary>
    public static bool CanManageRow(int creator, int userId, bool canManageAny)
        => creator == userId || canManageAny;

    /// <summary>ModificaLocked/ModificaUnlocked: obsolete controlled documents need O_EDITOBS or Responsabile gestione.</summary>
    public static bool CanOpenControlledDocument(bool isObsolete, bool canOpenObsolete)
        => !isObsolete || canOpenObsolete;
}
