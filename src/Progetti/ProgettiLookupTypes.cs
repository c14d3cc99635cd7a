using Syrilio.Common;

namespace Syrilio.Progetti;

/// <summary>Tipo fase (PRG_TIPI_FASE) con il flag di notifica.</summary>
public sealed record TipoFaseLookup(int Id, string Descr, bool Notifica, bool Attivo)
{
    public static TipoFaseLookup FromRow(IDictionary<string, object?> r) =>
        new(Cols.IntOr(r, "ID_TIPO_FASE"), Cols.Str(r, "DESCR_TIPO_FASE")!, Cols.IsY(r, "NOTIFICA"), Cols.IsY(r, "ATTIVO"));
}

/// <summary>Tipo attività (PRG_TIPI_ATTIVITA).</summary>
public sealed record TipoAttivitaLookup(int Id, string Descr)
{
    public static TipoAttivitaLookup FromRow(IDictionary<string, object?> r) =>
        new(Cols.IntOr(r, "ID_TIPO_ATTIVITA"), Cols.Str(r, "DESCR_TIPO_ATTIVITA")!);
}

/// <summary>Tipo costo (PRG_TIPI_COSTO): Articolo quando il costo chiede l'articolo.</summary>
public sealed record TipoCostoLookup(int Id, string Descr, bool Articolo)
{
    public static TipoCostoLookup FromRow(IDictionary<string, object?> r) =>
        new(Cols.IntOr(r, "ID_TIPO_COSTO"), Cols.Str(r, "DESCR_TIPO_COSTO")!, Cols.IsY(r, "ARTICOLO"));
}

/// <summary>Tipo ricavo (PRG_TIPI_RICAVO): Articolo quando il ricavo chiede l'articolo.</summary>
public sealed record TipoRicavoLookup(int Id, string Descr, bool Articolo)
{
    public static TipoRicavoLookup FromRow(IDictionary<string, object?> r) =>
        new(Cols.IntOr(r, "ID_TIPO_RICAVO"), Cols.Str(r, "DESCR_TIPO_RICAVO")!, Cols.IsY(r, "ARTICOLO"));
}

/// <summary>Unità di misura (ART_UM).</summary>
public sealed record UnitaMisuraLookup(string Cod, string? Descr)
{
    public static UnitaMisuraLookup FromRow(IDictionary<string, object?> r) =>
        new(Cols.Str(r, "COD_UM") ?? "", Cols.Str(r, "DESCR_UM"));
}

/// <summary>Persona di contatto di un conto (GCF_CONTATTI), scelta per un'interfaccia.</summary>
public sealed record ContattoInterfLookup(int Id, string Descr)
{
    public static ContattoInterfLookup FromRow(IDictionary<string, object?> r) =>
        new(Cols.IntOr(r, "ID_CONTATTO"), Cols.Str(r, "CONTATTO") ?? "");
}
