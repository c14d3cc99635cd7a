/*
 * Maps a numeric KORDAPP value to the SPA route prefix and workspace used by an OPEN_MODULE
 * launch, with For as the only public lookup over a fixed private table. Every listed entry uses
 * PrivApp 0 with GateByKordApp set, and codes missing from the table yield no target.
 */
using System.Collections.Generic;

namespace Syrilio.OpenModule
{
    /// <summary>Target of an OPEN_MODULE launch for a given KORDAPP: the SPA route
    /// prefix and the workspace (priv_App) to activate.</summary>
    public sealed record ModuleTarget(string RoutePrefix, int PrivApp, bool GateByKordApp = false);


    /// <summary>KORDAPP -> module target. The KORDAPP is compared numerically.</summary>
    public static class OpenModuleMap
    {
        /// <summary>
        /// TryGetValue turns a miss into null, so For(5) gives the "clienti" target while For(9)
        /// gives null and callers must handle that case.
        /// </summary>
        public static ModuleTarget? For(int kordApp) => Map.TryGetValue(kordApp, out var target) ? target : null;

        /// <summary>
        /// Built once when the type initializes, before For can run, and a duplicate key here would
        /// make Dictionary.Add throw during that initialization.
        /// </summary>
        private static readonly IReadOnlyDictionary<int, ModuleTarget> Map = new Dictionary<int, ModuleTarget>
        {
            { 5,  new ModuleTarget("clienti",           0, GateByKordApp: true) },
            { 7,  new ModuleTarget("personale",         0, GateByKordApp: true) },
            { 6,  new ModuleTarget("funzioni",          0, GateByKordApp: true) },
            { 4,  new ModuleTarget("articoli",          0, GateByKordApp: true) },
            { 14, new ModuleTarget("eventi",            0, GateByKordApp: true) },
            { 15, new ModuleTarget("modelli",           0, GateByKordApp: true) },
            { 8,  new ModuleTarget("organigrammi",      0, GateByKordApp: true) },
            { 69, new ModuleTarget("cruscotti",         0, GateByKordApp: true) },
            { 38, new ModuleTarget("progetti",          0, GateByKordApp: true) },
            { 22, new ModuleTarget("altre-anagrafiche", 0, GateByKordApp: true) },
            { 46, new ModuleTarget("privati",           0, GateByKordApp: true) },
        };
    }
}
