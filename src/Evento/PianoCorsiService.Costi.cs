using Syrilio.Common;

namespace Syrilio.Evento;

/// <summary>Visibilita' di una sezione CDATA.</summary>
public sealed record CdataSezioneVisible(int IdCdataSec, bool Visible);

/// <summary>Riga di costo dell'evento.</summary>
public sealed record CostoRiga(int Id, int? IdTipoCosto, string DescrTipoCosto,
    decimal Ore, decimal Prezzo, string? Note)
{
    /// <summary>
    /// Builds a cost line from a database row keyed by column name; a missing ID_COSTO yields Id 0.
    /// </summary>
    public static CostoRiga FromRow(System.Collections.Generic.IDictionary<string, object?> r)
    {
        int idTc = Cols.IntOr(r, "ID_TIPO_COSTO", 0);
        // A zero or absent ID_TIPO_COSTO becomes a null IdTipoCosto, so a row with no cost type is
        // never reported as type 0; ORE and PREZZO default to 0 when the column is null.
        return new CostoRiga(Cols.IntOr(r, "ID_COSTO", 0),
            idTc != 0 ? idTc : null,
            Cols.Str(r, "DESCR_TIPO_COSTO"),
            (decimal)(Cols.Dbl(r, "ORE") ?? 0.0), (decimal)(Cols.Dbl(r, "PREZZO") ?? 0.0),
            Cols.Str(r, "NOTE"));
    }
}

/// <summary>Input scrittura di una riga costo.</summary>
public sealed record CostoRigaForm(int? IdTipoCosto, decimal Ore, decimal Prezzo, string? Note);

/// <summary>Tipo di costo con il costo unitario di default.</summary>
public sealed record TipoCostoItem(int Id, string Descr, decimal CostoUnitario);
