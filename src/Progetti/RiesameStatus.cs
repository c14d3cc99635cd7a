namespace Syrilio.Progetti;

/// <summary>
/// Order-review status bucket of a progetto: N no rows, A 0%, 1 ≤50%, 2 51–99%, C 100%.
/// Computed from totalRows + answeredRows.
/// The digit/letter is the stored COD_STATO_RIESAME scheme.
/// </summary>
public static class RiesameStatus
{
    public static char Derive(int totalRows, int answeredRows)
    {
        // Negative counts and answered rows above the total throw instead of being clamped.
        if (totalRows < 0) throw new ArgumentOutOfRangeException(nameof(totalRows), totalRows, "negative row count");
        if (answeredRows < 0 || answeredRows > totalRows) throw new ArgumentOutOfRangeException(nameof(answeredRows), answeredRows, "answered rows must be between 0 and totalRows");
        if (totalRows == 0) return 'N';
        // 'A' and 'C' are decided from the exact counts, so 199/200 returns '2' and 1/201 returns '1'.
        // With ToEven rounding, 101/200 (50.5) rounds to 50 and returns '1'.
        var pct = (int)Math.Round((double)answeredRows / totalRows * 100, MidpointRounding.ToEven);
        if (answeredRows == 0) return 'A';
        if (pct <= 50) return '1';
        if (answeredRows < totalRows) return '2';
        return 'C';
    }
}
