using Syrilio.Common;

namespace Syrilio.Privilegi;

/// <summary>
/// A user's NGT_PRIVILEGI flags on one application, as <see cref="PrivilegiRepository"/> reads them.
/// </summary>
public record Privilegi(bool Execute, bool Insert, bool Update, bool Delete, bool DatiP)
{
    /// <summary>No row for the user: nothing granted.</summary>
    public static readonly Privilegi None = new(false, false, false, false, false);

    public static Privilegi FromRow(IDictionary<string, object?> row) => new(
        row.IsY("PRIV_EXECUTE"), row.IsY("PRIV_INSERT"), row.IsY("PRIV_UPDATE"),
        row.IsY("PRIV_DELETE"), row.IsY("PRIV_DATIP"));
}

/// <summary>
/// The PRIV_PERS1-5 and PRIV_PRINT flags of a user on one application.
/// </summary>
public record PersFlags(bool Pers1, bool Pers2, bool Pers3, bool Pers4, bool Pers5, bool Print)
{
    public static readonly PersFlags None = new(false, false, false, false, false, false);

    public static PersFlags FromRow(IDictionary<string, object?> row) => new(
        row.IsY("PRIV_PERS1"), row.IsY("PRIV_PERS2"), row.IsY("PRIV_PERS3"),
        row.IsY("PRIV_PERS4"), row.IsY("PRIV_PERS5"), row.IsY("PRIV_PRINT"));
}
