using Syrilio.Common;

namespace Syrilio.Opzioni;

/// <summary>The accesses-log filter as a half-open date range: the last seven days when no date
/// is given, otherwise the selected days with the last one included whole.</summary>
public static class AppManAccessLogRange
{
    // Throws ApiException.Validation("ACCESS_DATE", ...) when only one date is given or they are reversed.
    public static Range Resolve(DateTime? from, DateTime? to, DateTime today)
    {
        // With no dates, the range covers seven whole days ending today. For example, today the
        // 10th gives [4th, 11th).
        if (from is null && to is null)
            return new Range(today.Date.AddDays(-6), today.Date.AddDays(1));
        // A single date is rejected rather than widened into an open-ended range.
        if (from is null || to is null)
            throw ApiException.Validation("ACCESS_DATE", "Indicare l'intervallo delle date di accesso!");
        // Only the dates are compared, so a later time of day on the same day is not a reversal.
        if (from.Value.Date > to.Value.Date)
            throw ApiException.Validation("ACCESS_DATE", "La data iniziale non può essere successiva a quella finale");
        // The upper bound is the day after `to`, so every time on that day passes `< ToBound`.
        // When from equals to, the range is exactly one day.
        return new Range(from.Value.Date, to.Value.Date.AddDays(1));
    }

    /// <summary>[From, ToBound): ToBound is already an exclusive upper bound, so a query reads
    /// ACCESS_DATE >= From AND ACCESS_DATE < ToBound.</summary>
    public sealed record Range(DateTime From, DateTime ToBound);
}
