/*
 * Creates a new catalogue article as a copy of an existing one in two steps. Seed builds an
 * editable draft from the source record and its custom data sections. Save then copies the source
 * row and its dependent data into a new article, applies the user's edits, and does all of this in
 * one transaction. The copy stays consistent because every insert runs on the same connection and
 * transaction.
 */
using System.Data;
using Dapper;
using Syrilio.Cdata;
using Syrilio.Common;
using Syrilio.Documenti;
using Syrilio.Riferimenti;

namespace Syrilio.Articoli;

public sealed record ArticoloDuplicaSeed(int SourceId, ArticoloDetail Testata, IReadOnlyList<CdataSection> Cdata);
public sealed record ArticoloDuplicaInput(ArticoloForm Form, IReadOnlyList<CdataValueIn> Cdata);

public static class ArticoloDuplica
{
    /// <summary>
    /// A null code becomes empty and trailing spaces are dropped. The code is then cut to 42
    /// characters so the result fits in 50. For example, a 60-character code keeps its first 42
    /// characters plus " - Copia", giving 50.
    /// </summary>
    public static string CopyCode(string code)
    {
        code = (code ?? "").TrimEnd();
        const string suffix = " - Copia";
        return code[..Math.Min(code.Length, 50 - suffix.Length)] + suffix;
    }

    /// <summary>
    /// Id 0, a null snapshot hash and no links mark the draft as a record that has not been saved
    /// yet.
    /// </summary>
    public static ArticoloDetail SeedTestata(ArticoloDetail source) =>
        source with { Id = 0, Cod = CopyCode(source.Cod), SnapshotHash = null, HasCollegamenti = false };
}

