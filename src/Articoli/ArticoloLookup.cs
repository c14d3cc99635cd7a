namespace Syrilio.Articoli;

/// <summary>Riga minimale (Id + Descr) per ritornare lookup semplici.</summary>
public sealed record ArticoloLookup(int Id, string Descr);
