namespace Syrilio.Evento;

/// <summary>Riga informativa dell'evento: stato eva (se presente) e campi modello.</summary>
public sealed record EventoPublicInfoRow(
    string Guid,
    int? StatusId,
    string? StatusDescr,
    string? Notes,
    int ModelloId,
    int IdClasse,
    int IdUtenteResp);

/// <summary>Esito dell'accesso senza token: p.es. se la riga Eva non esiste (<c>NotFound</c>).</summary>
public sealed record EventoPublicInfoLookup(
    bool EventExists,
    EventoPublicInfoRow? Info)
{
    /// <summary>
    /// EventExists wins over Info: with no event the answer is NotFound even if Info is set; an
    /// existing event without a row gives NoContent, so callers can tell a missing event from empty
    /// status.
    /// </summary>
    public PublicInfoAnswer Answer =>
        !EventExists
            ? PublicInfoAnswer.NotFound
            : Info is null
                ? PublicInfoAnswer.NoContent
                : PublicInfoAnswer.Ok;
}

/// <summary>Mappatura tipicizzata per <c>Q_Eva</c> da questo endpoint.</summary>
public sealed record EventoPublicInfoForm(
    int IdEvaPublicStatus,
    string? Notes);
