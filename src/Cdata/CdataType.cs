namespace Syrilio.Cdata;

/// <summary>
/// <c>IDTAB_CDATA_TYPE_TAB</c>: i tipi <b>stabili</b> del dizionario.
/// </summary>
public enum CdataType
{
    /// <summary>Intero.</summary>
    Integer,
    /// <summary>Decimale.</summary>
    Float,
    /// <summary>Booleano.</summary>
    Boolean,
    /// <summary>Combo da tabellato.</summary>
    Combo,
    /// <summary>Testo breve.</summary>
    Text,
    /// <summary>Testo lungo.</summary>
    Memo,
    /// <summary>Data.</summary>
    Date,
    /// <summary>Modulo.</summary>
    Module,
}
