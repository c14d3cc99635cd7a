
namespace Syrilio.Documenti.Archivio;

/// <summary>
/// Regola di distribuzione automatica. Una riga per lista, con i relativi
/// destinatari.
/// </summary>
public sealed record DocAutoDistribRule(
    int Id,
    int IdLista,
    string Lista,
    bool Attiva,
    bool Propaga,
    bool InviaMessaggio,
    string Note,
    List<DocAutoDistribDest> Destinatari
);

/// <summary>
/// Selezione di una lista per il salvataggio della regola di
/// distribuzione automatica.
/// </summary>
/// <param name="IdLista">ID della lista selezionata.</param>
/// <param name="InviaMessaggio">
/// Se TRUE, alla distribuzione automatica invia anche un messaggio
/// ai destinatari della lista.
/// </param>
public sealed record DocAutoDistribListSel(
    int IdLista,
    bool InviaMessaggio
);

/// <summary>
/// Input del salvataggio della regola di distribuzione automatica.
/// </summary>
public sealed record DocAutoDistribSaveInput(
    bool Attiva,
    string Note,
    List<DocAutoDistribListSel> Liste
);

/// <summary>
/// Lista di distribuzione come voce di lookup (ID + descrizione).
/// </summary>
public sealed record DocListaLookup(
    int Id,
    string Descrizione
);

/// <summary>
/// Esito di un'operazione di distribuzione automatica: solo lo stato è
/// serializzato in JSON.
/// </summary>
public sealed record DocAutoDistribResult(DocAutoDistribStatus Status)
{
    /// <summary>
    /// Versione di archivio, esclusa dalla serializzazione JSON.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? Version { get; init; }
}

/// <summary>
/// Riga di distribuzione rapida: un utente, con descrizione del reparto
/// e id del dipendente collegato.
/// </summary>
public sealed record DocDistribRapidaUser(
    int IdUtente,
    string? DescrUtente,
    string? DescrReparto,
    int IdDipendente
);

/// <summary>
/// Voce di lookup di un utente.
/// </summary>
public sealed record DocUtenteLookup(
    int IdUtente,
    string? DescrUtente
);

/// <summary>
/// Esito di un'operazione di eliminazione.
/// </summary>
public sealed record DocDeleteResult(DocDeleteStatus Status);
