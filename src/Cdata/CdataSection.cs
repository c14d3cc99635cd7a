using Dapper;
using Syrilio.Common;
using Syrilio.Config;
namespace Syrilio.Cdata;
/// <summary>Una <c>CDATA_SECTIONS</c>.</summary>
public sealed record CdataSection(int Id, string Name, IReadOnlyList<CdataField> Fields);
/// <summary>
/// Both conditions must hold: the section is common or assigned to the type, and the user has
/// personal-data rights or the profile lists the section.
/// </summary>
public static class CdataSectionVisibility
{
    /// <summary>Visibilità sezione: Comune E/O assegnata al Tipo;
    /// e (dati personali → tutte; altrimenti → solo se il profilo la consente).</summary>
    public static bool IsVisible(bool isCommon, IReadOnlySet<int> assignedTypes, int typeId,
        bool hasDatiP, IReadOnlySet<int> userPermittedSections, int sectionId)
        => (isCommon || assignedTypes.Contains(typeId))
           & (hasDatiP || userPermittedSections.Contains(sectionId));
}
