/*
 * Declares immutable positional records that carry counts, flags and personnel rows as plain data,
 * with no logic of their own.
 */
namespace Syrilio.Opzioni;

/// <summary>
/// Record equality compares NesUserIds by list reference, so two summaries holding equal ids in
/// different lists are not equal.
/// </summary>
public sealed record AppManUserSummary(
    string CodePrefix,
    int LoginUsers,
    int LicenseCount,
    bool ProfileFeatures,
    bool MailSenderEnabled,
    bool LightLoginEnabled,
    string AdminUserName,
    IReadOnlyList<int> NesUserIds);

public sealed record AppManPersonnelCandidate(
    int EmployeeId,
    string Surname,
    string Name,
    string PersonnelType,
    string SuggestedLogin);

public sealed record AppManUserWizardData(
    string CodePrefix,
    int LoginUsers,
    int LicenseCount,
    bool ProfileFeatures,
    bool MailSenderEnabled,
    bool LightLoginEnabled,
    IReadOnlyList<AppManNamedOption> Departments,
    IReadOnlyList<AppManPersonnelType> PersonnelTypes,
    IReadOnlyList<AppManPersonnelCandidate> Personnel);

/// <summary>
/// Carries type and department as ids, while the candidate record carries the type as text.
/// </summary>
public sealed record AppManNewPersonnelUserWrite(
    string Surname,
    string Name,
    int PersonnelTypeId,
    string LoginName,
    int DepartmentId);
