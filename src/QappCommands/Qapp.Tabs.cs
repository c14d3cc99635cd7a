/*
 * Immutable value record describing one tab, including its sequence number, state text and error
 * message.
 */
namespace Syrilio.QappCommands;

public sealed record QappTabDto(
	int Id,
	string Caption,
	string QappName,
	bool HasIcon,
	int Sequence,
	string State,
	string ErrorMessage);
