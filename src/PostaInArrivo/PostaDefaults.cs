namespace Syrilio.PostaInArrivo;

/// <summary>Parametri di default del form: note standard e gruppo.</summary>
public sealed record PostaDefaults(string NoteRevisione, string Gruppo);
