/*
 * Declares immutable positional records that only carry data, such as a duplication request from
 * one source user to several targets with its per-category outcomes, plus default codes and named
 * options.
 */
using System.Collections.Generic;

namespace Syrilio.Opzioni;

public sealed record EventChecklistGeneratedEvent(int Id, string Description);
public sealed record AppManDuplicationUser(int Id, string Description, string Department, int EmployeeId, bool Active);
/// <summary>
/// Record equality compares these list fields by reference, so two requests holding equal but
/// separate lists are not equal.
/// </summary>
public sealed record AppManDuplicationWrite(int SourceUserId, IReadOnlyList<int> TargetUserIds, IReadOnlyList<string> Categories);
public sealed record AppManDuplicationCategoryResult(string Category, string Caption, bool Copied, string Message);
public sealed record AppManDuplicationResult(IReadOnlyList<AppManDuplicationCategoryResult> Categories);
public sealed record AppManNamedOption(int Id, string Description);
public sealed record AppManUserDefaults(string CodePrefix, IReadOnlyList<AppManNamedOption> Departments, IReadOnlyList<AppManNamedOption> Companies);
public sealed record AppManPersonnelType(int Id, string Description);
