/*
 * Maps each Perm value to the matching flag on a Privilegi record; any undefined value is denied.
 */
namespace Syrilio.Auth;

public enum Perm { Execute, Insert, Update, Delete }

public static class PermExtensions
{
    public static bool GrantedBy(this Perm perm, Syrilio.Privilegi.Privilegi p) => perm switch
    {
        Perm.Execute => p.Execute,
        Perm.Insert => p.Insert,
        Perm.Update => p.Update,
        Perm.Delete => p.Delete,
        _ => false
    };
}
