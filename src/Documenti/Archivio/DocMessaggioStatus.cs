/*
 * Outcomes of a document message operation, with Success as the zero value.
 */
#nullable enable

namespace Syrilio.Documenti.Archivio;

public enum DocMessaggioStatus
{
    Success,
    NotFound,
    InvalidRecipients,
}
