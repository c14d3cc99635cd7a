using System.Collections.Generic;

namespace Syrilio.Opzioni;

/// <summary>Esito della verifica di raggiungibilità del backend remoto.</summary>
public sealed record AppManQAppReachability(bool Reachable, string ErrorMessage);

/// <summary>Voce di un filtro (Classe o TipoBase) della pagina "Conta Chiamate".</summary>
public sealed record AppManQAppFilterChoice(int Id, string Descr, bool Selectable, bool Hidden = false);

/// <summary>Elenchi di Classi e TipiBase per i filtri della pagina "Conta Chiamate".</summary>
public sealed record AppManQAppFilterChoices(
    IReadOnlyList<AppManQAppFilterChoice> Classi,
    IReadOnlyList<AppManQAppFilterChoice> TipiBase);
