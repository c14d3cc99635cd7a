using System;

namespace Syrilio.PostaInArrivo;

/// <summary>Riga OTK con data di ricezione.</summary>
public sealed record PostaOtk(string Chiave, string Tipo, string Allegato, DateTime Ricevuta);
