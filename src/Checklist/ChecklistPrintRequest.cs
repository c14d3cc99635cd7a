/*
 * Carries a report name and record print options as one immutable request.
 */
using Syrilio.Printing;

namespace Syrilio.Checklist;

public sealed record ChecklistPrintRequest(string Report, RecordPrintOptions Options);
