using Syrilio.Common;

namespace Syrilio.Progetti;

/// <summary>An activity registered on the day, with the project it belongs to.</summary>
public sealed record RegProgettoAttivita(int IdProgetto, string? CodProgetto, string? DescrProgetto, ProgettoAttivita Attivita)
{
    public static RegProgettoAttivita FromRow(IDictionary<string, object?> r) =>
        new(Cols.IntOr(r, "ID_PROGETTO"), Cols.Str(r, "COD_PROGETTO"), Cols.Str(r, "DESCR_PROGETTO"), ProgettoAttivita.FromRow(r));
}

/// <summary>A cost registered on the day, with the project it belongs to.</summary>
public sealed record RegProgettoCosto(int IdProgetto, string? CodProgetto, string? DescrProgetto, ProgettoCosto Costo)
{
    public static RegProgettoCosto FromRow(IDictionary<string, object?> r) =>
        new(Cols.IntOr(r, "ID_PROGETTO"), Cols.Str(r, "COD_PROGETTO"), Cols.Str(r, "DESCR_PROGETTO"), ProgettoCosto.FromRow(r));
}

/// <summary>A reminder of the Progetti module on the day, with the project it belongs to.</summary>
public sealed record RegProgettoPromemoria(int IdProgetto, string? CodProgetto, string? DescrProgetto, Syrilio.Promemoria.Promemoria Promemoria)
{
    public static RegProgettoPromemoria FromRow(IDictionary<string, object?> r, int idUtente, bool elevated) =>
        new(Cols.IntOr(r, "ID_PROGETTO"), Cols.Str(r, "COD_PROGETTO"), Cols.Str(r, "DESCR_PROGETTO"),
            Syrilio.Promemoria.Promemoria.FromRow(r, idUtente, elevated));
}
