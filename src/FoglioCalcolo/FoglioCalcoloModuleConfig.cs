/*
 * Wraps a module code in a record that the repository reads, and offers shared instances for three
 * of the modules.
 */
using Syrilio.Common;

namespace Syrilio.FoglioCalcolo;

/// <summary>FoglioCalcoloModuleConfig.</summary>
public sealed record FoglioCalcoloModuleConfig(int KordApp);

public static class FoglioCalcoloModules
{
    public static readonly FoglioCalcoloModuleConfig Clifor = new(KordApps.Clifor);
    public static readonly FoglioCalcoloModuleConfig Personale = new(KordApps.Personale);
    public static readonly FoglioCalcoloModuleConfig Funzioni = new(KordApps.Funzioni);
}
