namespace Syrilio.Preferiti;

/// <summary>Target d'una chiamata: l'identità del «puntamento» del preferito.</summary>
public sealed record PreferitoTarget(int KordApp, int ObjId);

/// <summary>Payload di salvataggio predefinito/preferito.</summary>
public sealed record PreferitoSave(int KordApp, int ObjId, string Nome, int? IdDocumento = null);
