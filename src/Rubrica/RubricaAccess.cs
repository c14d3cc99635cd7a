namespace Syrilio.Rubrica;

/// <summary>
/// Written for RubricaAccessService and RubricaController: Execute of the address book and the
/// visible lists, one Pers flag each (Pers1 clienti, Pers2 fornitori, Pers3 personale, Pers4 privati).
/// </summary>
public sealed record RubricaAccess(bool Execute, bool Clienti, bool Fornitori, bool Personale, bool Privati, bool DatiP)
{
    public static RubricaAccess From(bool execute, bool pers1, bool pers2, bool pers3, bool pers4, bool datiP)
        => new(execute, pers1, pers2, pers3, pers4, datiP);
}
