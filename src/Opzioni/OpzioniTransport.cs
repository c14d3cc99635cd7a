namespace Syrilio.Opzioni;

/// <summary>
/// Shape of a section load as the controller sends it: the data as it was read.
/// </summary>
public static class OpzioniTransport
{
    public static object Encode(OpzioniData data) => data;
}