public sealed class ArticoloDuplicaService(
    Syrilio.Config.IDbConnectionFactory db,
    ArticoloRepository read,
    ArticoloWriteService write,
    CdataRepository cdata,
    CdataWriteService cdataWrite)
{
    /// <summary>
    /// The custom data sections come from the source article, read with this user's access and the
    /// datiP flag.
    /// </summary>
    public ArticoloDuplicaSeed Seed(int sourceId, int userId, bool datiP)
    {
        var source = read.FindById(sourceId) ?? throw ApiException.NotFound("Articolo inesistente");
        return new ArticoloDuplicaSeed(sourceId, ArticoloDuplica.SeedTestata(source), cdata.ForArticolo(sourceId, userId, datiP));
    }

    /// <summary>
    /// The form is validated and the editable custom field ids are read before the transaction
    /// opens.
    /// </summary>
    public int Save(int sourceId, ArticoloDuplicaInput input, int userId, bool datiP)
    {
        write.Validate(input.Form);
        var editableCdata = cdata.EditableFieldIdsForDraft(4, input.Form.IdTipoArticolo!.Value, userId, datiP);
        using var conn = db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // The source row is locked before anything is inserted. If it is missing, the method
        // throws before anything is written.
        if (!RecordDelete.LockTestata(conn, tx, "ART_ANAGRAFICA", "ID_ARTICOLO", sourceId))
            throw ApiException.NotFound("Articolo inesistente");
        var columns = ArticoloWriteRepository.Editable.Concat(["COEFF_CONV_ACQ_GEST", "COEFF_CONV_GEST_VEN",
            "ID_PRODUTTORE", "DATA_INS", "ID_CORRISPONDENTE_ART", "FOTO", "FOTO_SECOND", "PROF_ID", "NOTE", "NOTE_TXT"]).ToList();
        // The NOTE_HTML column may be absent from the schema, so it is copied and read only when
        // present.
        var noteHtml = Syrilio.Config.SchemaColumns.Has(conn, "ART_ANAGRAFICA", "NOTE_HTML", tx);
        if (noteHtml) columns.Add("NOTE_HTML");
        string? sourceNoteHtml = noteHtml
            ? conn.QuerySingleOrDefault<string?>("SELECT NOTE_HTML FROM ART_ANAGRAFICA WHERE ID_ARTICOLO=@sourceId", new { sourceId }, tx)
            : null;
        // The notes are rewritten only when the user's body differs from the source body after
        // canonicalising. Otherwise both note requests stay null.
        var userHtmlChanged = FieldMerge.Canon(input.Form.NoteBodyHtml) != FieldMerge.Canon(NoteHtml.UnwrapBody(sourceNoteHtml));
        var noteHtmlRequest = userHtmlChanged ? NoteHtml.Wrap(input.Form.NoteBodyHtml) : null;
        var notePlainRequest = userHtmlChanged ? NoteHtml.ToPlainText(input.Form.NoteBodyHtml) : null;
        var id = Syrilio.Common.Sequences.NextId(conn, tx, "ARTN_ID_ARTICOLO");
        var columnList = string.Join(",", columns);
        // PROF_ID is inserted as the literal 0 instead of being copied from the source.
        var selected = string.Join(",", columns.Select(c => c == "PROF_ID" ? "0" : c));
        // Stored columns are copied straight from the source row. UpdateCore then overwrites them
        // with the form values.
        conn.Execute($"INSERT INTO ART_ANAGRAFICA (ID_ARTICOLO,{columnList})\r\n            SELECT @id,{selected}\r\n            FROM ART_ANAGRAFICA WHERE ID_ARTICOLO=@sourceId", new { id, sourceId }, tx);
        ArticoloWriteRepository.UpdateCore(conn, tx, id, input.Form, noteHtmlRequest, notePlainRequest);
        CopyReferences(conn, tx, sourceId, id);
        // Each custom data type has its own value table. For each table, the source's non-model
        // values in module 4 sections are copied with ISMODELLO 'N'.
        foreach (var table in Enum.GetValues<CdataType>().Select(t => t.ValueTable()))
            conn.Execute($"INSERT INTO {table} (ID_CDATA_FLD,ID_MODULE_REC_ID,VALUE,ISMODELLO)\r\n                SELECT V.ID_CDATA_FLD,@id,V.VALUE,'N' FROM {table} V\r\n                JOIN CDATA_FIELDS F ON F.ID_CDATA_FLD=V.ID_CDATA_FLD\r\n                JOIN CDATA_SECTIONS S ON S.ID_CDATA_SEC=F.ID_CDATA_SEC\r\n                WHERE V.ID_MODULE_REC_ID=@sourceId AND S.KORD_APP=4\r\n                  AND (V.ISMODELLO IS NULL OR V.ISMODELLO<>'Y')", new { id, sourceId }, tx);
        SpreadsheetCopy.CopyItem(conn, tx, 4, sourceId, id);
        // The user's values are saved after the copied ones, limited to the editable fields. This
        // step is skipped when the list is empty.
        if (input.Cdata is { Count: > 0 })
            cdataWrite.Save(4, id, input.Cdata, editableCdata, userId, conn, tx, false);
        // An exception before this line disposes the transaction without committing it.
        tx.Commit();
        return id;
    }

    /// <summary>
    /// Each non-model module 4 reference gets a fresh id from the sequence. Its value rows in every
    /// RefValueTables table are copied from the old id to the new one.
    /// </summary>
    private static void CopyReferences(IDbConnection conn, IDbTransaction tx, int sourceId, int id)
    {
        var refs = conn.Query(
            @"SELECT R.ID_EVA_REFERENCES,R.ID_EVA_REFERENCE_TYPES,R.ID_FOR_ALL,R.ID_CONTATTO
            FROM EVA_REFERENCES R JOIN EVA_REFERENCE_TYPES T ON T.ID_EVA_REFERENCE_TYPES=R.ID_EVA_REFERENCE_TYPES
            WHERE R.ID_EVENTO=@sourceId AND T.MODULE_KORD_ID=4
              AND (R.IS_MODELLO IS NULL OR R.IS_MODELLO<>'Y')", new { sourceId }, tx).ToList();
        foreach (var row in refs)
        {
            var oldRefId = (int)row.ID_EVA_REFERENCES;
            var newRefId = Syrilio.Common.Sequences.NextId(conn, tx, "EVAN_ID_EVA_REFERENCES");
            conn.Execute(@"INSERT INTO EVA_REFERENCES
                (ID_EVA_REFERENCES,ID_EVA_REFERENCE_TYPES,ID_EVENTO,ID_FOR_ALL,ID_CONTATTO,IS_MODELLO)
                VALUES (@newRefId,@typeId,@id,@destinationId,@contactId,'N')", new
            {
                newRefId,
                typeId = (int)row.ID_EVA_REFERENCE_TYPES,
                id,
                destinationId = (int?)row.ID_FOR_ALL,
                contactId = (int?)row.ID_CONTATTO,
            }, tx);
            foreach (var table in RefValueTables.All)
                conn.Execute($@"INSERT INTO {table} (ID_EVA_REF_CDATA,ID_EVA_REFERENCES,VALUE)
                    SELECT ID_EVA_REF_CDATA,@newRefId,VALUE FROM {table} WHERE ID_EVA_REFERENCES=@oldRefId",
                    new { newRefId, oldRefId }, tx);
        }
    }
}
