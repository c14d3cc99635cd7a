namespace Syrilio.Common;

/// <summary>SQL predicates for records defined by a QAPP entity's NGT_QAPPS_DATA rows.</summary>
public static class QappDataLinks
{
    /// <summary>True when the active QAPP data links the identified record as its main record.</summary>
    public static string Exists(string idExpression, int kord)
    {
        // idExpression is SQL text placed verbatim, not a parameter.
        if (string.IsNullOrWhiteSpace(idExpression))
        {
            throw new ArgumentException("The record id expression is required.", nameof(idExpression));
        }

        // Invariant formatting keeps kord as plain digits inside the SQL.
        return $"EXISTS (SELECT 1 FROM NGT_QAPPS_DATA NQD WHERE NQD.ACTIVE = 'Y' AND NQD.MAIN_ID = {idExpression} AND NQD.KORD_ID = {kord.ToString(System.Globalization.CultureInfo.InvariantCulture)})";
    }
}
