using System;
using System.Collections.Generic;

namespace Syrilio.Progetti;

/// <summary>
/// Sorgente typed di un Progetto da clonare completamente.
/// Clonabile e testabile senza DB.
/// </summary>
public sealed record ProgettoDupSource(
    DupSourceHeader Header,
    IReadOnlyList<DupSourceRequisito> Requisiti,
    IReadOnlyList<DupSourceInterfaccia> Interfacce,
    IReadOnlyList<DupSourceFase> Fasi,
    IReadOnlyList<DupSourceInterfFase> InterfacceFasi,
    IReadOnlyList<DupSourceRiesame> Riesami);

/// <summary>Input del nuovo progetto (Header) per la deep clone.</summary>
public sealed record DupNewHeader(
    int IdProgetto,
    int? IdProgettoPadre,
    int? IdTipoProgetto,
    int? IdTipoPriorita,
    int? IdConto,
    int? IdArticolo,
    string? Cod,
    string? Descr,
    int? IdCartellaDoc,
    string? CartellaEsterna,
    string? Note,
    string? NoteTxt,
    string? NoteHtml,
    int IdResponsabile,
    DateTime DataInizio);

/// <summary>
/// Mapping vecchio requisito (dal sorgente) -> nuovo IdRequisito (dal target).
/// </summary>
public sealed record DupNewRequisito(
    int IdRequisito,
    DupSourceRequisito Source);

/// <summary>
/// Mapping vecchia interfaccia -> nuovo IdInterf.
/// </summary>
public sealed record DupNewInterfaccia(
    int IdInterf,
    DupSourceInterfaccia Source);
