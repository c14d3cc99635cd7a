using Dapper;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Interventi;

/// <summary>
/// A person who takes part in an event, as an id/description option.
/// </summary>
public sealed record InterventoOption(int Id, string Descr);
