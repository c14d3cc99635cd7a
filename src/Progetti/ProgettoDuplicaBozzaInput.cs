using Syrilio.Cdata;

namespace Syrilio.Progetti;

// POST /api/progetti/{id}/duplica body: the user-entered values from the
// duplication form, overwritten onto the open draft.
public sealed record ProgettoDuplicaBozzaInput(ProgettoHeaderForm Form, List<CdataValueIn>? Cdata);
