/*
 * Immutable records that carry event-creation data: a template's settings, the result of resolving
 * a responsible user with two candidate lists, and whether a first executor is needed, with two
 * lists of id–description pairs.
 */
using Syrilio.Evento.Workflow;

namespace Syrilio.Evento.Creation;

/// <summary>
/// ClasseHidden is the only parameter with a default, so callers can omit it and get false.
/// </summary>
public sealed record ModelloCreationInfo(
    int Id,
    int IdClasse,
    int? IdAmbito,
    int? IdTipologia,
    int? IdUtenteResp,
    bool RespIsFunction,
    string DescrTemplate,
    string DescrTitolo,
    string DescrEvento,
    string DescrEventoHtml,
    string Instructions,
    decimal CostoFisso,
    string WorkflowType,
    bool Attivo,
    bool SupportPublicInfo,
    string CodClasse,
    string OpzioniCodice,
    bool CodAnno,
    bool ClasseHidden = false);

/// <summary>
/// Status is a plain string, and IdUtente is nullable.
/// </summary>
public sealed record ResolveResponsabileResult(
    string Status,
    int? IdUtente,
    IReadOnlyList<RespCandidate> Candidates,
    IReadOnlyList<RespCandidate> UtentiAttivi);

public sealed record ExecCandidate(int Id, string Descr);

public sealed record ResolveFirstExecutorResult(
    bool Needed,
    IReadOnlyList<ExecCandidate> Dipendenti,
    IReadOnlyList<ExecCandidate> Funzioni);
