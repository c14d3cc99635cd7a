/*
 * Pairs DocMailFlags with a read-only list of DocMailRecipient entries.
 */
namespace Syrilio.Documenti.Archivio;

using System.Collections.Generic;

public sealed record DocMail(DocMailFlags Flags, IReadOnlyList<DocMailRecipient> Recipients);
