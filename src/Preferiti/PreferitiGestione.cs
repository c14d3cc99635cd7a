namespace Syrilio.Preferiti;

/// <summary>Il preferito del record corrente: id e nome del preferito personale (null se non c'è)
/// e il nome predefinito proposto.</summary>
public sealed record PreferitoRecord(int? Id, string? Nome, string NomePredefinito);

/// <summary>Rinomina d'un preferito esistente.</summary>
public sealed record PreferitoRename(int Id, string Nome);

/// <summary>Le modifiche d'un gruppo di preferiti: aggiunte, rinomine e rimozioni (per id).</summary>
public sealed record PreferitiChanges(
    IReadOnlyList<PreferitoSave>? Add,
    IReadOnlyList<PreferitoRename>? Rename,
    IReadOnlyList<int>? Remove);

/// <summary>Il dialogo di gestione: modifiche ai preferiti personali e a quelli aziendali.</summary>
public sealed record PreferitiGestione(PreferitiChanges? Personali, PreferitiChanges? Aziendali);
