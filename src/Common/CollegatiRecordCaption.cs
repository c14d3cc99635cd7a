namespace Syrilio.Common;

/// <summary>Stringa descrittiva di un record collegabile (visualizzazione in Collegati) — fonte
/// unica della colonna perché coincida in elenco e ricerca.</summary>
internal static class RecordCaptionSql
{
    /// <summary>Concatena le espressioni separate da uno spazio; CONCAT tratta i NULL come stringa vuota.</summary>
    public static string Cat(params string[] expressions) =>
        "LTRIM(RTRIM(CONCAT(" + string.Join(", ' ', ", expressions) + ")))";

    public static string Clifor(string ga) =>
        Cat($"{ga}.COD_CONTO", $"{ga}.RAGIONE_SOCIALE");

    public static string Progetto(string pp) =>
        Cat($"{pp}.COD_PROGETTO", $"{pp}.DESCR_PROGETTO");

    public static string Personale(string pa) =>
        Cat($"{pa}.NOME", $"{pa}.COGNOME");

    public static string Articolo(string aa) =>
        Cat($"{aa}.COD_ARTICOLO", $"{aa}.DESCR_ARTICOLO");

    public static string Funzione(string mf) =>
        Cat($"{mf}.COD_FUNZIONE", $"{mf}.DESCR_FUNZIONE");

    public static string Privato(string ci) =>
        Cat($"{ci}.NOME", $"{ci}.COGNOME");

    public static string AltraAnagrafica(string ca) =>
        Cat($"{ca}.COD_CESPITE", $"{ca}.DESCR_CESPITE");

    public static string Evento(string ete, string ec) =>
        Cat($"{ete}.NRO_EVENTO", $"{ec}.DESCR_CLASSE", $"{ete}.DESCR_TITOLO");

    public static string Intervento(string ca, string m) =>
        Cat($"{ca}.COD_CESPITE", $"{m}.DESCR_TITOLO_OPERAZIONE", $"{m}.DESCR_OPERAZIONE");
}
