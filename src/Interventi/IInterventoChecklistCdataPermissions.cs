namespace Syrilio.Interventi;

/// <summary>
/// The custom-data field ids of a cespite the current user may edit from the checklist.
/// </summary>
public interface IInterventoChecklistCdataPermissions
{
    IReadOnlySet<int> EditableFieldIds(int cespiteId);
}
