/*
 * Immutable record wrapping a single integer message id.
 */
namespace Syrilio.Messaggi;

public sealed record SendResult(int IdMessaggio);
