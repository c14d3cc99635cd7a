namespace Syrilio.Riferimenti
{
    /// <summary>The seven ref value-tables, in ValueTable order (Integer..Date).</summary>
    public static class RefValueTables
    {
        /// <summary>Current value tables, in ValueTable order (Integer..Date).</summary>
        public static readonly string[] All =
        {
            "REFDATA_INTEGER_VALUES", "REFDATA_FLOAT_VALUES", "REFDATA_BOOLEAN_VALUES",
            "REFDATA_COMBO_VALUES", "REFDATA_TEXT_VALUES", "REFDATA_MEMO_VALUES", "REFDATA_DATE_VALUES"
        };

        /// <summary>History (STORICO) counterparts, same order.</summary>
        internal static readonly string[] History =
        {
            "REFCDATA_HIST_INTEGER_VALUES", "REFCDATA_HIST_FLOAT_VALUES", "REFCDATA_HIST_BOOLEAN_VALUES",
            "REFCDATA_HIST_COMBO_VALUES", "REFCDATA_HIST_TEXT_VALUES", "REFCDATA_HIST_MEMO_VALUES",
            "REFCDATA_HIST_DATE_VALUES"
        };
    }
}
