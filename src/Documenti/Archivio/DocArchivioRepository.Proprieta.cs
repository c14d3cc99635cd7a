/*
 * Reads, checks and saves a document's property fields in the DOC_DOCUMENTI table.
 * ValidateDocument runs read-only checks and returns null, an empty string or newline-joined
 * messages. SaveProprieta opens one serializable transaction and locks the document row. It then
 * checks edit rights and extraction, and optionally merges the input with a loaded snapshot and
 * the current row. It rejects duplicate codes, unknown types and unknown users, then issues one
 * UPDATE built from the allowed columns. ProprietaVersion and ProprietaVersionSql give the version
 * token that the optimistic-lock overload compares and returns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Documenti.Archivio;

/// <summary>
/// Porta C# di GESTIONE/DOC.PRG (repository in stile .NET).
/// Porta: Validate (no transazione, controlli in sola lettura), SaveProprieta,
/// ViewDoc, Move (update RF + revisioni + log). Resto in IMPORT/DOCUMENTI.md.
/// </summary>
public sealed partial class DocArchivioRepository {

    /// <summary>Porta di Validate (GESTIONE/DOC.PRG:660-699): checks in sola lettura.
    /// Valori DB: CODICE_OBBLIGATORIO/DUPLICAZIONE_CODICE = 'Y'/'N'; STATO = 'A'/'O'.</summary>
    public string? ValidateDocument(int idDocumento, int userId, bool isAdmin) {
        using IDbConnection conn = _db.Create();

        // The row comes back only if it exists and the caller is admin or holds L or M permission
        // on the document's folder; the bool is sent as 1/0 for the SQL test.
        ValidateDocumentRow? doc = conn.QueryFirstOrDefault<ValidateDocumentRow>("""
            SELECT DD.COD_DOCUMENTO AS Codice, DD.DESCR_DOCUMENTO AS Descrizione, DD.STATO AS Stato,
                   DTD.CODICE_OBBLIGATORIO AS CodiceObbligatorio, DTD.DUPLICAZIONE_CODICE AS DuplicazioneCodice
            FROM DOC_DOCUMENTI DD JOIN DOC_TIPI_DOCUMENTO DTD ON DTD.ID_TIPO_DOCUMENTO=DD.ID_TIPO_DOCUMENTO
            WHERE DD.ID_DOCUMENTO=@idDocumento AND (@isAdmin=1 OR EXISTS (
              SELECT 1 FROM DOC_PERMESSI P WHERE P.ID_CARTELLA=DD.ID_CARTELLA AND P.ID_UTENTE=@userId
                AND (P.L='Y' OR P.M='Y')))
            """, new { idDocumento, userId, isAdmin = isAdmin ? 1 : 0 });
        // Null means "not found or not visible", which callers can tell apart from the empty
        // string returned for a valid document.
        if (doc == null) return null;

        // All failing checks are collected rather than stopping at the first, so one call reports
        // every problem.
        List<string> errors = new List<string>();
        // A null or all-blank code becomes "", so "   " on a type with CODICE_OBBLIGATORIO = 'Y'
        // gives the mandatory-code message.
        string code = doc.Codice?.Trim() ?? "";
        if (doc.CodiceObbligatorio == "Y" && code.Length == 0)
            errors.Add("Il codice del documento è obbligatorio!");
        // RF=3: il codice duplicato è ammesso se il tipo lo consente (o il doc è obsoleto)
        if (doc.CodiceObbligatorio == "Y" && code.Length > 0 && doc.DuplicazioneCodice == "N" && doc.Stato != "O") {
            (string? altroDoc, string? cartella) = conn.QueryFirstOrDefault<(string? Descr, string? Cartella)>("""
                SELECT TOP 1 DD.DESCR_DOCUMENTO AS Descrizione, DC.DESCR_CARTELLA AS Cartella
                FROM DOC_DOCUMENTI DD JOIN DOC_CARTELLE DC ON DC.ID_CARTELLA=DD.ID_CARTELLA
                WHERE DD.ID_DOCUMENTO<>@idDocumento AND DD.COD_DOCUMENTO=@code AND DD.STATO='A'
                """,
                new { idDocumento, code });
            // With no matching row both tuple fields stay null, so a hit is detected when either
            // field is set.
            if (altroDoc != null || cartella != null) {
                errors.Add("Il tipo di documento non consente la duplicazione del codice!");
                errors.Add($"Esiste già il documento codice: {code} - {altroDoc} nella cartella: {cartella}");
            }
        }
        if (string.IsNullOrWhiteSpace(doc.Descrizione))
            errors.Add("La descrizione del documento è obbligatoria!");
        // Example: blank mandatory code plus blank description yields two lines joined by "\n"; no
        // errors yields "".
        return errors.Count == 0 ? "" : string.Join("\n", errors);
    }

    /// <summary>Porta di Doc::Doc_Document::CanEditDocument: visibilità (RF 001.007-001.009/030-035,
    /// 113, 483-487, 521-531 di IMPORT/DOCUMENTI.md; corpo in ALLEGATO/EDTDOC.PRG:585-604).</summary>
    private static bool CanEditDocument(IDbConnection conn, IDbTransaction tx, int idDocumento, int userId, bool isAdmin) {
        // Admins skip the permission query; otherwise the user needs R or M on the document's
        // folder, checked inside the caller's transaction.
        if (isAdmin) return true;
        return conn.ExecuteScalar<int>("""
            SELECT CASE WHEN EXISTS (
                SELECT 1 FROM DOC_DOCUMENTI DD INNER JOIN DOC_PERMESSI DP ON DP.ID_CARTELLA = DD.ID_CARTELLA
                WHERE DD.ID_DOCUMENTO = @idDocumento AND DP.ID_UTENTE = @userId AND (DP.R = 'Y' OR DP.M = 'Y'))
              THEN 1 ELSE 0 END
            """, new { idDocumento, userId }, tx) == 1;
    }

    /// <summary>Porta di Doc::Doc_Document::CanReadDocument: Check_Controllo + Select_Area
    /// (ALLEGATO/DB.PRG:113-117,201-220).</summary>
    private static bool CanReadDocument(IDbConnection conn, IDbTransaction tx, int idDocumento, int userId, bool isAdmin) {
        // Non-admins pass if a template folder meets the TEMPLATES flag, if a folder with no
        // PROF_ID and no template meets IS_PROF_ADMIN, or if they hold L or M on the folder.
        if (isAdmin) return true;
        return conn.ExecuteScalar<int>("""
            SELECT CASE WHEN EXISTS (
                SELECT 1 FROM DOC_DOCUMENTI DD
                  INNER JOIN DOC_CARTELLE DC ON DC.ID_CARTELLA=DD.ID_CARTELLA
                  INNER JOIN NGT_UTENTI U ON U.ID_UTENTE=@userId
                WHERE DD.ID_DOCUMENTO=@idDocumento
                  AND ((DC.ID_TEMPLATE IS NOT NULL AND U.TEMPLATES='Y')
                    OR (DC.PROF_ID IS NULL AND DC.ID_TEMPLATE IS NULL AND U.IS_PROF_ADMIN='Y')))
              OR EXISTS (
                SELECT 1 FROM DOC_DOCUMENTI DD
                  INNER JOIN DOC_PERMESSI DP ON DP.ID_CARTELLA=DD.ID_CARTELLA
                WHERE DD.ID_DOCUMENTO=@idDocumento AND DP.ID_UTENTE=@userId
                  AND (DP.L='Y' OR DP.M='Y'))
              THEN 1 ELSE 0 END
            """, new { idDocumento, userId }, tx) == 1;
    }

    /// <summary>
    /// Porta di Doc::doc_archivio::SaveProprieta (GESTIONE/DOC.PRG:397-554).
    /// Il solo editor (proprietario lock o ADMIN, RF 001.007-001.009) può
    /// salvare. Campi bloccati nello stato attuale (RF 000.017, 000.028-000.031)
    /// o assenti dall'input: il valore attuale vince.
    /// </summary>
    public DocProprietaResult SaveProprieta(int idDocumento, DocProprietaUpdateInput input, int userId, bool isAdmin)
        => SaveProprieta(idDocumento, input, userId, isAdmin, expectedVersion: null);

    /// <summary>Optimistic-lock overload.</summary>
    public DocProprietaResult SaveProprieta(int idDocumento, DocProprietaUpdateInput input, int userId, bool isAdmin, string? expectedVersion) {
        // A blank description is rejected before any connection or transaction is opened.
        string descr = (input.Descrizione ?? "").Trim();
        if (descr.Length == 0) return new DocProprietaResult(DocProprietaStatus.ValidationError);

        using IDbConnection conn = _db.Create();
        // The connection is opened explicitly because BeginTransaction needs an open connection.
        conn.Open();
        using IDbTransaction tx = conn.BeginTransaction(IsolationLevel.Serializable);

        // UPDLOCK with HOLDLOCK under Serializable keeps this row locked until commit or rollback,
        // so two concurrent saves of the same document run one after the other.
        ProprietaRow? attuale = conn.QueryFirstOrDefault<ProprietaRow>(
            "SELECT ID_CARTELLA AS IdCartella, STATO AS Stato FROM DOC_DOCUMENTI WITH (UPDLOCK, HOLDLOCK) WHERE ID_DOCUMENTO = @idDocumento",
            new { idDocumento }, tx);
        // Every early exit rolls back first so the row lock is released.
        if (attuale == null) { tx.Rollback(); return new DocProprietaResult(DocProprietaStatus.NotFound); }

        // Edit rights are checked after the lock, so they are evaluated against the locked row.
        if (!CanEditDocument(conn, tx, idDocumento, userId, isAdmin)) {
            tx.Rollback(); return new DocProprietaResult(DocProprietaStatus.Forbidden);
        }
        // Any revision with ID_UTENTE_ESTR set blocks the save with Extracted.
        if (conn.ExecuteScalar<int>("SELECT CASE WHEN EXISTS (SELECT 1 FROM DOC_REVISIONI WHERE ID_DOCUMENTO = @idDocumento AND ID_UTENTE_ESTR IS NOT NULL) THEN 1 ELSE 0 END",
            new { idDocumento }, tx) == 1) { tx.Rollback(); return new DocProprietaResult(DocProprietaStatus.Extracted); }

        // Merge a tre vie fra input, versione caricata e versione attuale.
        DocProprietaUpdateInput? input0 = input.Loaded;
        // With a loaded snapshot the three-way merge replaces the later version-token check, so
        // concurrent edits to other fields are kept.
        if (input0 is not null) {
            // The current row is re-read inside the transaction to form the third side of the
            // merge.
            var ad = ((IDictionary<string, object>)conn.QueryFirst("SELECT COD_DOCUMENTO, DESCR_DOCUMENTO, NOTE, MODELLO, ID_TIPO_DOCUMENTO, STATO, DATA_OBSOLETO, ID_UTENTE_OBS FROM DOC_DOCUMENTI WHERE ID_DOCUMENTO = @idDocumento", new { idDocumento }, tx)).AsDict();
            string? atCod = Cols.Str(ad, "COD_DOCUMENTO");
            string atDescr = Cols.Str(ad, "DESCR_DOCUMENTO") ?? "";
            string? atNote = ad.TryGetValue("NOTE", out var atn) ? atn as string : null;
            bool atModello = Cols.IsY(ad, "MODELLO");
            string? atStato = Cols.Str(ad, "STATO");
            int? atTipo = Cols.Integer(ad, "ID_TIPO_DOCUMENTO");
            // Dates are cut to the day so a time component alone does not count as a change.
            DateTime? atDataObs = Cols.Dt(ad, "DATA_OBSOLETO")?.Date;
            int? atIdUtenteObs = Cols.Integer(ad, "ID_UTENTE_OBS");
            var att = new DocProprietaUpdateInput(atCod, atDescr, atNote, atModello, atStato, atTipo, atDataObs, atIdUtenteObs);
            var mio = ProprietaComparable(input);
            var loaded = ProprietaComparable(input0);
            input = FieldMerge.Merge(mio, loaded, att, ProprietaFields);
            // If the user did not touch the obsolete date, it is set to null, which later means
            // "leave the column as it is".
            if (!FieldMerge.Changed(mio, loaded, "DataObsoleto")) input = input with { DataObsoleto = null };
            if (!FieldMerge.Changed(mio, loaded, "IdUtenteObs")) input = input with { IdUtenteObs = null };
            // The description is taken again from the merged input because the merge may have
            // replaced it.
            descr = (input.Descrizione ?? "").Trim();
        }

        bool canAdmin = CanAdminFolder(conn, tx, attuale.IdCartella, userId, isAdmin);
        // A blank code is stored as NULL rather than as an empty string.
        string? nuovoCodice = string.IsNullOrWhiteSpace(input.Codice) ? null : input.Codice.Trim();

        // Like ValidateDocument, this duplicate check honours the type's CODICE_OBBLIGATORIO and
        // DUPLICAZIONE_CODICE flags and skips obsolete documents (RF=3), using the resulting type and state.
        string? statoPrevisto = canAdmin && (input.Stato == "A" || input.Stato == "O") ? input.Stato : attuale.Stato?.Trim();
        // Documents that will be obsolete skip the duplicate check entirely.
        if (nuovoCodice != null && statoPrevisto != "O") {
            // The type tested is the admin's new type if given, otherwise COALESCE falls back to
            // the document's current type; only types with mandatory, non-duplicable codes can
            // conflict.
            string? altro = conn.QueryFirstOrDefault<string>("""
                SELECT TOP 1 DC.DESCR_CARTELLA FROM DOC_DOCUMENTI DD INNER JOIN DOC_CARTELLE DC ON DC.ID_CARTELLA = DD.ID_CARTELLA
                WHERE DD.ID_DOCUMENTO <> @idDocumento AND DD.COD_DOCUMENTO = @cod AND DD.STATO = 'A'
                  AND EXISTS (SELECT 1 FROM DOC_TIPI_DOCUMENTO T
                    WHERE T.ID_TIPO_DOCUMENTO = COALESCE(@tipo, (SELECT X.ID_TIPO_DOCUMENTO FROM DOC_DOCUMENTI X WHERE X.ID_DOCUMENTO = @idDocumento))
                      AND T.CODICE_OBBLIGATORIO = 'Y' AND T.DUPLICAZIONE_CODICE = 'N')
                """,
                new { idDocumento, cod = nuovoCodice, tipo = canAdmin ? input.IdTipoDocumento : null }, tx);
            // The conflicting document's folder description is returned with DuplicateCode.
            if (altro != null) {
                tx.Rollback(); return new DocProprietaResult(DocProprietaStatus.DuplicateCode, altro);
            }
        }

        // tipo: solo admin, con verifica di esistenza
        int? nuovoTipo = null;
        // Only a folder admin can change the type, and an id missing from DOC_TIPI_DOCUMENTO gives
        // InvalidTipo.
        if (canAdmin && input.IdTipoDocumento is int idTipo) {
            if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM DOC_TIPI_DOCUMENTO WHERE ID_TIPO_DOCUMENTO = @t", new { t = idTipo }, tx) == 0) {
                tx.Rollback(); return new DocProprietaResult(DocProprietaStatus.InvalidTipo);
            }
            nuovoTipo = idTipo;
        }

        // These four columns are always written, so a missing code clears COD_DOCUMENTO.
        var sets = new List<string> { "COD_DOCUMENTO = @cod", "DESCR_DOCUMENTO = @descr", "NOTE = @note", "MODELLO = @modello" };
        if (nuovoTipo != null) sets.Add("ID_TIPO_DOCUMENTO = @idTipo");

        string? statoAttuale = attuale.Stato?.Trim();
        // Non-admin input, or any state other than "A" or "O", leaves STATO untouched.
        string? nuovoStato = canAdmin && (input.Stato == "A" || input.Stato == "O") ? input.Stato : null;
        // Example: current "A " trims to "A"; input "O" differs ordinally, so STATO is added to
        // the update.
        bool statoCambiato = nuovoStato != null && !string.Equals(nuovoStato, statoAttuale, System.StringComparison.Ordinal);
        if (statoCambiato) sets.Add("STATO = @stato");

        // Data/utente obsoleto presi dall'input (admin): null = lascia invariato;
        // con cambio stato e null si usano GETDATE()/utente corrente.
        DateTime? dataObs = null;
        int? idUtenteObs = null;
        // Example: an admin sets "O" with no date or user, giving DATA_OBSOLETO = GETDATE() and
        // ID_UTENTE_OBS = caller. Returning to "A" clears both. A document already "O" with no
        // input keeps both.
        string? statoFinale = nuovoStato ?? statoAttuale;
        if (statoFinale == "O") {
            if (canAdmin && input.DataObsoleto != null) {
                sets.Add("DATA_OBSOLETO = @dataObs");
                dataObs = input.DataObsoleto;
            } else if (statoCambiato) {
                sets.Add("DATA_OBSOLETO = GETDATE()");
            }
            if (canAdmin && input.IdUtenteObs != null) {
                int u = input.IdUtenteObs.Value;
                // An unknown obsolete-user id rolls back with ValidationError.
                if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM NGT_UTENTI WHERE ID_UTENTE = @u", new { u }, tx) == 0) {
                    tx.Rollback(); return new DocProprietaResult(DocProprietaStatus.ValidationError);
                }
                sets.Add("ID_UTENTE_OBS = @idUtenteObs");
                idUtenteObs = u;
            } else if (statoCambiato) {
                sets.Add("ID_UTENTE_OBS = @userId");
            }
        } else if (statoCambiato) {
            sets.Add("DATA_OBSOLETO = NULL");
            sets.Add("ID_UTENTE_OBS = NULL");
        }
        // The version token is compared only on the non-merge path, with the reload message as the
        // text for a mismatch.
        if (input.Loaded is null) DataVersion.Check(conn, tx, ProprietaVersionSql, new { id = idDocumento }, expectedVersion, "Le proprietà del documento sono state modificate da un altro utente dopo che la scheda è stata caricata: ricarica la scheda.");

        // SET fragments come from fixed strings only; all values go through parameters, and unused
        // ones such as stato are simply ignored.
        conn.Execute("UPDATE DOC_DOCUMENTI SET " + string.Join(", ", sets) + " WHERE ID_DOCUMENTO = @idDocumento",
            new {
                idDocumento, cod = nuovoCodice, descr, input.Note, modello = YN(input.Modello),
                idTipo = nuovoTipo, stato = nuovoStato, userId, dataObs, idUtenteObs
            }, tx);
        // The new token is read before commit, inside the same transaction, and only when the
        // caller supplied one.
        string? version = expectedVersion is null ? null : DataVersion.Read(conn, tx, ProprietaVersionSql, new { id = idDocumento });
        tx.Commit();
        return new DocProprietaResult(DocProprietaStatus.Success) { Version = version };
    }

    /// <summary>
    /// Reads the current token outside any transaction, for callers to pass back as
    /// expectedVersion.
    /// </summary>
    public string? ProprietaVersion(int idDocumento)
        => DataVersion.Read(_db, ProprietaVersionSql, new { id = idDocumento });

    /// <summary>
    /// Copies the input with its obsolete date cut to the day, so merge comparisons ignore time of
    /// day.
    /// </summary>
    private static DocProprietaUpdateInput ProprietaComparable(DocProprietaUpdateInput i)
        => i with { DataObsoleto = i.DataObsoleto?.Date };
}
