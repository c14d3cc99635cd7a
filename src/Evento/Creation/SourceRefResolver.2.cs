using System.Data;
using Dapper;
using Syrilio.Config;
using Syrilio.Evento.Domain;

namespace Syrilio.Evento.Creation;

/// <summary>
/// The reference-chooser step of evento creation, and its safety net: decides WHICH kind of
/// condivisione a new event from a document or procedure starts — asking the user when more than one
/// could apply, refusing a kind the model does not map to the source module, and proving the chosen
/// kind is compatible with the source document's TYPE. Pure of HTTP:
/// the caller turns the result into its own response shape, so every screen answers with one voice.
/// </summary>
public sealed class SourceRefResolver
{
    private readonly IDbConnectionFactory _db;
    public SourceRefResolver(IDbConnectionFactory db) => _db = db;

    // MODULE_KORD_ID 14 is Eventi: the only owner a NEW event's reference anchor may come from.
    private const int KordEventi = 14;

    /// <summary>Resolves the kind of condivisione, for the chooser and its HTTP safety net alike.
    /// <paramref name="chosenRefType"/> null lets ONE mapped kind resolve by itself and asks when
    /// there are several; a given value is refused when the model does not map it to the source
    /// module. <paramref name="tipoId"/> is the source document's TYPE.</summary>
    public SourceRefResolution Resolve(int modelloId, int sourceKord, int tipoId, int? chosenRefType)
    {
        using var conn = _db.Create();
        conn.Open();
        // A hidden modello class is refused before any reference lookup, so no kind of a hidden
        // template is ever offered.
        EventoCreationValidator.EnsureClasseVisible(
            conn.ExecuteScalar<int>(HiddenClass.ModelloIsHiddenSql, new { id = modelloId }) == 1);
        // DISTINCT keeps a kind mapped by several template rows from looking like several choices.
        var mapped = conn.Query<int>(
            @"select DISTINCT ETR.ID_EVA_REFERENCE_TYPES from EVA_TEMPL_REFERENCE ETR
               INNER JOIN EVA_REFERENCE_TYPES ERT ON ERT.ID_EVA_REFERENCE_TYPES = ETR.ID_EVA_REFERENCE_TYPES
               WHERE ETR.ID_TEMPLATE_EVENTO = @modelloId
                 AND ERT.MODULE_KORD_ID = @kordEventi AND ERT.KORD_APP = @sourceKord",
            new { modelloId, kordEventi = KordEventi, sourceKord }).ToList();
        // No kind mapped for the source module: the same message as for a refused choice.
        if (mapped.Count == 0)
            return SourceRefResolution.Error(SourceRefMessages.NoRefDefined(ModuleName(sourceKord)));
        int refType;
        if (chosenRefType is { } chosen)
        {
            // A client-supplied kind outside the mapped set is refused, so the chooser cannot be
            // bypassed.
            if (!mapped.Contains(chosen))
                return SourceRefResolution.Error(SourceRefMessages.NoRefDefined(ModuleName(sourceKord)));
            refType = chosen;
        }
        else if (mapped.Count > 1)
        {
            // Several kinds fit: the user chooses among them.
            var options = conn.Query<SourceRefOption>(
                @"select DISTINCT ETR.ID_EVA_REFERENCE_TYPES AS IdReferenceType,
                         ERT.REF_NAME AS RefName, ERT.REF_DESCRIPTION AS RefDescription
                    from EVA_TEMPL_REFERENCE ETR
                   INNER JOIN EVA_REFERENCE_TYPES ERT ON ERT.ID_EVA_REFERENCE_TYPES = ETR.ID_EVA_REFERENCE_TYPES
                   where ETR.ID_TEMPLATE_EVENTO = @modelloId
                     AND ERT.MODULE_KORD_ID = @kordEventi AND ERT.KORD_APP = @sourceKord
                   order by ERT.REF_NAME",
                new { modelloId, kordEventi = KordEventi, sourceKord }).ToList();
            // The chooser returns without the TYPE check below; that check runs on the follow-up
            // call with the chosen kind.
            return SourceRefResolution.Choose(options);
        }
        else
        {
            // Exactly one mapped kind resolves without asking.
            refType = mapped[0];
        }
        // Safety net: the resolved kind must be registered for the document's TYPE,
        // or be a common kind.
        var resolvable = conn.ExecuteScalar<int?>(
            @"SELECT TOP 1 1 FROM (
                  SELECT ID_EVA_REFERENCE_TYPES FROM EVA_REF_MODULE_TYPE
                   WHERE ID_EVA_REFERENCE_TYPES = @refType AND ID_TIPO = @tipoId
                  UNION
                  SELECT ID_EVA_REFERENCE_TYPES FROM EVA_REFERENCE_TYPES
                   WHERE ID_EVA_REFERENCE_TYPES = @refType AND IS_COMMON = 'Y') x",
            new { refType, tipoId });
        // Neither registered for the TYPE nor common: the message names the kind, the module and
        // the TYPE; a missing name reads as empty.
        if (resolvable is null)
            return SourceRefResolution.Error(SourceRefMessages.WrongSourceType(
                ReferenceName(conn, refType), ModuleName(sourceKord), TipoDescr(conn, sourceKord, tipoId)));
        return SourceRefResolution.Ok(refType);
    }

    private static string ReferenceName(IDbConnection conn, int refType) =>
        conn.ExecuteScalar<string>(
            "SELECT REF_NAME FROM EVA_REFERENCE_TYPES WHERE ID_EVA_REFERENCE_TYPES = @refType",
            new { refType }) ?? "";

    private static string TipoDescr(IDbConnection conn, int kord, int tipoId) =>
        conn.ExecuteScalar<string>(
            "SELECT DESCR_TIPO FROM V_MODULE_TIPI WHERE KORD_APP = @kord AND ID_TIPO = @tipoId",
            new { kord, tipoId }) ?? "";

    // Registry module kord → Italian name, for the diagnostics' quoted thing;
    // unknown kinds fall back to "modulo {kord}".
    private static readonly IReadOnlyDictionary<int, string> ModuleNames = new Dictionary<int, string>
    {
        [4] = "Articoli",
        [5] = "Clienti e Fornitori",
        [6] = "Funzioni",
        [7] = "Personale",
        [12] = "Documenti",
        [KordEventi] = "Eventi",
        [20] = "Addestramenti",
        [22] = "Altre anagrafiche",
        [38] = "Progetti",
        [46] = "Privati"
    };

    /// <summary>
    /// Unknown kord 99 reads "modulo 99".
    /// </summary>
    private static string ModuleName(int kord) =>
        ModuleNames.TryGetValue(kord, out var name) ? name : $"modulo {kord}";
}
