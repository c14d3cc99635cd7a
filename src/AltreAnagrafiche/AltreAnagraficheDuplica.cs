namespace Syrilio.AltreAnagrafiche;

/// <summary>
/// Preparazione della testata del record copia della "Duplica record": Id a 0, stato a 1,
/// uso strumento a NULL, campo Cod al codice copia, il resto copiato dal sorgente;
/// con la sincronizzazione TAG il campo Identificativo viene pulito, altrimenti resta identico.
/// </summary>
public static class AltreAnagraficheDuplica
{
    public static AltraAnagraficaDetail SeedTestata(
        AltraAnagraficaDetail source,
        string copyCode,
        string statoIniziale,
        bool tagAppSync)
    {
        // The source instance itself is changed and returned, so the caller must not reuse it as
        // the original. Id 0 marks the record as new.
        source.Id = 0;
        source.Cod = copyCode;
        source.IdStato = 1;
        source.Stato = statoIniziale;
        source.IdUsoStrumento = null;
        source.UsoStrumento = null;
        if (tagAppSync) source.Identificativo = null;
        source.Locked = false;
        source.CanEdit = true;
        source.CanDelete = false;
        // Il record copia nasce senza la tab dei collegamenti.
        source.VisibleTabs = source.VisibleTabs.Where(tab => tab != "collegamenti").ToList();
        return source;
    }
}
