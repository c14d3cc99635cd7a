namespace Syrilio.Calendar
{
    public static class CalendarText
    {
        /// <summary>
        /// Unisce <paramref name="parts"/> col separatore <c>" - "</c> come Delphi
        /// SEC_CALENDARIO_RS: solo gli elementi non vuoti, senza spazi ai bordi. Stringa vuota →
        /// <c>null</c> (per un <c>titolo</c> JSON nullable).
        /// </summary>
        public static string? JoinDash(params string?[] parts)
        {
            // Blank or whitespace-only parts are dropped before trimming, so ("A ", null, " ",
            // "B") gives "A - B".
            var joined = string.Join(" - ", parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.Trim()));
            return joined.Length == 0 ? null : joined;
        }
    }
}
