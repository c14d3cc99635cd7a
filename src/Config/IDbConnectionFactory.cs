using System.Data;

namespace Syrilio.Config;

/// <summary>
/// Apre connessioni ADO.NET.
/// </summary>
public interface IDbConnectionFactory
{
    /// <summary>Nuova connessione aperta e pronta a inviare comandi.</summary>
    IDbConnection Create();
}
