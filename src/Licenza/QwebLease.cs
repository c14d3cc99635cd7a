/*
 * Lease key constant, plus the statuses that checking a lease can report.
 */
namespace Syrilio.Licenza;

public static class QwebLeaseKeys
{
    public const string NesPublicKey = "";
}

public enum QwebLeaseStatus
{
    Valid,
    Missing,
    Malformed,
    BadSignature,
    WrongSystem,
    ClockBeforeIssue,
    Expired,
}
