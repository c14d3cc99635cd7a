using Syrilio.Common;

namespace Syrilio.Interventi;

/// <summary>
/// Input del salvataggio della checklist: gli elementi noti che il client sceglie di mostrare
/// ma ha trovato scollegati (vedi <c>InterventoChecklistService.Get</c>) vanno re-inviati, con le
/// righe — così il server li ricollega. Una riga orfana non re-inviata viene scollegata.
/// </summary>
public sealed record InterventoChecklistSaveInput(
    IReadOnlyList<InterventoChecklistRow> Rows,
    IReadOnlyList<KnownRow>? Known = null);
