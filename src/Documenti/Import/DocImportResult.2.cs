/*
 * Summary of an import run: the gate, the created and error counts, and the per-file results.
 */
using System.Collections.Generic;

namespace Syrilio.Documenti.Import;

public sealed record DocImportResult(
    DocImportGate Gate,
    int Created,
    int Errors,
    List<DocImportItemResult> Items
);
