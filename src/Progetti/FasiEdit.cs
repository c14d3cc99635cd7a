namespace Syrilio.Progetti;

/// <summary>Input dal form di edit fase.</summary>
public sealed record FaseEditInput(
  string DescrFase,
  int? IdResponsabile,
  DateTime? DataInizioPrev,
  DateTime? DataFinePrev,
  DateTime? DataInizio,
  DateTime? DataFine,
  int PercAvanzamento,
  bool AvanzamentoManuale,
  bool Notifica,
  bool VisualizzaGantt,
  bool Sospesa,
  decimal OreLavoroPrev,
  decimal CostoOrario,
  decimal AltriCosti,
  decimal? RicaviPrevisti,
  int? IdTipoFase = null);

/// <summary>Crea N fasi del progetto per i tipi specificati (padre opzionale).</summary>
public sealed record FaseAddInput(List<int> TipoIds, int? IdFasePadre);

/// <summary>Sposta una fase rispetto a una fase target.</summary>
public sealed record FaseMoveInput(int IdFaseTarget, string Mode);

/// <summary>
/// Batch of phase edits plus ids to delete, saved against a baseline; Baseline may be null, and
/// either list may be empty.
/// </summary>
public sealed record FasiBatchInput(List<FasiBatchFase> Fasi, List<int> DeletedIds, string? Baseline);
/// <summary>
/// Outcome of a batch save; unlike the input, its Baseline is declared non-nullable.
/// </summary>
public sealed record FasiBatchResult(string Baseline);
