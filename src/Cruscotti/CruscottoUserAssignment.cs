using System.Collections.Generic;

namespace Syrilio.Cruscotti
{
    /// <summary>
    /// Dati del form di assegnazione utenti (<c>pnlWUserLRelayAssign</c>):
    /// liste utenti ed eventuali dipendenti ancora slegati.
    /// </summary>
    public sealed record CruscottoDataUsersDto(
        List<CruscottoUserDto> Users,
        List<CruscottoEmployeeUserDto> Employees);

    /// <summary>
    /// Riga di <c>sp_cruscotti_select_employee_user</c>: un dipendente
    /// (<c>IdDipendente</c>) già legato a un utente (<c>IdUtente</c>).
    /// </summary>
    public sealed record CruscottoEmployeeUserDto(int IdDipendente, int IdUtente);
}
