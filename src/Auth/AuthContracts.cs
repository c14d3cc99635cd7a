/*
 * Contract that answers whether the user with a given numeric id is active.
 */
namespace Syrilio.Auth;

public interface IUtenteAttivo
{
    bool IsAttivo(int idUtente);
}
