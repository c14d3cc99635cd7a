using Dapper;
using Syrilio.Common;

namespace Syrilio.Articoli;

/// <summary>
/// Articolo completo, costruito da una riga letta dal database. Contiene anche la
/// <see cref="SnapshotHash"/> dei campi editabili, usata per rilevare modifiche concorrenti.
/// </summary>
public sealed record ArticoloDetail(
    /// <summary>Id dell'articolo.</summary>
    int     Id,
    /// <summary>Codice dell'articolo (chiave applicativa).</summary>
    string  Cod,
    /// <summary>Descrizione dell'articolo.</summary>
    string  Descr,
    /// <summary>Codice esterno.</summary>
    string  ExtCode,
    /// <summary>Codice raw dello stato.</summary>
    string  StatoCode,
    /// <summary>Descrizione leggibile dello stato.</summary>
    string  Stato,
    /// <summary><c>true</c> se lo stato è <c>A</c>.</summary>
    bool    Attivo,
    /// <summary>Codice interno/esterno (1 = Aziendale, 2 = Concorrenza, null = assente).</summary>
    int?    InternalExternal,
    /// <summary>Descrizione leggibile di <see cref="InternalExternal"/>.</summary>
    string? InternalExternalDescr,
    /// <summary>Id della marca.</summary>
    int?    IdMarche,
    /// <summary>Descrizione della marca.</summary>
    string  Marca,
    /// <summary>Id del produttore.</summary>
    int?    IdProduttore,
    /// <summary>Descrizione del produttore.</summary>
    string  Produttore,
    /// <summary>Id del tipo articolo.</summary>
    int?    IdTipo,
    /// <summary>Descrizione del tipo articolo.</summary>
    string  Tipo,
    /// <summary>Id della categoria merce.</summary>
    int?    IdCategoria,
    /// <summary>Descrizione della categoria merce.</summary>
    string  Categoria,
    /// <summary>Id della famiglia.</summary>
    int?    IdFamiglia,
    /// <summary>Descrizione della famiglia.</summary>
    string  Famiglia,
    /// <summary>Id dell'articolo corrispondente.</summary>
    int?    IdCorrispondenteArt,
    /// <summary>Descrizione dell'articolo corrispondente.</summary>
    string  CorrispondenteArt,
    /// <summary>Flag "articolo di acquisto"; letto da <see cref="Cols.IsY"/>.</summary>
    bool    ArtAcquisto,
    /// <summary>Flag "articolo di vendita"; letto da <see cref="Cols.IsY"/>.</summary>
    bool    ArtVendita,
    /// <summary>Codice dell'UM di gestione.</summary>
    string  CodUmGestione,
    /// <summary>Descrizione dell'UM di gestione.</summary>
    string  UmGestione,
    /// <summary>Codice dell'UM di acquisto.</summary>
    string  CodUmAcquisto,
    /// <summary>Descrizione dell'UM di acquisto.</summary>
    string  UmAcquisto,
    /// <summary>Codice dell'UM di vendita.</summary>
    string  CodUmVendita,
    /// <summary>Descrizione dell'UM di vendita.</summary>
    string  UmVendita,
    /// <summary>Peso in unità di gestione.</summary>
    double? PesoGestione,
    /// <summary>Peso in unità di acquisto.</summary>
    double? PesoAcquisto,
    /// <summary>Peso in unità di vendita.</summary>
    double? PesoVendita,
    /// <summary>Lunghezza in unità di gestione.</summary>
    int?    LunghezzaGest,
    /// <summary>Altezza in unità di gestione.</summary>
    int?    AltezzaGest,
    /// <summary>Larghezza in unità di gestione.</summary>
    int?    LarghezzaGest,
    /// <summary>Valore della colonna <c>PZZO_ACQUISTO</c>.</summary>
    double? PzzoAcquisto,
    /// <summary>Valore della colonna <c>PZZO_VENDITA</c>.</summary>
    double? PzzoVendita,
    /// <summary>Data di inserimento, convertita da
    /// <see cref="IsoDateTime.FromDbValue"/>.</summary>
    string  DataIns,
    /// <summary>Corpo delle note
    /// (<see cref="NoteHtml.UnwrapBody(string)"/>).</summary>
    string  NoteBodyHtml,
    /// <summary>Hash dello snapshot dei campi editabili.</summary>
    string? SnapshotHash,
    /// <summary>Sezione "dati personalizzabili" visibile.</summary>
    bool    ShowCustomData,
    /// <summary>Sezione "riferimenti" visibile.</summary>
    bool    ShowReferences,
    /// <summary>Sezione "promemoria" visibile.</summary>
    bool    ShowPromemoria,
    /// <summary>Sezione "documenti" visibile.</summary>
    bool    ShowDocumenti,
    /// <summary>Sezione "correlazioni" visibile.</summary>
    bool    ShowCorrelazioni,
    /// <summary>Sezione "dati tecnici" visibile.</summary>
    bool    ShowDatiTecnici,
    /// <summary>Sezione "immagine" visibile.</summary>
    bool    ShowImmagine,
    /// <summary><c>true</c> se l'articolo ha collegamenti.</summary>
    bool    HasCollegamenti)
{
    /// <summary>Costruisce il dettaglio da una riga letta dal database, calcolando anche l'hash
    /// dello snapshot dei campi editabili.</summary>
    public static ArticoloDetail FromRow(IDictionary<string, object?> r)
    {
        // Read once and used three times: as the raw code, for the readable description, and for
        // the Attivo flag. The Attivo test trims before an ordinal comparison, so "A " and " A"
        // count as active but lowercase "a" does not. A null code yields false rather than an
        // exception, because of the null-conditional Trim.
        var statoCode = Cols.Str(r, "STATO");
        // Read once so the stored code and its label always come from the same value. 1 maps to
        // "Aziendale" and 2 to "Concorrenza". Any other value, including null, keeps the code as
        // read but leaves InternalExternalDescr null, so callers must handle a code without a
        // label.
        var ext = Cols.Integer(r, "INTERNAL_EXTERNAL");
        // Arguments are positional and must follow the record's parameter order exactly. Many
        // neighbours share a type (string, int?, bool, double?), so swapping two of them still
        // compiles and silently fills the wrong property. The Id falls back to 0 when ID_ARTICOLO
        // gives no value. A missing DATA_INS key is passed on as null instead of throwing. The
        // snapshot hash is built from this same row, so it matches the values shown. A later
        // comparison can then tell whether the editable fields changed after this read.
        return new ArticoloDetail(
            Cols.IntOr(r, "ID_ARTICOLO", 0),
            Cols.Str(r, "COD_ARTICOLO"),
            Cols.Str(r, "DESCR_ARTICOLO"),
            Cols.Str(r, "EXT_CODE"),
            statoCode,
            Articolo.StatoDescr(statoCode),
            string.Equals(statoCode?.Trim(), "A", StringComparison.Ordinal),
            ext,
            InternalExternalDescrOf(ext),
            Cols.Integer(r, "ID_MARCHE"),
            Cols.Str(r, "DESCR_MARCHE"),
            Cols.Integer(r, "ID_PRODUTTORE"),
            Cols.Str(r, "DESCR_PRODUTTORE"),
            Cols.Integer(r, "ID_TIPO_ARTICOLO"),
            Cols.Str(r, "DESCR_TIPO_ARTICOLO"),
            Cols.Integer(r, "ID_CATEGORIA_MERCE"),
            Cols.Str(r, "DESCR_CATEGORIA_MERCE"),
            Cols.Integer(r, "ID_FAMIGLIE"),
            Cols.Str(r, "DESCR_FAMIGLIE"),
            Cols.Integer(r, "ID_CORRISPONDENTE_ART"),
            Cols.Str(r, "DESCR_CORR_ART"),
            Cols.IsY(r, "ART_ACQUISTO"),
            Cols.IsY(r, "ART_VENDITA"),
            Cols.Str(r, "COD_UM_GESTIONE"),
            Cols.Str(r, "DESCR_UM_GEST"),
            Cols.Str(r, "COD_UM_ACQUISTO"),
            Cols.Str(r, "DESCR_UM_ACQ"),
            Cols.Str(r, "COD_UM_VENDITA"),
            Cols.Str(r, "DESCR_UM_VEN"),
            Cols.Dbl(r, "PESO_GESTIONE"),
            Cols.Dbl(r, "PESO_ACQUISTO"),
            Cols.Dbl(r, "PESO_VENDITA"),
            Cols.Integer(r, "LUNGHEZZA_GEST"),
            Cols.Integer(r, "ALTEZZA_GEST"),
            Cols.Integer(r, "LARGHEZZA_GEST"),
            Cols.Dbl(r, "PZZO_ACQUISTO"),
            Cols.Dbl(r, "PZZO_VENDITA"),
            IsoDateTime.FromDbValue(r.TryGetValue("DATA_INS", out var d) ? d : null),
            NoteHtml.UnwrapBody(Cols.Str(r, "NOTE_HTML")),
            ArticoloSnapshot.Hash(ArticoloWriteRepository.EditableSnapshotOf(r)),
            Cols.IsY(r, "SHOW_CUSTOMDATA"),
            Cols.IsY(r, "SHOW_REFERENCES"),
            Cols.IsY(r, "SHOW_PROMEMORIA"),
            Cols.IsY(r, "SHOW_DOCUMENTI"),
            Cols.IsY(r, "SHOW_CORRELAZIONI"),
            Cols.IsY(r, "SHOW_DATITECNICI"),
            Cols.IsY(r, "SHOW_IMMAGINE"),
            Cols.IsY(r, "HAS_COLLEGAMENTI"));
    }

    /// <summary>Label di <see cref="InternalExternal"/>; <c>null</c> fuori del dominio (incluso il
    /// valore assente <c>99</c>).</summary>
    public static string? InternalExternalDescrOf(int? code) => code switch
    {
        1 => "Aziendale",
        2 => "Concorrenza",
        _ => null
    };
}
