/*
 * Maps an NGT_UTENTI row into an immutable user and derives login and privilege checks from it.
 * Only the value 'Y' makes a flag column true.
 */
using System.Collections.Generic;
using Syrilio.Common;

namespace Syrilio.User;

public record Utente(int Id, string CodUtente, string DescrUtente, bool Attivo, bool CanLogin,
    int? IdDipendente, int TipoUtente = 0, bool LightLogin = false, bool NesUser = false)
{
    /// <summary>
    /// A missing TIPO_UTENTE becomes 0, which gives neither elevated nor administrator rights.
    /// LightKords is not set here, so it stays null.
    /// </summary>
    public static Utente FromRow(IDictionary<string, object?> row) => new(
        Cols.IntOr(row, "ID_UTENTE", 0), Cols.Str(row, "COD_UTENTE"), Cols.Str(row, "DESCR_UTENTE"),
        Cols.IsY(row, "ATTIVO"), Cols.IsY(row, "CAN_LOGIN"), Cols.Integer(row, "ID_DIPENDENTE"),
        Cols.IntOr(row, "TIPO_UTENTE", 0), Cols.IsY(row, "LIGHT_LOGIN"), Cols.IsY(row, "IS_NES_UTENTE"));

    /// <summary>Id delle kord (centri di costo) per la visibilità in Light login.
    /// Ignorato se LightLogin è false.</summary>
    public IReadOnlyList<int> LightKords { get; init; }

    /// <summary>
    /// Both ATTIVO and CAN_LOGIN must be 'Y'. For example, an active user with CAN_LOGIN 'N' is
    /// refused.
    /// </summary>
    public bool IsLoginAllowed() => Attivo && CanLogin;
    /// <summary>TIPO_UTENTE 1/2 = utente con permessi elevati.</summary>
    public bool IsElevated => TipoUtente is 1 or 2;

    /// <summary>Amministratore (TipoUtente=2).</summary>
    public bool IsAdministrator => TipoUtente == 2;
}
