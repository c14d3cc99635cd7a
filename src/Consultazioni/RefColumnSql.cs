using System.Globalization;
using System.Text;
using Syrilio.Evento.Domain;

namespace Syrilio.Consultazioni;

/// <summary>
/// SQL fragments for the reference columns of a retriever result: the reference name, its value
/// and contact, and one column per configured custom-data field.
/// </summary>
public static class RefColumnSql
{
    /// <summary>
    /// The SQL Server function that renders one custom-data value of the given EVA_REF_CDATA_TYPE.
    /// </summary>
    public static string FunctionFor(int type) => type switch
    {
        1 => "sf_GetIntRefCustomData",
        2 or 16 => "sf_GetFloatRefCustomData",
        3 => "sf_GetBooleanRefCustomData",
        4 => "sf_GetComboRefCustomData",
        5 => "sf_GetTextRefCustomData",
        6 => "sf_GetMemoRefCustomData",
        7 => "sf_GetDateRefCustomData",
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, "Unknown EVA_REF_CDATA_TYPE"),
    };

    /// <summary>The column alias of a custom-data field in the result.</summary>
    public static string OutputName(RefCdataFieldMeta field) => "REFCDATA_" + field.Id.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The SELECT prefix with empty reference columns, for results without reference fields; it
    /// ends ready for further columns.
    /// </summary>
    public static string WithoutRefFields() =>
        "SELECT * FROM (SELECT CAST('' AS NVARCHAR(1)) AS REF_NAME, CAST('' AS NVARCHAR(1)) AS REF_VALUE, CAST('' AS NVARCHAR(1)) AS CONTACT, ";

    /// <summary>
    /// The SELECT prefix with the reference name, its value and contact resolved by the referenced
    /// module, and one column per custom-data field; it ends ready for further columns.
    /// </summary>
    public static string WithRefFields(IReadOnlyList<RefCdataFieldMeta> refCdataFields)
    {
        // Every KORD_APP not listed leaves REF_VALUE null, and CONTACT is resolved only for
        // modules 5 and 22.
        var sql = new StringBuilder();
        sql.Append("SELECT * FROM (SELECT ERT.REF_NAME, ERT.ID_EVA_REFERENCE_TYPES, REF_VALUE = (CASE")
            .Append(" WHEN ERT.KORD_APP = 5 THEN (SELECT CASE WHEN ISNULL(COD_CONTO,'') <> '' THEN COD_CONTO + ' ' + RAGIONE_SOCIALE ELSE RAGIONE_SOCIALE END FROM GCF_ANAGRAFICA WHERE ID_CONTO = ER.ID_FOR_ALL)")
            .Append(" WHEN ERT.KORD_APP = 7 THEN (SELECT ISNULL(COGNOME,'') + ' ' + ISNULL(NOME,'') FROM PER_ANAGRAFICA WHERE ID_DIPENDENTE = ER.ID_FOR_ALL)")
            .Append(" WHEN ERT.KORD_APP = 22 THEN (SELECT COD_CESPITE + ' ' + DESCR_CESPITE FROM CES_ANAGRAFICA WHERE ID_CESPITE = ER.ID_FOR_ALL)")
            .Append(" WHEN ERT.KORD_APP = 4 THEN (SELECT COD_ARTICOLO + ' ' + DESCR_ARTICOLO FROM ART_ANAGRAFICA WHERE ID_ARTICOLO = ER.ID_FOR_ALL)")
            .Append(" WHEN ERT.KORD_APP = 46 THEN (SELECT ISNULL(COGNOME,'') + ' ' + ISNULL(NOME,'') FROM CIT_ANAGRAFICA WHERE ID_CITTADINI = ER.ID_FOR_ALL)")
            .Append(" WHEN ERT.KORD_APP = 6 THEN (SELECT DESCR_FUNZIONE FROM MSQ_FUNZIONI WHERE ID_FUNZIONE = ER.ID_FOR_ALL)")
            .Append(" WHEN ERT.KORD_APP = 38 THEN (SELECT COD_PROGETTO + ' - ' + DESCR_PROGETTO FROM PRG_PROGETTI WHERE ID_PROGETTO = ER.ID_FOR_ALL)")
            .Append(" WHEN ERT.KORD_APP = 14 THEN (SELECT ")
            .Append(Syrilio.Evento.Domain.HiddenClass.MaskedEventoLabel("EVA_TESTATA_EVENTO",
                "CONVERT(VARCHAR(10), ID_EVENTO) + ' - ' + NRO_EVENTO + ' - ' + ISNULL(DESCR_TITOLO,'')"))
            .Append(" FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO = ER.ID_FOR_ALL) END),")
            .Append(" CONTACT = (CASE WHEN ERT.KORD_APP = 5 THEN (SELECT ISNULL(COGNOME,'') + ' ' + ISNULL(NOME,'') FROM GCF_CONTATTI WHERE ID_CONTATTO = ER.ID_CONTATTO)")
            .Append(" WHEN ERT.KORD_APP = 22 THEN (SELECT ISNULL(MTO.DESCR_TITOLO_OPERAZIONE, MPO.DESCR_TITOLO_OPERAZIONE) FROM MAN_TESTATA_OPERAZIONI MTO LEFT OUTER JOIN MAN_PRG_OPERAZIONI MPO ON MPO.ID_PROG_OPERAZIONE = MTO.ID_PROG_OPERAZIONE WHERE ID_TESTATA_OP = ER.ID_CONTATTO) END), ");

        // Each field's type is checked by FunctionFor before anything is appended, so an unknown
        // type throws instead of emitting a partial column.
        foreach (var field in refCdataFields)
        {
            var function = FunctionFor(field.Type);
            var fieldId = field.Id.ToString(CultureInfo.InvariantCulture);
            // The field id is an invariant-culture integer, so it can be written into the SQL
            // unbound; the alias matches OutputName, which readers of the result rely on.
            sql.Append($"dbo.{function}(0,ER.ID_EVA_REFERENCES,{fieldId}) AS [{OutputName(field)}], ");
        }

        return sql.ToString();
    }

    /// <summary>
    /// Joins the references of the record <paramref name="recordIdExpression"/> and their types for
    /// the module <paramref name="kord"/>.
    /// </summary>
    public static string Join(string recordIdExpression, int kord) => " INNER JOIN EVA_REFERENCES ER ON ER.ID_EVENTO = " +
                                                                      recordIdExpression + " INNER JOIN EVA_REFERENCE_TYPES ERT ON ERT.ID_EVA_REFERENCE_TYPES = ER.ID_EVA_REFERENCE_TYPES AND ERT.MODULE_KORD_ID = " + kord.ToString(CultureInfo.InvariantCulture);
}
