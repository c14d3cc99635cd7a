using Syrilio.Riferimenti.Domain;

namespace Syrilio.Collegamenti;

/// <summary>One column of an owner row: the field read from the owner query, its caption and data type.</summary>
public sealed record OwnerColumn(string Field, string Caption, string DataType);

/// <summary>
/// How to read the rows of one owner module: its table, the id column (qualified with the alias O,
/// so it can stand in a security clause) and the columns shown for each owner.
/// </summary>
public sealed record OwnerSpec(string Table, string IdCol, IReadOnlyList<OwnerColumn> Columns)
{
    /// <summary>
    /// The owner rows whose id is in @ids, each exposing __ID, ordered by the first column;
    /// <paramref name="extraClause"/> is appended to the WHERE as it stands.
    /// </summary>
    public string RowsSql(string extraClause)
        => $@"
                SELECT {IdCol} AS __ID, {string.Join(", ", Columns.Select(c => "O." + c.Field))}
                FROM {Table} O
                WHERE {IdCol} IN @ids{extraClause}
                ORDER BY O.{Columns[0].Field}, {IdCol}";
}

/// <summary>Maps an owner module kord to its row query; only the kords listed have one.</summary>
public static class OwnerModule
{
    /// <returns>false, with a null spec, for a module with no owner mapping.</returns>
    public static bool TryResolve(int ownerKord, out OwnerSpec spec)
    {
        spec = ownerKord switch
        {
            4  => new("ART_ANAGRAFICA", "O.ID_ARTICOLO", [new("COD_ARTICOLO", "Codice", "string"), new("DESCR_ARTICOLO", "Descrizione", "string")]),
            5  => new("GCF_ANAGRAFICA", "O.ID_CONTO", [new("COD_CONTO", "Codice", "string"), new("RAGIONE_SOCIALE", "Ragione sociale", "string")]),
            6  => new("MSQ_FUNZIONI", "O.ID_FUNZIONE", [new("COD_FUNZIONE", "Codice", "string"), new("DESCR_FUNZIONE", "Descrizione", "string")]),
            7  => new("PER_ANAGRAFICA", "O.ID_DIPENDENTE", [new("COGNOME", "Cognome", "string"), new("NOME", "Nome", "string")]),
            14 => new("EVA_TESTATA_EVENTO", "O.ID_EVENTO", [new("NRO_EVENTO", "Numero", "string"), new("DESCR_TITOLO", "Titolo", "string")]),
            22 => new("CES_ANAGRAFICA", "O.ID_CESPITE", [new("COD_CESPITE", "Codice", "string"), new("DESCR_CESPITE", "Descrizione", "string")]),
            38 => new("PRG_PROGETTI", "O.ID_PROGETTO", [new("COD_PROGETTO", "Codice", "string"), new("DESCR_PROGETTO", "Descrizione", "string")]),
            46 => new("CIT_ANAGRAFICA", "O.ID_CITTADINI", [new("COGNOME", "Cognome", "string"), new("NOME", "Nome", "string")]),
            _  => null!,
        };
        return spec is not null;
    }

    /// <summary>The module's display name, as for a riferimento destination.</summary>
    public static string DisplayName(int ownerKord) => DestinationModule.DisplayName(ownerKord);
}
