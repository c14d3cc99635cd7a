/*
 * Turns a QApp command into the URL that opens a dashboard tab, or into a message. The command is
 * resolved, its handler is pinged in mode "P", and, when the parameters ask for it, the QApp is
 * asked for consent in mode "A" with a freshly minted token. Only after these checks is the launch
 * URL built.
 */
using Syrilio.QappCommands;
using Syrilio.QappCommands.Domain;
using Syrilio.QappLaunch;

namespace Syrilio.Cruscotti;

/// <summary>Apre i cruscotti QApp: verifica l'indirizzo e la raggiungibilità della QApp (ping), chiede il permesso alla QApp
/// quando i parametri del comando lo richiedono (<c>ask-for-permission</c>) e restituisce l'URL di apertura costruito da
/// <see cref="QappLaunchService.CommandUrl"/>, oppure il messaggio da mostrare.</summary>
public class CruscottoQappService(CruscottoQappRepository repo, QappLaunchService launch, QappHttpClient qapp)
{
    const string PermissionDenied = "La QApp non consente l'apertura.";

    public virtual async Task<QappTabOpenDto?> OpenAsync(int idQappCommand, int idQuery, int userId, CancellationToken ct)
    {
        var info = repo.Resolve(idQappCommand);
        // Null rather than a DTO means the command is unknown or its URL is not launchable.
        if (info is null || !QappLaunchUrl.IsLaunchable(info.WebUrl)) return null;
        var name = string.IsNullOrWhiteSpace(info.QappName) ? "QApp" : info.QappName!;
        // The ping URI has no command, main id or token; null means the web URL yields no handler.
        var handler = QappEndpoint.HandlerUri(info.WebUrl!, "", "", "", "P");
        if (handler is null)
            return new QappTabOpenDto(null, null, $"La QApp «{name}» non ha un indirizzo web valido.");
        var ping = await qapp.PingAsync(name, handler, idQappCommand, ct);
        if (!ping.Ok) return new QappTabOpenDto(null, null, ping.ErrorMessage);

        var mainId = QappLaunchUrl.ComposeMainId(idQuery, userId);
        var p = CmdParamsReader.Read(info.CmdParams);

        // Null parameters skip the consent step and are reported at the end, after the ping.
        if (p?.AskForPermission == true)
        {
            // The address is checked without a token, so a token is minted only for a URI that
            // will be built.
            if (QappEndpoint.HandlerUri(info.WebUrl!, p.UrlCommand, mainId, "", "A") is null)
                return new QappTabOpenDto(null, null, $"La QApp «{name}» non ha un indirizzo web valido.");
            var uri = QappEndpoint.HandlerUri(info.WebUrl!, p.UrlCommand, mainId, launch.MintToken(userId), "A")!;
            var answer = await qapp.CallAsync(name, uri, idQappCommand, "A", ct);
            var decision = QappAskRules.Decide(answer, PermissionDenied);
            if (!decision.Proceed) return new QappTabOpenDto(null, decision.Message, decision.ErrorMessage);
        }

        // Cancellation is checked again after the awaited calls, before the URL is composed.
        ct.ThrowIfCancellationRequested();

        if (p is null) return new QappTabOpenDto(null, null, $"La QApp «{name}» ha parametri comando non validi.");
        return new QappTabOpenDto(launch.CommandUrl(info.WebUrl!, p, mainId, userId), null, null);
    }
}
