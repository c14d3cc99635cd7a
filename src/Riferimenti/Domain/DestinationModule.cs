namespace Syrilio.Riferimenti.Domain;

/// <summary>How to join a module's entity to show it as the riferimento's destination:
/// its table, id column, description expression and optional type column.</summary>
public sealed record DestSpec(string Table, string IdCol, string DescrExpr, string? TipoCol);

/// <summary>
/// Maps a destination module kord to its display join; only the kords listed have one.
/// </summary>
public static class DestinationModule
{
    /// <returns>false for a destination kind with no display mapping (skipped by callers).</returns>
    public static bool TryResolve(int destKord, out DestSpec spec)
    {
        // The descriptions trim the concatenation, so a null part leaves no stray space: code 'A1'
        // with a null description shows as 'A1'. Kord 46 has no tipo column.
        spec = destKord switch
        {
            4  => new("ART_ANAGRAFICA", "ID_ARTICOLO", "LTRIM(RTRIM(ISNULL(COD_ARTICOLO,'') + ' ' + ISNULL(DESCR_ARTICOLO,'')))", "ID_TIPO_ARTICOLO"),
            5  => new("GCF_ANAGRAFICA", "ID_CONTO", "LTRIM(RTRIM(ISNULL(COD_CONTO,'') + ' ' + ISNULL(RAGIONE_SOCIALE,'')))", "ID_TIPO_CONTO"),
            6  => new("MSQ_FUNZIONI", "ID_FUNZIONE", "LTRIM(RTRIM(ISNULL(COD_FUNZIONE,'') + ' ' + ISNULL(DESCR_FUNZIONE,'')))", "ID_FUNZIONE"),
            7  => new("PER_ANAGRAFICA", "ID_DIPENDENTE", "LTRIM(RTRIM(ISNULL(COGNOME,'') + ' ' + ISNULL(NOME,'')))", "ID_TIPO_ANAGR"),
            14 => new("EVA_TESTATA_EVENTO", "ID_EVENTO", "LTRIM(RTRIM(ISNULL(NRO_EVENTO,'') + ' ' + ISNULL(DESCR_TITOLO,'')))", "ID_CLASSE"),
            22 => new("CES_ANAGRAFICA", "ID_CESPITE", "LTRIM(RTRIM(ISNULL(COD_CESPITE,'') + ' ' + ISNULL(DESCR_CESPITE,'')))", "ID_TIPO_CESPITE"),
            38 => new("PRG_PROGETTI", "ID_PROGETTO", "LTRIM(RTRIM(ISNULL(COD_PROGETTO,'') + ' ' + ISNULL(DESCR_PROGETTO,'')))", "ID_TIPO_PROGETTO"),
            // Cittadini: no tipo column → no filter.
            46 => new("CIT_ANAGRAFICA", "ID_CITTADINI", "LTRIM(RTRIM(ISNULL(COGNOME,'') + ' ' + ISNULL(NOME,'')))", null),
            _  => null!,
        };
        // Unmapped kords fall to the null default, so false always comes with a null spec.
        return spec is not null;
    }

    // Human names of the destination modules; any other id gets 'Modulo N'.
    public static string DisplayName(int destKord) => destKord switch
    {
        5 => "Clienti e Fornitori",
        7 => "Personale",
        22 => "Cespiti",
        46 => "Cittadini",
        6 => "Funzioni",
        4 => "Articoli",
        38 => "Progetti",
        14 => "Eventi",
        _ => "Modulo " + destKord,
    };
}
