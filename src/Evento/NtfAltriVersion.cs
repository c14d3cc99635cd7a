/*
 * Keeps a fixed comma-separated list of six column names as one constant string.
 */
#nullable enable

namespace Syrilio.Evento;

public static class NtfAltriVersion
{
    public const string Columns = "RECIPIENT_TYPE, RECPIENT_VALUE, IS_FUNCTION, SUB_RECPIENT_VALUE, EMAIL, NOTES";
}
