using Syrilio.Common;

namespace Syrilio.Progetti;

/// <summary>
/// Un costo collegato a un progetto, vista minima per la pagina dettaglio (Costi).
/// <c>Data</c> è la sola giornata normalizzata <c>yyyy-MM-dd</c>; <c>Importo</c> è
/// calcolato qui come <c>Qta × Prezzo</c>; <c>FaseLabel</c> è l'etichetta della fase
/// composta da codice, sequenza e descrizione.
/// </summary>
public sealed record ProgettoCosto(
    int IdCosto,
    int IdTipoCosto,
    string DescrTipoCosto,
    string Data,
    string DescrCosto,
    string CodUm,
    decimal Qta,
    decimal Prezzo,
    decimal Importo,
    int IdArticolo,
    string DescrArticolo,
    int IdDipendente,
    string DescrDipendente,
    int IdFase,
    string FaseLabel,
    bool HasFoto,
    string? InsertUtenteDate,
    string? ModificaUtenteDate)
{
    /// <summary>
    /// Version is not a constructor parameter, so FromRow never sets it and it stays null unless an
    /// initializer or a `with` expression assigns it. It still takes part in record equality, so
    /// two costs built from the same row compare equal only while both leave it unset.
    /// </summary>
    public string? Version { get; init; }

    /// <summary>
    /// Costruisce il costo da una riga letta dal database (colonne per nome).
    /// </summary>
    public static ProgettoCosto FromRow(IDictionary<string, object?>? r) => new(
        IdCosto: Cols.IntOr(r, "ID_COSTO"),
        IdTipoCosto: Cols.IntOr(r, "ID_TIPO_COSTO"),
        DescrTipoCosto: Cols.Str(r, "DESCR_TIPO_COSTO"),
        Data: IsoDateTime.FromDbValue(r!.TryGetValue("DATA", out var d) ? d : null),
        DescrCosto: Cols.Str(r, "DESCR_COSTO"),
        CodUm: Cols.Str(r, "COD_UM"),
        Qta: ProgettiCols.Dec(r, "QTA"),
        Prezzo: ProgettiCols.Dec(r, "PREZZO"),
        // Importo calcolato: il valore esposto è sempre il prodotto Qta × Prezzo.
        Importo: ProgettiCols.Dec(r, "QTA") * ProgettiCols.Dec(r, "PREZZO"),
        IdArticolo: Cols.IntOr(r, "ID_ARTICOLO"),
        DescrArticolo: Cols.Str(r, "DESCR_ARTICOLO"),
        IdDipendente: Cols.IntOr(r, "ID_DIPENDENTE"),
        DescrDipendente: Cols.Str(r, "DESCR_DIPENDENTE"),
        IdFase: Cols.IntOr(r, "ID_FASE"),
        // "isDefault" deriva da ID_TIPO_FASE nullo
        FaseLabel: Syrilio.Progetti.FaseLabel.Compose(Cols.Str(r, "COD_FASE"), Cols.Integer(r, "SEQUENZA"), Cols.Str(r, "DESCRIZIONE_TIPO_FASE"), Cols.Str(r, "DESCR_FASE"), isDefault: !Cols.Integer(r, "ID_TIPO_FASE").HasValue),
        HasFoto: Cols.IntOr(r, "IMG_STATUS") == 1,
        InsertUtenteDate: Cols.Str(r, "INSERT_UTENTE_DATE"),
        ModificaUtenteDate: Cols.Str(r, "MODIFICA_UTENTE_DATE"));
}
