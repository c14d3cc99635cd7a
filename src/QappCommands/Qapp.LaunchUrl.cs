/*
 * Immutable result record wrapping a single URL string, with value-based equality.
 */
namespace Syrilio.QappCommands;

public sealed record QappLaunchUrlDto(string Url);
