namespace Syrilio.Printing;

/// <summary>
/// Destination modules of a reference category (RefCategory.DestKord) that print an addressee
/// column: a client/supplier with its contact, and an asset with its intervention.
/// </summary>
internal static class DestinationKind
{
    public const int Contact = 5;
    public const int Intervention = 22;
}
