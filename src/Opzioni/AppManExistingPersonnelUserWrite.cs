/*
 * Groups an employee id, login name and department id as immutable data.
 */
namespace Syrilio.Opzioni;

/// <summary>
/// Two instances are equal when all three values match.
/// </summary>
public sealed record AppManExistingPersonnelUserWrite(
    int EmployeeId,
    string LoginName,
    int DepartmentId);
