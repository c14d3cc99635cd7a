namespace Syrilio.AltreAnagrafiche;

/// <summary>Lo stato dell'editor dei ruoli: se l'assegnazione è per ambiti,
/// se si può propagare a tutti e i ruoli da prefissare.</summary>
public sealed record CespiteRuoliEditor(
  bool ScopeBased,
  bool CanPropagaTutti,
  List<CespiteRuolo> Ruoli);

/// <summary>Un utente assegnabile come responsabile, con reparto, stato
/// di attività e ambiti.</summary>
public sealed record CespiteRuoloCandidato(
  int IdUtente,
  string Utente,
  string Reparto,
  bool Attivo,
  string Ambiti);

/// <summary>Un ruolo assegnato: l'utente, il reparto, lo stato di attività,
/// i flag V/O/M/I/A e gli ambiti.</summary>
public sealed record CespiteRuolo(
  int IdUtente,
  string Utente,
  string Reparto,
  bool Attivo,
  bool V,
  bool O,
  bool M,
  bool I,
  bool A,
  string Ambiti);

/// <summary>Una riga dei ruoli da salvare: l'utente, i flag V/O/M/I/A e
/// la propagazione.</summary>
public sealed record CespiteRuoloInput(
  int IdUtente,
  bool V,
  bool O,
  bool M,
  bool I,
  bool A,
  bool Propaga);

/// <summary>La lista dei ruoli da salvare e l'opzione di copia dal
/// padre.</summary>
public sealed record CespiteRuoliInput(
  List<CespiteRuoloInput> Righe,
  bool CopiaDaPadre);
