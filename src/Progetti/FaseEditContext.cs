namespace Syrilio.Progetti;

/// <summary>
/// The caller's authority when editing a phase: the caller's permissions and whether the caller
/// is the project's responsabile. Two rules live here: the Ricavi gate (<c>Pers4 &amp;&amp;
/// (Pers1 || Pers2 || isResp)</c>) and the authority over a phase at 100%.
/// </summary>
public sealed record FaseEditContext(bool Pers1, bool Pers2, bool Pers4, bool IsProjectResponsabile,
    int UserId = 0)
{
    /// <summary>
    /// Authority over the Ricavi of the phase: the phase's sub-module is visible (<c>Pers4</c>)
    /// and the caller holds <c>Pers1</c>, <c>Pers2</c> or the project's responsibility.
    /// Distinct from <see cref="MoneyAt100"/>.
    /// </summary>
    public bool RicaviGate => Pers4 && (Pers1 || Pers2 || IsProjectResponsabile);

    /// <summary>
    /// A phase that has reached 100% can only be saved by <c>Pers1</c> or the project's
    /// responsibility. Never repeat <c>Pers1 || IsProjectResponsabile</c> at the use sites.
    /// </summary>
    public bool MoneyAt100 => Pers1 || IsProjectResponsabile;
}
