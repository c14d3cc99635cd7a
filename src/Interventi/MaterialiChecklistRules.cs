namespace Syrilio.Interventi;

/// <summary>Rules of the material checklist rows of a program (MAN_PRG_MATERIALI_CHKLIST).</summary>
internal static class MaterialiChecklistRules
{
    /// <summary>
    /// SQL for the description of the record a row points at, by its module (IDKORD) and record
    /// id (IDMODULE): an altra anagrafica (22), an article (4) or a document (12), as code and
    /// description.
    /// </summary>
    public static string DescrizioneSql(string alias) => $@"CASE {alias}.IDKORD
                WHEN 22 THEN (SELECT CA.COD_CESPITE + ' ' + CA.DESCR_CESPITE FROM CES_ANAGRAFICA CA WHERE CA.ID_CESPITE = {alias}.IDMODULE)
                WHEN 4 THEN (SELECT AA.COD_ARTICOLO + ' ' + AA.DESCR_ARTICOLO FROM ART_ANAGRAFICA AA WHERE AA.ID_ARTICOLO = {alias}.IDMODULE)
                WHEN 12 THEN (SELECT DD.COD_DOCUMENTO + ' ' + DD.DESCR_DOCUMENTO FROM DOC_DOCUMENTI DD WHERE DD.ID_DOCUMENTO = {alias}.IDMODULE)
            END";
}
