/*
 * Immutable records describing option areas and their sections with permission flags, plus request
 * payloads for a connection test and an administrator password, and MFA enrollment state.
 */
namespace Syrilio.Opzioni;

public sealed record OpzioniPrivileges(bool Execute, bool Insert, bool Update, bool Delete);
public sealed record OpzioniSectionInfo(string Key, string Caption, bool CanInsert, bool CanUpdate, bool CanDelete, bool Special, IReadOnlyList<string> PopupActions);
/// <summary>
/// Record equality compares Sections by list reference rather than by item, so two areas holding
/// the same sections may still be unequal.
/// </summary>
public sealed record OpzioniAreaInfo(string Key, string Caption, string Icon, int KordApp, OpzioniPrivileges Privileges, IReadOnlyList<OpzioniSectionInfo> Sections);
public sealed record AppManConnectionTestWrite(string Username, string Password);
public sealed record GeneralAdministratorPasswordWrite(string Password);
public sealed record AppManMfaState(bool Enabled, IReadOnlyList<Syrilio.Mfa.MfaEnrolledUser> Enrolled);
