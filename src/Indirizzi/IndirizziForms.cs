using Syrilio.Common;

namespace Syrilio.Indirizzi;

/// <summary>Un indirizzo della griglia. Key &lt;0 = nuovo.</summary>
public sealed record IndirizzoNodeForm(
    int Key,
    int? IdTipoIndirizzo,
    string? RagioneSociale,
    string? DescrIndirizzo,
    string? Indirizzo,
    string? Cap,
    string? Comune,
    string? CodProvincia,
    string? CodStato,
    string? Telefono,
    string? Fax,
    string? Cellulare,
    string? Email,
    string? Note);

/// <summary>Payload di Salva Indirizzi: le righe dell'elenco (Key ≥0 = esistenti) e le righe note.</summary>
public sealed record IndirizziSaveForm(
    IReadOnlyList<IndirizzoNodeForm> Nodes,
    IReadOnlyList<KnownRow>? Known = null);
