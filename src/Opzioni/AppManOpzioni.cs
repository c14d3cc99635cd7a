/*
 * Declares two immutable positional records that carry plain data and compare by value rather than
 * by reference.
 */
namespace Syrilio.Opzioni
{
    /// <summary>
    /// TemporaryPassword is an ordinary positional property, so the record's generated ToString
    /// prints it along with every other field.
    /// </summary>
    public sealed record AppManUserCreate(string Code, string Description, int DepartmentId, int UserType,
        bool Active, bool DesignReport, bool SharedAbsolute, int CompanyId, bool CompanyAdmin, bool CanLogin,
        bool LightLogin, bool EmailNotifications, bool Templates, bool CanLoginTagApp, bool NesUser, string TemporaryPassword);

    public sealed record AppManQAppDeleteInfo(int Id, string Name, string Description, string WebUrl);
}
