namespace Syrilio.Organigrammi;

/// <summary>
/// Payload per duplicare un organigramma: titolo della copia, stato attivo e note.
/// </summary>
public sealed record OrganigrammaDuplicaForm(string Descr, bool Attivo, string Note);
