using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Syrilio.Common;

namespace Syrilio.Documenti;

/// <summary>
/// Copia della revisione .xlsx da un item a un altro: il documento viene ricostruito in container
/// compresso — ricopiare il blob grezzo di una revisione non
/// compressa lascerebbe la copia senza rappresentazione upload/download (il round-trip assume il
/// container compresso).
/// </summary>
public static class SpreadsheetCopy
{
    private const string BlobSeq = "DOCN_ID_FILE";

    /// <summary>No-op se l'item sorgente non ha revisione .xlsx.</summary>
    public static void CopyItem(IDbConnection conn, IDbTransaction tx,
                                int kordApp, int srcItemId, int dstItemId,
                                int? dstKordApp = null)
    {
        // When no destination kord is given, the copy stays under the source kord.
        var nuovoKord = dstKordApp ?? kordApp;
        // If the source has several rows, only the first one is copied.
        var src = conn.Query(@"
            SELECT s.ID_CREATORE, s.ID_UTENTE_ULT_MOD, df.DOCUMENT, df.IS_COMPRESSED
            FROM DOC_SPREADSHEETS s JOIN DOC_FILES df ON df.ID_DOC_FILE = s.ID_DOC_FILE
            WHERE s.KORD_APP = @kord AND s.ID_ITEM = @item",
            new { kord = kordApp, item = srcItemId }, tx).FirstOrDefault();
        if (src == null) return;

        IDictionary<string, object?> d = (IDictionary<string, object?>)src;
        var zip = d["DOCUMENT"] as byte[];
        if (zip == null) return;

        // Only a trimmed "Y" or "y" means the blob is compressed. A null value, a missing column
        // or any other value is copied as raw bytes.
        var raw = (d.TryGetValue("IS_COMPRESSED", out var c)
            ? c?.ToString()?.Trim() : null) is "Y" or "y"
            ? DocZip.Unzip(zip) : zip;

        // The new id is drawn inside the same transaction, before zipping, because Zip receives
        // it.
        var newId = Sequences.NextId(conn, tx, BlobSeq);
        var newZip = DocZip.Zip(raw, newId, ".xlsx");
        conn.Execute(
            "INSERT INTO DOC_FILES (ID_DOC_FILE, DOCUMENT, GUID, FILE_SIZE, IS_COMPRESSED) VALUES (@id, @zip, NEWID(), @size, 'Y')",
            new { id = newId, zip = newZip, size = raw.Length }, tx);

        // The creator and last-modifier ids are carried over, while both dates are reset to the
        // current time.
        conn.Execute(@"
            INSERT INTO DOC_SPREADSHEETS
              (KORD_APP, ID_ITEM, ID_DOC_FILE, ID_CREATORE, DATA_CREAZIONE, ID_UTENTE_ULT_MOD, DATA_ULTIMA_MOD)
            VALUES (@kord, @item, @docId, @creatore, GETDATE(), @ultMod, GETDATE())",
            new { kord = nuovoKord, item = dstItemId, docId = newId,
                  creatore = d.TryGetValue("ID_CREATORE", out var cr) ? cr : null,
                  ultMod = d.TryGetValue("ID_UTENTE_ULT_MOD", out var um) ? um : null },
            tx);
    }
}
