namespace Syrilio.Interventi;

// ── Cataloghi piccoli (export) ──────────────────────────────────────────────

/// <summary>Voce di catalogo: id e descrizione.</summary>
public sealed record InterventoOption(int Id, string Descr);
