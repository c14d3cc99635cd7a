namespace Syrilio.Auth;

/// <summary>
/// Reports whether a user id counts as active; callers pass the numeric user id.
/// </summary>
public interface IUtenteAttivo
{
    bool IsAttivo(int idUtente);
}

/// <summary>
/// Operation kinds a permission check can ask about.
/// </summary>
public enum Perm
{
    Execute,
    Insert,
    Update,
    Delete,
}
