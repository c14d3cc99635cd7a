namespace Syrilio.Organigrammi;

/// <summary>
/// Form data submitted to create a new organigramma: its description and
/// the optional parent node.
/// </summary>
public sealed record OrganigrammaCreateForm(
    string Descr,
    int?   IdPadre)
{
}
