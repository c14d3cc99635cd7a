using Syrilio.Common;

namespace Syrilio.Evento;

/// <summary>DocCollegatoForm.cs — a checked library document in a client→server
/// save list: which library document it is, and the free-text note typed beside it.
/// The note travels with the document's selection in this one list, not in a second,
/// positionally matched array.</summary>
public sealed record DocCollegatoForm(int IdDocumento, string? Note);
