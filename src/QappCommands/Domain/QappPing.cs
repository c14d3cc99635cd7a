namespace Syrilio.QappCommands.Domain;

/// <summary>Outcome of a QApp reachability probe; ErrorMessage is set only when Ok is false.</summary>
public sealed record QappPing(bool Ok, string? ErrorMessage)
{
    public static QappPing Failure(string errorMessage) => new(false, errorMessage);
}
