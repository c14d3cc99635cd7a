namespace Syrilio.Documenti.Archivio;

/// <summary>Dati intestazione del nuovo documento (tabella DOCUMENTI), immessi dall'utente lato client.</summary>
public sealed record DocCreateHeaderInput(
    int IdCartella,
    int IdTipoDocumento,
    string Codice,
    string Descrizione,
    string? Note);

/// <summary>
/// Tipo documento (DOCTYPE) usato dal wizard di creazione, con prefisso e obbligatorietà del codice.
/// </summary>
public sealed record DocTipoDaEstensione(
    int IdTipo,
    string? Descrizione,
    string? CodicePrefisso,
    bool CodiceObbligatorio);

/// <summary>Id delle righe create dalla query di inserimento documento.</summary>
public sealed record DocCreatedIds(int IdDocumento, int IdRevisione, int? IdDocFile);
