namespace Syrilio.Progetti;

/// <summary>
/// Pure decision logic for appending the project's responsabile as a dipendente-type
/// interfaccia after a successful phase insert.
///
/// The responsabile is appended if all of the following hold:
///   - the project has a responsabile dipendente
///   - some phase of the project has the SAME responsabile (fase resp == project resp)
///   - the project does not already carry a dipendente-type interfaccia for that resp
///
/// This struct isolates that decision (testable in isolation, no SQL) from the
/// effectful insert. The struct takes the project's resp, the responsabili of every
/// existing or newly-inserted fase, and the existing project interfacce rows.
/// It returns whether to append + the id.
/// </summary>
public static class ResponsabileAutoAppend
{
    /// <summary>Minimal projection of a project interfaccia row used for the dipendente check.</summary>
    public readonly record struct Interfaccia(bool Dipendente, int? IdDipendente);

    /// <summary>
    /// IdDipendente is meaningful only when ShouldAppend is true; None carries 0.
    /// </summary>
    public readonly record struct Decision(bool ShouldAppend, int IdDipendente)
    {
        public static readonly Decision None = new(false, 0);
    }

    public static Decision Decide(
        int? projectRespDipendenteId,
        IEnumerable<int?> faseResponsabileIds,
        IEnumerable<Interfaccia> existingInterfacce)
    {
        if (projectRespDipendenteId is not int resp)
            return Decision.None;

        // One matching fase is enough. Null fase ids never equal resp, so fasi without a
        // responsabile are ignored.
        if (!faseResponsabileIds.Any(id => id == resp))
            return Decision.None;

        // Only dipendente-type rows count, so a non-dipendente interfaccia with the same id does
        // not block the append.
        var alreadyLinked = existingInterfacce.Any(i => i.Dipendente && i.IdDipendente == resp);
        return alreadyLinked ? Decision.None : new Decision(true, resp);
    }
}
