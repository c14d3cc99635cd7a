/*
 * Abstraction with a single Create method that hands out a System.Data IDbConnection.
 */
#nullable enable

using System.Data;

namespace Syrilio.Config;

public interface IDbConnectionFactory
{
    IDbConnection Create();
}
