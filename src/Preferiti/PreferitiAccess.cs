using Dapper;
using Syrilio.Auth;
using Syrilio.Collegamenti;
using Syrilio.Common.Visibility;
using Syrilio.Config;
using Syrilio.Documenti;

namespace Syrilio.Preferiti;

/// <summary>
/// Regola d'accesso del dominio Preferiti.
///
/// * Manutenzione dei preferiti «di sede»: riservata ai Pers3.
/// * Uso di un preferito: l'utente deve avere Execute sull'app puntata e
///   poter aprire l'oggetto puntato.
/// </summary>
public class PreferitiAccess
{
    private readonly CurrentUser     _current;
    private readonly RecordOpenGate  _open;
    private readonly CollegamentiRepository _collegamenti;
    private readonly DocumentiAccess _documenti;
    private readonly IDbConnectionFactory _db;

    public PreferitiAccess(CurrentUser current, RecordOpenGate open,
        CollegamentiRepository collegamenti, DocumentiAccess documenti, IDbConnectionFactory db)
    {
        _current = current;
        _open = open;
        _collegamenti = collegamenti;
        _documenti = documenti;
        _db = db;
    }

    /// <summary>Impostare/cancellare preferiti «di sede» (riservato ai Pers3).</summary>
    public virtual bool CanManageAziendali() => _current.MenuPers().Pers3;

    /// <summary>KORD delle app in cui l'utente ha almeno Execute — il cruscotto mostra solo quelle.</summary>
    public virtual IReadOnlyCollection<int> OpenableKords() => _current
        .PrivsForKordApps(PreferitiRules.Kords)
        .Where(p => p.Value.Execute)
        .Select(p => p.Key)
        .ToList();

    public virtual bool CanUse(int kordApp, int objId)
    {
        // Non-positive ids and apps outside PreferitiRules.Kords are refused before any permission
        // lookup or query.
        if (objId <= 0 || !PreferitiRules.Kords.Contains(kordApp)) return false;
        var idUtente = _current.RequireUser().Id;
        // Execute on the target app is required before any check on the object itself.
        if (!_current.PrivsForKordApp(kordApp).Execute) return false;
        // Documenti: l'oggetto puntato è la revisione, l'accesso si verifica
        // sul documento cui appartiene.
        if (kordApp == 12)
        {
            using var conn = _db.Create();
            // If no revision matches, the pattern fails and the result is false without calling
            // CanRead.
            return conn.ExecuteScalar<int?>(
                    "SELECT ID_DOCUMENTO FROM DOC_REVISIONI WHERE ID_REVISIONE = @objId",
                    new { objId }) is { } idDoc
                && _documenti.CanRead(idDoc);
        }
        // Kord 12 has already returned above, so it never reaches this switch. Apps covered by
        // RecordOpenRule use the open gate. All other apps fall back to collegamenti, which is the
        // only branch that uses the user id.
        return kordApp switch
        {
            _ when RecordOpenRule.Applies(kordApp) => _open.CanOpen(kordApp, objId),
            _ => _collegamenti.CanOpen(kordApp, objId, idUtente),
        };
    }
}
