/*
 * Immutable result record carrying only a visibility flag, compared by value.
 */
namespace Syrilio.QappCommands;

public sealed record QappDisplayDto(bool Visible);
