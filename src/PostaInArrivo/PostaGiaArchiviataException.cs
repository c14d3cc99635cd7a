using System;

namespace Syrilio.PostaInArrivo;

/// <summary>Salvataggio rifiutato perché la riga è già archiviata in Syrilio.</summary>
public sealed class PostaGiaArchiviataException : Exception
{
    /// <summary>
    /// Fixed message; callers cannot supply their own text or inner exception.
    /// </summary>
    public PostaGiaArchiviataException() : base("Già archiviata in Syrilio nel frattempo.") { }
}
