/*
 * Carries a tipo's description and its four yes/no flags.
 */
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Progetti;

public sealed record InterfTipoFlags(string Descr, bool Funzione, bool Dipendente, bool Cliente, bool Fornitore);
