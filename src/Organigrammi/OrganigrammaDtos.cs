namespace Syrilio.Organigrammi;

public sealed record OrganigrammaNoteForm(string Note)
{
    public OrganigrammaNoteForm? Loaded { get; init; }
}

/// <summary>Nodo da aggiungere: funzione e padre facoltativo.</summary>
public sealed record AddNodoForm(int IdFunzione, int? IdPadre);

/// <summary>Nuovo padre di un nodo (facoltativo).</summary>
public sealed record OrganigrammaParentForm(int? IdPadre);

/// <summary>Modifica proprietà di un nodo (colore, riportati).</summary>
public sealed record NodoPropsForm(string? Color, bool? IsAssistant);

/// <summary>Nodo del grafico per il salvataggio batch (un round-trip).</summary>
public sealed record GraficoNodeForm(int Key, int? IdFunzione, int? ParentKey, bool IsAssistant, int Seq = 0);
/// <summary>
/// The whole diagram in one body. The save endpoint pairs it with the data version the client last
/// received.
/// </summary>
public sealed record GraficoSaveForm(IReadOnlyList<GraficoNodeForm> Nodes);
