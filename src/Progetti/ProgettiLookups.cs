namespace Syrilio.Progetti;

/// <summary>Le liste di controllo usate dalle finestre di dettaglio del progetto:
/// tipi progetto, priorità, responsabili, tipi interfacce/requisiti, funzioni,
/// dipendenti, tipi fase/attività, tipi costo/ricavo e unità di misura; i tipi
/// progetto portano i flag di visibilità delle sezioni opzionali.</summary>
public sealed record ProgettiLookups(
    List<TipoProgettoLookup> TipiProgetto, List<PrioritaLookup> Priorita,
    List<ResponsabileLookup> Responsabili, List<TipoInterfLookup> TipiInterfacce,
    List<TipoRequisitoLookup> TipiRequisiti, List<FunzioneInterfLookup> Funzioni,
    List<DipendenteInterfLookup> Dipendenti, List<TipoFaseLookup> TipiFase,
    List<TipoAttivitaLookup> TipiAttivita, List<TipoCostoLookup> TipiCosto,
    List<TipoRicavoLookup> TipiRicavo, List<UnitaMisuraLookup> UnitaMisura);

/// <summary>Un tipo progetto con i flag per-tipo che pilotano quali sezioni
/// opzionali del dettaglio sono visibili.</summary>
public sealed record TipoProgettoLookup(
    int Id, string Descr, bool Cliente, bool Articolo,
    bool VisRequisiti, bool VisInterfacce, bool VisFasi,
    bool VisEventi, bool VisCosti, bool VisDocumenti, bool VisAttivita) {
    /// <summary>Proiezione da una riga.</summary>
    public static TipoProgettoLookup FromRow(System.Collections.Generic.IDictionary<string, object?> r)
        => new(Common.Cols.IntOr(r, "ID_TIPO_PROGETTO", 0), Common.Cols.Str(r, "DESCR_TIPO_PROGETTO"),
               Common.Cols.IsY(r, "CLIENTE"), Common.Cols.IsY(r, "ARTICOLO"),
               Common.Cols.IsY(r, "VIS_REQUISITI"), Common.Cols.IsY(r, "VIS_INTERFACCE"),
               Common.Cols.IsY(r, "VIS_FASI"), Common.Cols.IsY(r, "VIS_EVENTI"),
               Common.Cols.IsY(r, "VIS_COSTI"), Common.Cols.IsY(r, "VIS_DOCUMENTI"),
               Common.Cols.IsY(r, "VIS_ATTIVITA"));
}

/// <summary>Una priorità con il colore primario in esadecimale.</summary>
public sealed record PrioritaLookup(int Id, string Descr, string? ColorHex)
{
    /// <summary>Proiezione da una riga.</summary>
    public static PrioritaLookup FromRow(System.Collections.Generic.IDictionary<string, object?> r)
        => new(Common.Cols.IntOr(r, "ID_TIPO_PRIORITA", 0), Common.Cols.Str(r, "DESCR_PRIORITA"),
               Organigrammi.OrganigrammiColor.ToHex(Common.Cols.IntOr(r, "COLORE_PRIORITA", 0)));
}
