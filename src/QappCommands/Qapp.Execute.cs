/*
 * Immutable context for a named hook: record identifiers plus an optional filter id.
 */
namespace Syrilio.QappCommands;

public sealed record QappHookContext(
	string Hook,
	int Kord,
	int RecordId,
	string MainId,
	int? FilterId);
