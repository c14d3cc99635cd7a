/*
 * Immutable records for asking whether a record may be closed and returning the answer.
 */
namespace Syrilio.QappCommands;

public sealed record QappCloseCheckRequest(int Kord, int RecordId, int? DisposizioneId);

public sealed record QappCloseCheckDto(
	bool Allowed,
	string QappName,
	string Question,
	IReadOnlyList<string> Notices,
	string ErrorMessage);
