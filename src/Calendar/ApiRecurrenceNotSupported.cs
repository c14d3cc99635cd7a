/*
 * Signals that recurring items cannot be created or changed through the API.
 */
namespace Syrilio.Calendar;

/// <summary>
/// Creating or modifying a recurring item via the API is not supported.
/// </summary>
public sealed class ApiRecurrenceNotSupported : Exception
{
    public ApiRecurrenceNotSupported(string message) : base(message) { }
}
