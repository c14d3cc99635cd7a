/*
 * Declares two positional records that only carry data, with value equality and init-only
 * properties.
 */
namespace Syrilio.Progetti;

public sealed record RegFaseEditorSaveInput(
    string DataInizio,
    int PercAvanzamento,
    System.Collections.Generic.List<RegFaseChecklistInput> Checklist);

/// <summary>
/// OraInizio and OraFine are nullable while Ore is not, so hours exist even without start and end
/// times.
/// </summary>
public sealed record RegUltimaAttivita(
    int IdTipoAttivita,
    string DescrAttivita,
    bool BloccoOre,
    double? OraInizio,
    double? OraFine,
    decimal Ore,
    int IdDipendente,
    string DescrDipendente,
    decimal CostoOrario,
    bool Programmata,
    int? IdProgetto,
    int? IdFase,
    string CodProgetto,
    string DescrProgetto,
    string CodFase,
    string DescrTipoFase,
    bool ProjectValidForDay);
