using Syrilio.Common;

namespace Syrilio.Evento;

/// <summary>A document linked to an event (EVA_DOCUMENTI joined to DOC_DOCUMENTI).</summary>
public sealed record EventoDocumento(int Id, string? Cod, string? Descr, string? Note, int? IdRevisione)
{
    public static EventoDocumento FromRow(IDictionary<string, object?> r) => new(
        Cols.IntOr(r, "ID_DOCUMENTO", 0), Cols.Str(r, "COD_DOCUMENTO"), Cols.Str(r, "DESCR_DOCUMENTO"),
        Cols.Str(r, "NOTE"), Cols.Integer(r, "ID_REVISIONE"));
}

/// <summary>One result selectable when signing a workflow disposition.</summary>
public sealed record FirmaWorkflowEsito(int Id, string? Descr, bool IsStop, bool NeedsGravita, bool NextMultiple);

/// <summary>The results of the step being signed and the gravità of the event's class.</summary>
public sealed record FirmaWorkflowOptions(List<FirmaWorkflowEsito> Esiti, List<EventoGravita> Gravita);

/// <summary>Whether closing the event is offered after a simple signature, with its title and date.</summary>
public sealed record EventoFirmaSempliceResult(bool Offer, string? Titolo, DateTime? DataEvento);

/// <summary>An activity seeded by a multiple next step: due date, times, description and executor.</summary>
public sealed record FirmaMultipleSeed(DateTime DataPrevista, double? StartTime, double? EndTime, string Descr, int? ExecutorId, bool IsFunction);

/// <summary>Body of the revert of a child event's esito on a checklist question.</summary>
public sealed record RevertChildEsitoInput(int ExpectedEsito, int? PreviousEsito);

/// <summary>Email addresses an automatic disposizione notification reaches, by recipient kind.</summary>
public sealed record NotificaDestinatariResult(List<string> Responsabile, List<string> RifPersonale, List<string> RifClifor);
