/*
 * QApp launch results: not found, forbidden, no web URL, or ok.
 */
namespace Syrilio.QappLaunch;

public enum QappLaunchOutcome
{
    NotFound,
    Forbidden,
    NoWebUrl,
    Ok,
}
