/*
 * Attaches an uploaded file to an existing evento reached through a wizard link. The upload grant
 * is checked first, then the token, the modello and the token's document-upload flag. The evento's
 * template must then equal the token's MainId before DocumentiWriteService stores the file under
 * the resolved user id.
 */
using Dapper;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Documenti;

namespace Syrilio.Evento;

public sealed class WizardDocumentsService
{
    private readonly IQbwUrlTokenRepository _tokens;
    private readonly IModelloReader _modelli;
    private readonly WizardUserResolver _users;
    private readonly DocumentiWriteService _docs;
    private readonly IDbConnectionFactory _db;
    private readonly WizardUploadGrant _uploads;

    public WizardDocumentsService(
        IQbwUrlTokenRepository tokens,
        IModelloReader modelli,
        WizardUserResolver users,
        DocumentiWriteService docs,
        IDbConnectionFactory db,
        WizardUploadGrant uploads)
    {
        _tokens = tokens;
        _modelli = modelli;
        _users = users;
        _docs = docs;
        _db = db;
        _uploads = uploads;
    }

    public int Upload(string? info, int idEvento, string fileName, byte[] bytes, string? uploadToken)
    {
        // This grant check comes before the link is resolved, so an invalid upload token fails
        // even when the link itself is valid.
        _uploads.RequireValid(info, idEvento, uploadToken);
        var guid = info?.Trim();
        var token = string.IsNullOrEmpty(guid) ? null : _tokens.GetByGuid(guid);
        if (token == null) throw ApiException.NotFound("Link non valido o non più disponibile.");

        var c = _modelli.Get(token.Value.MainId);
        if (c == null || !c.StartFromQmobile) throw ApiException.NotFound("Link non valido o non più disponibile.");

        var cfg = UrlTokenInfoContent.Parse(token.Value.InfoContent);
        if (!cfg.AllowDocumentsUpload)
            throw ApiException.Validation("documenti", "Il caricamento documenti non è abilitato per questo link.");

        using (var cn = _db.Create())
        {
            // The nullable scalar is null when no evento row exists; null never equals MainId, so
            // an unknown evento also ends up as not found.
            var idTpl = cn.ExecuteScalar<int?>(
                "SELECT ID_TEMPLATE_EVENTO FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO = @idEvento",
                new { idEvento });
            // For example, evento 42 with template 7 is rejected on a link whose MainId is 9.
            if (idTpl != token.Value.MainId)
                throw ApiException.NotFound("Evento non valido per questo link.");
        }

        // The user id is resolved only after every check has passed, right before the write.
        int userId = _users.ResolveUserId(cfg.AnonymousLogin);
        return _docs.NewFile(DocumentiModules.Eventi, idEvento, fileName, bytes, userId);
    }
}
