/*
 * Records carrying the tab list with its notices, and the outcome of opening a tab.
 */
namespace Syrilio.QappCommands;
public sealed record QappTabNoticeDto(int CommandId, string Caption, string Message);
public sealed record QappTabsDto(IReadOnlyList<QappTabDto> Tabs, IReadOnlyList<QappTabNoticeDto> Notices);
public sealed record QappTabOpenDto(string Url, string Message, string ErrorMessage);
