using Syrilio.QappCommands.Domain;

namespace Syrilio.QappLaunch;

/// <summary>Esito di /qapp/launch-url. Url valorizzato solo per Ok.</summary>
public sealed record QappLaunchResult(QappLaunchOutcome Outcome, string? Url);

/// <summary>
/// Il lancio delle app: l'app riceve CMD=LOGIN&TKN= e carica l'utente dal token
/// in NGT_TOKENS. Qui si verifica il gate e si valorizza il token in NGT_TOKENS.
/// </summary>
public class QappLaunchService
{
    private readonly QappLaunchRepository _repo;
    public QappLaunchService(QappLaunchRepository repo) { _repo = repo; }

    /// <summary>Url di lancio di un'applicazione per l'utente corrente: risolve la
    /// riga dell'app, verifica il gate e il WebUrl, poi emette il token e compone
    /// l'Url di login.</summary>
    public virtual QappLaunchResult LaunchUrl(int userId, int idApplicazione)
    {
        // The checks run in this order: not found, then forbidden, then no WebUrl. A forbidden app
        // therefore gets Forbidden even if its WebUrl is empty.
        var row = _repo.Resolve(userId, idApplicazione);
        if (row is null) return new QappLaunchResult(QappLaunchOutcome.NotFound, null);
        if (!QappLaunchGate.CanLaunch(row)) return new QappLaunchResult(QappLaunchOutcome.Forbidden, null);
        if (!QappLaunchUrl.IsLaunchable(row.WebUrl)) return new QappLaunchResult(QappLaunchOutcome.NoWebUrl, null);
        // The token is created only after every check passes, so refused requests leave no rows in
        // NGT_TOKENS.
        var token = _repo.MintToken(userId);
        return new QappLaunchResult(QappLaunchOutcome.Ok, QappLaunchUrl.ComposeLogin(row.WebUrl, token));
    }

    /// <summary>Mint solo del token (senza riga app, senza gate).</summary>
    public virtual string MintToken(int userId) => _repo.MintToken(userId);

    /// <summary>Url del comando per una riga qdn_jobs dell'app.</summary>
    public virtual string? CommandUrl(string? webUrl, string cmdParamsJson, string mainId, int userId)
    {
        // If the cmd_params cannot be read, the result is null and no token is created.
        var p = CmdParamsReader.Read(cmdParamsJson);
        return p is null ? null : CommandUrl(webUrl, p, mainId, userId);
    }

    /// <summary>Url F5 del comando: WebUrl + ?CMD=LOGIN&TKN= + &QAPP_CMD= +
    /// &MAIN_ID= + &mode=N. Null se il WebUrl non è utilizzabile.</summary>
    public virtual string? CommandUrl(string? webUrl, CmdParams parameters, string mainId, int userId)
    {
        // The WebUrl is checked before the token is created. The ! below relies on that check.
        if (!QappLaunchUrl.IsLaunchable(webUrl)) return null;
        var token = _repo.MintToken(userId);
        return QappLaunchUrl.ComposeCommand(webUrl!, token, parameters.UrlCommand, mainId);
    }
}
