/*
 * Immutable records that carry one document's data into DocTagResolver.Resolve. List properties
 * default to empty arrays and Ruoli defaults to an empty DocTagRoleUsers. Because of this, a
 * context that sets only some properties can still be resolved without null checks on collections.
 * Scalar strings and dates are nullable, and the resolver turns them into empty text.
 */
namespace Syrilio.Documenti;

/// <summary>Modello singola revisione (storico). Read‑only.</summary>
public sealed record DocTagRevHistItem(
    int              NroRevisione,
    DateTime?        DataApprovazione,
    string?          Note);

/// <summary>Ruoli per un documento (utenti autorizzati per tipologia).</summary>
public sealed record DocTagRoleUsers
{
    /// <summary>
    /// Each role list defaults to an empty array. The resolver joins it with ", ", so an unset role
    /// gives an empty tag value, not a missing key.
    /// </summary>
    public IReadOnlyList<string> Modifica      { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Lettura       { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Inserimento   { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Revisione     { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Verifica      { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Approvazione  { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Distribuzione { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Admin         { get; init; } = Array.Empty<string>();
}

/// <summary>Contesto completo per la risoluzione dei tag del documento specifico.</summary>
public sealed record DocTagContext
{
    /// <summary>
    /// This is not nullable, so it defaults to 0, which yields REV "0" and REV00 "00".
    /// </summary>
    public int                          NroRevisione        { get; init; }
    public string?                      CodDocumento        { get; init; }
    public string?                      DescrDocumento      { get; init; }
    public string?                      TipoDocumento       { get; init; }
    public string?                      DescrDitta         { get; init; }
    public string?                      Note                { get; init; }
    public string?                      DocCollegati        { get; init; }
    public DateTime?                    DataInserimento     { get; init; }
    public string?                      UtenteInserimento  { get; init; }
    /// <summary>
    /// The resolver emits approval tags only when this has a value, even if UtenteApprovatore is
    /// set.
    /// </summary>
    public DateTime?                    DataApprovazione    { get; init; }
    public string?                      UtenteApprovatore   { get; init; }
    public DateTime?                    DataUltimaMod       { get; init; }
    /// <summary>
    /// Order matters here: the first item alone supplies DATA_VER. History entries keep their
    /// order, one per line in NOTE_COMPLETE.
    /// </summary>
    public IReadOnlyList<DocTagVerifica> Verifiche           { get; init; } = Array.Empty<DocTagVerifica>();
    public IReadOnlyList<DocTagRevHistItem> StoricoRevisioni { get; init; } = Array.Empty<DocTagRevHistItem>();
    /// <summary>
    /// Defaults to a new instance, so the resolver can read its lists directly.
    /// </summary>
    public DocTagRoleUsers               Ruoli             { get; init; } = new();
}
