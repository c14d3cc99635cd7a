/*
 * Holds the T-SQL text for the document archive's reads: folder tree and listing, cross-folder
 * search, revisions, verifications, distributions, file resolution, the approved-revision
 * register, permission gates and lock-snapshot reads. Most queries gate access the same way:
 * @isAdmin = 1, or template/professional-admin promotion on the folder, or an L or M role in
 * DOC_PERMESSI. DocReadAcl holds that rule once and is concatenated into several document queries,
 * so each of them must be given @isAdmin, @userId and @idDocumento. Dapper binds @-names by
 * property name and expands the list parameter in `IN @idCartelle`. The {LOCK} slot must be
 * replaced before the text is run.
 */
using Dapper;
using Syrilio.Config;

namespace Syrilio.Documenti.Archivio;

/// <summary>
/// SQL conventions (T-SQL only):
/// - Lists always ORDER BY (deterministic).
/// - ACL generalises Delphi's <c>DOC_PERMESSI</c> reads: an administrator (<see cref="UserContext.IsAdmin"/>), or
///   any user holding <c>L</c> or <c>M</c> on the folder (Delphi <c>sf_GetUserDocumentRoles</c>).
/// </summary>
public sealed partial class DocArchivioRepository
{
    /// <summary>
    /// The only dependency the repository holds, through which database connections are obtained.
    /// It is readonly, so it is fixed once the constructor has run. Every query constant in the
    /// class is plain text with no state of its own. What each query returns therefore depends only
    /// on the database contents and on the parameter values bound when it is executed.
    /// </summary>
    private readonly IDbConnectionFactory _db;

    /// <summary>
    /// Stores the injected factory as it is, with no null check. A null factory therefore does not
    /// fail here but only on the first use of _db. Creating the repository neither opens a
    /// connection nor checks the schema, so any SQL error surfaces only when a query is executed.
    /// </summary>
    public DocArchivioRepository(IDbConnectionFactory db) => _db = db;

    // Mirrors Delphi sqlCartelle: sp_DOC_CARTELLE + ACL ((M|L)) + CheckCartellaAutoDistribuzione flag.
    // Folders are Prof/source based — ID_PROF identifies the user's profession template chain, exactly as
    // in the C/S client (getAlbero filters cdsCartelle by ID_PROF). Template folders are shown only for source 2.
    private const string FolderTreeSql = @"
        SELECT DC.ID_CARTELLA AS Id, DC.ID_PADRE AS IdPadre, DC.DESCR_CARTELLA AS Descr,
               CAST(CASE WHEN EXISTS (SELECT 1 FROM DOC_AUTO_DISTRIBUTION ad
                                       WHERE ad.ID_CARTELLA = DC.ID_CARTELLA AND ad.ATTIVA = 'Y')
                    THEN 1 ELSE 0 END AS BIT) AS AutoDistrib,
               CAST(CASE WHEN EXISTS (SELECT 1 FROM DOC_AUTO_DISTRIBUTION ad2
                                       WHERE ad2.ID_CARTELLA = DC.ID_CARTELLA)
                    THEN 1 ELSE 0 END AS BIT) AS AutoDistribConfigured,
               CAST(CASE WHEN @isAdmin = 1 OR @sourceRead = 1
                           OR DP.M = 'Y' OR DP.R = 'Y' OR DP.V = 'Y' OR DP.A = 'Y'
                           OR DP.D = 'Y' OR DP.REV = 'Y' OR DP.INS = 'Y'
                    THEN 0 ELSE 1 END AS BIT) AS OnlyRead,
               -- CanDistribuzione mirrors Delphi TdmdDocumenti.CanSend (D='Y' OR module admin; M is not enough).
               -- Distribuzione tab when false (frDocMain.pgcDocumentiChange, QBDocMainMsg17).
               CAST(CASE WHEN @isAdmin = 1 OR @sourceRead = 1 OR DP.D = 'Y'
                    THEN 1 ELSE 0 END AS BIT) AS CanDistribuzione,
               -- CanAdmin = Delphi IsAdminCartella (folder M) OR module admin (Pers1): gates the folder context
               -- menu's admin actions (new/cut/copy/delete/assign-roles/import/export/rename/auto-distrib).
               CAST(CASE WHEN @isAdmin = 1 OR DP.M = 'Y'
                    THEN 1 ELSE 0 END AS BIT) AS CanAdmin,
               -- The individual DOC_PERMESSI roles the C/S popup handlers read one by one (CanEdit/CanVerifica/
               -- CanApprova/canREV/CanInsert in frDocMain): each decides which entries of the document and
               -- revision right-click menus are VISIBLE at all. Folder-admin (M) and module-admin imply them.
               CAST(CASE WHEN @isAdmin = 1 OR DP.R = 'Y' OR DP.M = 'Y'
                    THEN 1 ELSE 0 END AS BIT) AS CanEdit,
               CAST(CASE WHEN @isAdmin = 1 OR DP.V = 'Y' OR DP.M = 'Y'
                    THEN 1 ELSE 0 END AS BIT) AS CanVerifica,
               -- Raw folder V flag ONLY (no M, no module admin): the C/S actRAnnullaMiaVerifica visibility gates on
               -- sqlPermessiCartellaV='Y' verbatim, distinct from CanVerifica (V OR M OR admin).
               CAST(CASE WHEN DP.V = 'Y' THEN 1 ELSE 0 END AS BIT) AS CanVRaw,
               CAST(CASE WHEN @isAdmin = 1 OR DP.A = 'Y' OR DP.M = 'Y'
                    THEN 1 ELSE 0 END AS BIT) AS CanApprova,
               CAST(CASE WHEN @isAdmin = 1 OR DP.REV = 'Y' OR DP.M = 'Y'
                    THEN 1 ELSE 0 END AS BIT) AS CanRev,
               CAST(CASE WHEN @isAdmin = 1 OR DP.INS = 'Y' OR DP.M = 'Y'
                    THEN 1 ELSE 0 END AS BIT) AS CanInsert
              ,CAST(CASE WHEN @isAdmin = 1 OR @sourceRead = 1
                           OR DP.M = 'Y'
                           OR (DP.INS = 'Y' AND DP.REV = 'Y' AND
                                ((PAR.RUOLO_APPROVA_RICHIESTO <> 'Y' AND DP.R = 'Y')
                                 OR (DP.V = 'Y' AND DP.A = 'Y')))
                    THEN 1 ELSE 0 END AS BIT) AS CanInsertNewDocument
        FROM DOC_CARTELLE DC
        -- At most one row per (user, folder) — PK_DOC_PERMESSI is unique on (ID_UTENTE, ID_CARTELLA).
        LEFT JOIN DOC_PERMESSI DP
               ON DP.ID_CARTELLA = DC.ID_CARTELLA AND DP.ID_UTENTE = @userId
        -- DOC_PARAMETRI is a singleton; read it once instead of once per row inside CanInsertNewDocument.
        CROSS JOIN (SELECT ISNULL((SELECT TOP 1 RUOLO_APPROVA_RICHIESTO FROM DOC_PARAMETRI), 'N')
                           AS RUOLO_APPROVA_RICHIESTO) PAR
        WHERE ((@source = 0 AND DC.PROF_ID = @profId AND DC.ID_TEMPLATE IS NULL)
            OR (@source = 1 AND DC.PROF_ID IS NULL AND DC.ID_TEMPLATE IS NULL)
            OR (@source = 2 AND DC.ID_TEMPLATE IS NOT NULL AND DC.TEMPLATE = @template))
          AND (@isAdmin = 1
            OR (@source = 1 AND EXISTS (SELECT 1 FROM NGT_UTENTI U
                                        WHERE U.ID_UTENTE = @userId AND U.IS_PROF_ADMIN = 'Y'))
            OR (@source = 2 AND EXISTS (SELECT 1 FROM NGT_UTENTI U
                                        WHERE U.ID_UTENTE = @userId AND U.TEMPLATES = 'Y'))
            OR DP.L = 'Y' OR DP.M = 'Y')
        -- Order globally by DESCR_CARTELLA (SQL Server collation) so every tree LEVEL renders alphabetically,
        -- faithful to Delphi sqlCartelle (ORDER BY LEVEL, DESCR_CARTELLA — all real folders are LEVEL 1).
        -- The frontend promotes orphan folders (template-parent excluded) to root; with a global DESCR order
        -- they interleave alphabetically among the true roots, exactly like the C/S tree.
        ORDER BY DC.DESCR_CARTELLA";

    // Mirrors Delphi sqlDocumenti: DOC_DOCUMENTI + V_DOC_REVISIONI_VALIDE + V_DOC_REVISIONI_DISTRIB + tipo + nota.
    // Folder listing is ordered by COD_DOCUMENTO because sqlDocumenti has no explicit ORDER BY.
    private const string DocsInFolderSql = @"
        SELECT DD.ID_DOCUMENTO AS IdDocumento, DD.COD_DOCUMENTO AS Codice, DD.DESCR_DOCUMENTO AS Descrizione,
               DTP.DESCR_TIPO_DOCUMENTO AS Tipo, DD.STATO AS Stato,
               -- ISNULL(...,-2) faithful to the C/S sqlDocumenti: a document with no VALID revision (a
               -- da-definisci header, or an obsolete doc whose revision is no longer valid) shows NRO_REVISIONE=-2.
               -- The doc-row Elimina (actDElimina) is gated on -2, so this is what makes it appear.
               ISNULL(REV.NRO_REVISIONE, -2) AS NroRevisione, REV.DATA_APPROVAZIONE AS DataApprovazione, REV.DATA_VALIDITA AS DataValidita,
               REV.ESTENSIONE_FILE AS Estensione,
               CAST(CASE WHEN dbo.sf_DOC_WITH_NOT_APPROVED_REVISION(DD.ID_DOCUMENTO) = 1
                    THEN 1 ELSE 0 END AS BIT) AS InModifica,
               -- Checked out by THIS user: the C/S popDocumenti short-circuits to only Archivia in that case.
               CAST(CASE WHEN EXISTS (
                     SELECT 1 FROM DOC_REVISIONI RX
                     WHERE RX.ID_DOCUMENTO = DD.ID_DOCUMENTO AND RX.ID_UTENTE_ESTR = @userId)
                    THEN 1 ELSE 0 END AS BIT) AS EstrattoDaMe,
               CAST(CASE WHEN VDRD.DISTRIBUITA = 'Y' THEN 1 ELSE 0 END AS BIT) AS Distribuito,
               CAST(CASE WHEN EXISTS (
                     SELECT 1 FROM DOC_DISTRIBUZIONE DIST
                       INNER JOIN DOC_LISTE_DISTRIBUZIONE DLD ON DLD.ID_DISTRIBUZIONE = DIST.ID_DISTRIBUZIONE
                     WHERE DIST.ID_REVISIONE = REV.ID_REVISIONE AND DLD.ID_DIPENDENTE = @idDipendente)
                    THEN 1 ELSE 0 END AS BIT) AS DistribuitoAMe,
               DD.NOTE AS ContenutoSintetico,
               CAST(CASE WHEN DTP.MODIFICABILE = 'Y' THEN 1 ELSE 0 END AS BIT) AS Modificabile,
               -- IsPublicFile (Delphi): the valid revision has an alternate/published file (ID_FILE_ALT); disables
               -- (keeps visible) Estrai-in-modifica. V_DOC_REVISIONI_VALIDE has no ID_FILE_ALT so join DOC_REVISIONI.
               CAST(CASE WHEN RALT.ID_FILE_ALT IS NULL THEN 0 ELSE 1 END AS BIT) AS FilePubblico,
               CAST(CASE WHEN DTS.GESTIONE_FILE = 'Y' THEN 1 ELSE 0 END AS BIT) AS GestioneFile,
               -- Delphi sqlDocumenti: DOC_FILES DOF ON DOF.ID_DOC_FILE = REV.ID_FILE, where the view's ID_FILE is
               -- ISNULL(ID_FILE_ALT, ID_DOC_FILE) — the public file's size when the valid revision has one.
               DOF.FILE_SIZE AS FileSize
        FROM DOC_DOCUMENTI DD
          LEFT OUTER JOIN V_DOC_REVISIONI_VALIDE REV ON REV.ID_DOCUMENTO = DD.ID_DOCUMENTO
          LEFT OUTER JOIN DOC_REVISIONI RALT ON RALT.ID_REVISIONE = REV.ID_REVISIONE
          LEFT OUTER JOIN DOC_FILES DOF ON DOF.ID_DOC_FILE = REV.ID_FILE
          LEFT OUTER JOIN V_DOC_REVISIONI_DISTRIB VDRD ON VDRD.ID_REVISIONE = REV.ID_REVISIONE
          LEFT OUTER JOIN DOC_TIPI_DOCUMENTO DTP ON DTP.ID_TIPO_DOCUMENTO = DD.ID_TIPO_DOCUMENTO
          LEFT OUTER JOIN DOC_TIPI_SUPPORTO DTS ON DTS.ID_TIPO_SUPPORTO = DTP.ID_TIPO_SUPPORTO
        WHERE DD.ID_CARTELLA = @idCartella
          AND (@isAdmin = 1
            OR EXISTS (SELECT 1 FROM DOC_CARTELLE DCX, NGT_UTENTI U
                       WHERE DCX.ID_CARTELLA = @idCartella AND U.ID_UTENTE = @userId
                         AND ((DCX.ID_TEMPLATE IS NOT NULL AND U.TEMPLATES = 'Y')
                           OR (DCX.PROF_ID IS NULL AND DCX.ID_TEMPLATE IS NULL AND U.IS_PROF_ADMIN = 'Y')))
            OR EXISTS (
                SELECT 1 FROM DOC_PERMESSI DP
                WHERE DP.ID_CARTELLA = @idCartella AND DP.ID_UTENTE = @userId
                  AND (DP.L = 'Y' OR DP.M = 'Y')))
          -- Delphi sqlDocumenti has NO STATO filter — the list shows ALL documents (active + obsolete),
          -- the Stato column distinguishes them; the Pers2 gate (@canSeeObsolete) applies only to OPENING an
          -- obsolete doc (a download-time concern, Phase 2). @soloAttivi is an optional active-only toggle (default off).
          AND (@soloAttivi = 0 OR DD.STATO = 'A')
          AND (@like IS NULL OR DD.COD_DOCUMENTO LIKE @like OR DD.DESCR_DOCUMENTO LIKE @like)
        ORDER BY DD.COD_DOCUMENTO";

    // Cross-folder document search — mirrors the Delphi Archivia-folder query used when searching a whole
    // archive from the toolbar, extended with the "mostra solo documenti attivi" and "espandi le cartelle"
    // search options: each matching document is paired with its OWN folder (and its full path, so the client
    // can select + expand that folder). The ACL is the same folder-permission rule as the tree/list.
    private const string SearchSql = @"
        SELECT TOP 500
               DD.ID_DOCUMENTO AS IdDocumento, DD.COD_DOCUMENTO AS Codice, DD.DESCR_DOCUMENTO AS Descrizione,
               DTP.DESCR_TIPO_DOCUMENTO AS Tipo, DD.STATO AS Stato,
               -- ISNULL(...,-2) faithful to the C/S sqlDocumenti: a document with no VALID revision (a
               -- da-definisci header, or an obsolete doc whose revision is no longer valid) shows NRO_REVISIONE=-2.
               -- The doc-row Elimina (actDElimina) is gated on -2, so this is what makes it appear.
               ISNULL(REV.NRO_REVISIONE, -2) AS NroRevisione, REV.DATA_APPROVAZIONE AS DataApprovazione, REV.DATA_VALIDITA AS DataValidita,
               REV.ESTENSIONE_FILE AS Estensione,
               CAST(CASE WHEN dbo.sf_DOC_WITH_NOT_APPROVED_REVISION(DD.ID_DOCUMENTO) = 1
                    THEN 1 ELSE 0 END AS BIT) AS InModifica,
               -- Checked out by THIS user: the C/S popDocumenti short-circuits to only Archivia in that case.
               CAST(CASE WHEN EXISTS (
                     SELECT 1 FROM DOC_REVISIONI RX
                     WHERE RX.ID_DOCUMENTO = DD.ID_DOCUMENTO AND RX.ID_UTENTE_ESTR = @userId)
                    THEN 1 ELSE 0 END AS BIT) AS EstrattoDaMe,
               CAST(CASE WHEN VDRD.DISTRIBUITA = 'Y' THEN 1 ELSE 0 END AS BIT) AS Distribuito,
               CAST(CASE WHEN EXISTS (
                     SELECT 1 FROM DOC_DISTRIBUZIONE DIST
                       INNER JOIN DOC_LISTE_DISTRIBUZIONE DLD ON DLD.ID_DISTRIBUZIONE = DIST.ID_DISTRIBUZIONE
                     WHERE DIST.ID_REVISIONE = REV.ID_REVISIONE AND DLD.ID_DIPENDENTE = @idDipendente)
                    THEN 1 ELSE 0 END AS BIT) AS DistribuitoAMe,
               DD.NOTE AS ContenutoSintetico,
               CAST(CASE WHEN DTP.MODIFICABILE = 'Y' THEN 1 ELSE 0 END AS BIT) AS Modificabile,
               DD.ID_CARTELLA AS IdCartella, DC.DESCR_CARTELLA AS Cartella,
               dbo.sf_CreaPathCartella(DD.ID_CARTELLA) AS Percorso
        FROM DOC_DOCUMENTI DD
          INNER JOIN DOC_CARTELLE DC ON DC.ID_CARTELLA = DD.ID_CARTELLA
          LEFT OUTER JOIN V_DOC_REVISIONI_VALIDE REV ON REV.ID_DOCUMENTO = DD.ID_DOCUMENTO
          LEFT OUTER JOIN V_DOC_REVISIONI_DISTRIB VDRD ON VDRD.ID_REVISIONE = REV.ID_REVISIONE
          LEFT OUTER JOIN DOC_TIPI_DOCUMENTO DTP ON DTP.ID_TIPO_DOCUMENTO = DD.ID_TIPO_DOCUMENTO
        WHERE ((@source = 0 AND DC.PROF_ID = @profId AND DC.ID_TEMPLATE IS NULL)
            OR (@source = 1 AND DC.PROF_ID IS NULL AND DC.ID_TEMPLATE IS NULL)
            OR (@source = 2 AND DC.ID_TEMPLATE IS NOT NULL AND DC.TEMPLATE = @template))
          AND (@isAdmin = 1
            OR (@source = 1 AND EXISTS (SELECT 1 FROM NGT_UTENTI U
                                        WHERE U.ID_UTENTE = @userId AND U.IS_PROF_ADMIN = 'Y'))
            OR (@source = 2 AND EXISTS (SELECT 1 FROM NGT_UTENTI U
                                        WHERE U.ID_UTENTE = @userId AND U.TEMPLATES = 'Y'))
            OR EXISTS (
                SELECT 1 FROM DOC_PERMESSI DP
                WHERE DP.ID_CARTELLA = DD.ID_CARTELLA AND DP.ID_UTENTE = @userId
                  AND (DP.L = 'Y' OR DP.M = 'Y')))
          AND (@soloAttivi = 0 OR DD.STATO = 'A')
          -- Nuovo-da-modello (C/S SoloModelli, DD.MODELLO=Y) and da-altro-documento (SoloElettronici: only documents
          -- whose valid revision actually has a copyable file). Both off (=0) for the normal cross-folder search.
          AND (@soloModelli = 0 OR DD.MODELLO = 'Y')
          AND (@soloElettronici = 0 OR REV.ESTENSIONE_FILE IS NOT NULL)
          AND (@like IS NULL OR DD.COD_DOCUMENTO LIKE @like OR DD.DESCR_DOCUMENTO LIKE @like
               OR DD.NOTE LIKE @like OR DC.DESCR_CARTELLA LIKE @like)
        ORDER BY DD.DESCR_DOCUMENTO, DD.COD_DOCUMENTO";

    // Shared document read ACL: module admin, the template/source admin promotion on the document's folder,
    // or an L/M role on that folder.
    private const string DocReadAcl = @"(@isAdmin = 1 OR EXISTS (
                SELECT 1 FROM DOC_DOCUMENTI DDX
                  INNER JOIN DOC_CARTELLE DCX ON DCX.ID_CARTELLA = DDX.ID_CARTELLA
                  INNER JOIN NGT_UTENTI U ON U.ID_UTENTE = @userId
                WHERE DDX.ID_DOCUMENTO = @idDocumento
                  AND ((DCX.ID_TEMPLATE IS NOT NULL AND U.TEMPLATES = 'Y')
                    OR (DCX.PROF_ID IS NULL AND DCX.ID_TEMPLATE IS NULL AND U.IS_PROF_ADMIN = 'Y')))
              OR EXISTS (
                SELECT 1 FROM DOC_DOCUMENTI DDX INNER JOIN DOC_PERMESSI DP ON DP.ID_CARTELLA = DDX.ID_CARTELLA
                WHERE DDX.ID_DOCUMENTO = @idDocumento AND DP.ID_UTENTE = @userId AND (DP.L = 'Y' OR DP.M = 'Y')))";

    // Revision grid of a document, newest first: verification progress, distribution state, files, checkout
    // owner and the type/support flags that decide which revision menu entries appear.
    private const string RevisioniSql = @"
        SELECT DR.ID_REVISIONE AS IdRevisione, DR.NRO_REVISIONE AS NroRevisione,
               DR.DATA_CREAZIONE AS DataCreazione, DR.ID_REDATTORE,
               NUR.DESCR_UTENTE AS Redattore, DR.ID_APPROVATORE, NUA.DESCR_UTENTE AS Approvatore,
               DR.DATA_APPROVAZIONE AS DataApprovazione, DR.DATA_VALIDITA AS DataValidita,
               DR.DATA_CONSERVAZIONE AS DataConservazione, DR.NOTE,
               DR.ID_UBICAZIONE AS IdUbicazione, DU.DESCR_UBICAZIONE AS Ubicazione,
               ISNULL(REVC.COUNT_VERIFICHE,0) AS CountVerifiche, DTD.NRO_VERIFICHE AS NroVerifiche,
               (SELECT COUNT(*) FROM DOC_PERMESSI EP JOIN NGT_UTENTI EU ON EU.ID_UTENTE=EP.ID_UTENTE AND EU.ATTIVO='Y'
                 WHERE EP.ID_CARTELLA=DD.ID_CARTELLA AND EP.V='Y') AS ExpectedVerifiers,
               (SELECT COUNT(DISTINCT COALESCE(EV.ID_EXPECTED_VERIFIER,EV.ID_VERIFICATORE)) FROM DOC_VERIFICHE EV
                 JOIN DOC_PERMESSI EP ON EP.ID_CARTELLA=DD.ID_CARTELLA AND EP.V='Y'
                    AND EP.ID_UTENTE=COALESCE(EV.ID_EXPECTED_VERIFIER,EV.ID_VERIFICATORE)
                 JOIN NGT_UTENTI EU ON EU.ID_UTENTE=EP.ID_UTENTE AND EU.ATTIVO='Y'
                 WHERE EV.ID_REVISIONE=DR.ID_REVISIONE) AS CompletedExpectedVerifiers,
               CAST(CASE WHEN DTD.USE_ROLES_FOR_MULTI_VER = 'Y' AND DR.MULT_VER = 'Y' THEN 1 ELSE 0 END AS BIT) AS UseRoles,
               -- Verifica-ed-approva document type: changes the popRevisioni Verifica / Annulla-approvazione
               -- captions (QBDocMainMsg21/22). Lives on DOC_TIPI_DOCUMENTO.
               CAST(CASE WHEN DTD.VERIFICA_E_APPROVA = 'Y' THEN 1 ELSE 0 END AS BIT) AS VerificaEApprova,
               ISNULL(VDRD.NRO_DISTRIB,0) AS NroDistrib,
               CAST(CASE WHEN ISNULL(VDRD.DISTRIBUITA,'N') = 'Y' THEN 1 ELSE 0 END AS BIT) AS Distribuita,
               DR.ID_DOC_FILE AS IdDocFile, DR.ESTENSIONE_FILE AS Estensione, DOF.FILE_SIZE AS FileSize,
               NUM.DESCR_UTENTE AS AutoreUltimaModifica, DR.DATA_ULTIMA_MOD AS DataUltimaModifica,
               CAST(CASE WHEN DR.ID_FILE_ALT IS NULL THEN 0 ELSE 1 END AS BIT) AS FilePubblico,
               DR.ID_FILE_ALT AS IdFileAlt, DR.ESTENSIONE_FILE_ALT AS EstensioneFileAlt,
               NUFA.DESCR_UTENTE AS RedattoreFileAlt, DR.DATA_INS_FILE_ALT AS DataInsFileAlt,
               CAST(CASE WHEN EXISTS (
                     SELECT 1 FROM DOC_DISTRIBUZIONE DIST
                       INNER JOIN DOC_LISTE_DISTRIBUZIONE DLD ON DLD.ID_DISTRIBUZIONE = DIST.ID_DISTRIBUZIONE
                     WHERE DIST.ID_REVISIONE = DR.ID_REVISIONE AND DLD.ID_DIPENDENTE = @idDipendente)
                    THEN 1 ELSE 0 END AS BIT) AS DistribuitoAMe,
               -- Checkout owner + the two flags the C/S popRevisioni reads to decide which entries appear:
               -- MODIFICABILE gates Estrai-in-modifica on an APPROVED revision (EstraiApprovati) and
               -- GESTIONE_FILE gates the file-related entries. 0 = not checked out.
               ISNULL(DR.ID_UTENTE_ESTR, 0) AS IdUtenteEstr,
               DR.COMPUTER_NAME AS ComputerName,
               -- File in modifica da / Estratto il: Delphi grvRevisioniDESCR_UTENTE_FILE (a lookup of
               -- ID_UTENTE_ESTR on sqlUtenti) and grvRevisioniDATA_ESTRAZIONE. COMPUTER_NAME (sul computer) is not shown.
               NUE.DESCR_UTENTE AS FileInModificaDa, DR.DATA_ESTRAZIONE AS DataEstrazione,
               CAST(CASE WHEN DTD.MODIFICABILE = 'Y' THEN 1 ELSE 0 END AS BIT) AS Modificabile,
               CAST(CASE WHEN DTS.GESTIONE_FILE = 'Y' THEN 1 ELSE 0 END AS BIT) AS GestioneFile,
               -- Multi-verifier flag + whether THIS expected user is already covered by a verification. In role
               -- mode Delphi IsVerificheDone/DelUserVerifiche key on ID_EXPECTED_VERIFIER, because an administrator
               -- may have physically signed on somebody else's behalf; classic mode keys on ID_VERIFICATORE.
               CAST(CASE WHEN DTD.USE_ROLES_FOR_MULTI_VER = 'Y' AND DR.MULT_VER = 'Y' THEN 1 ELSE 0 END AS BIT) AS UseRolesMultiVer,
               CAST(CASE WHEN EXISTS (SELECT 1 FROM DOC_VERIFICHE V
                     WHERE V.ID_REVISIONE = DR.ID_REVISIONE
                       AND (CASE WHEN DTD.USE_ROLES_FOR_MULTI_VER='Y' AND DR.MULT_VER='Y'
                                 THEN COALESCE(V.ID_EXPECTED_VERIFIER,V.ID_VERIFICATORE)
                                 ELSE V.ID_VERIFICATORE END) = @userId) THEN 1 ELSE 0 END AS BIT) AS VerificatoDaMe,
               -- Default distribution list of the document TYPE: the C/S popDistribuzioni only offers
               -- da-lista-predefinita when it is set.
               ISNULL(DTD.ID_LISTA_DISTRIB, 0) AS IdListaDistrib,
               -- AUTO_SUBSTITUTE type: enables the Anteprima sostituzione action and the on-approve substitution.
               CAST(CASE WHEN DTD.AUTO_SUBSTITUTE = 'Y' THEN 1 ELSE 0 END AS BIT) AS AutoSubstitute
        FROM DOC_REVISIONI DR
          INNER JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO = DR.ID_DOCUMENTO
          INNER JOIN DOC_TIPI_DOCUMENTO DTD ON DTD.ID_TIPO_DOCUMENTO = DD.ID_TIPO_DOCUMENTO
          -- MODIFICABILE lives on the document TYPE and GESTIONE_FILE on the SUPPORT type (verified against the
          -- live schema): both drive which popRevisioni entries the C/S shows.
          LEFT JOIN DOC_TIPI_SUPPORTO DTS ON DTS.ID_TIPO_SUPPORTO = DTD.ID_TIPO_SUPPORTO
          LEFT JOIN NGT_UTENTI NUR ON NUR.ID_UTENTE = DR.ID_REDATTORE
          LEFT JOIN NGT_UTENTI NUA ON NUA.ID_UTENTE = DR.ID_APPROVATORE
          LEFT JOIN DOC_UBICAZIONI DU ON DU.ID_UBICAZIONE = DR.ID_UBICAZIONE
          LEFT JOIN V_DOC_REVISIONI_DISTRIB VDRD ON VDRD.ID_REVISIONE = DR.ID_REVISIONE
          LEFT JOIN (SELECT COUNT(*) AS COUNT_VERIFICHE, ID_REVISIONE FROM DOC_VERIFICHE GROUP BY ID_REVISIONE) REVC
            ON REVC.ID_REVISIONE = DR.ID_REVISIONE
          LEFT JOIN DOC_FILES DOF ON DOF.ID_DOC_FILE = DR.ID_DOC_FILE
          LEFT JOIN NGT_UTENTI NUM ON NUM.ID_UTENTE = DR.ID_UTENTE_ULT_MOD
          LEFT JOIN NGT_UTENTI NUFA ON NUFA.ID_UTENTE = DR.ID_UTENTE_FILE_ALT
          LEFT JOIN NGT_UTENTI NUE ON NUE.ID_UTENTE = DR.ID_UTENTE_ESTR
        WHERE DR.ID_DOCUMENTO = @idDocumento AND " + DocReadAcl + @"
        ORDER BY DR.NRO_REVISIONE DESC";

    // Classic verifications of a revision, newest first; readable with L/M on the document's folder.
    private const string VerificheSql = @"
        SELECT DV.ID_VERIFICA AS IdVerifica, NU.DESCR_UTENTE AS Verificatore,
               DV.DATA_VERIFICA AS DataVerifica, DV.NOTE AS Note,
               CAST(NULL AS INT) AS IdUtenteAtteso, CAST(NULL AS NVARCHAR(80)) AS VerificatoreAtteso
        FROM DOC_VERIFICHE DV
          INNER JOIN NGT_UTENTI NU ON NU.ID_UTENTE = DV.ID_VERIFICATORE
        WHERE DV.ID_REVISIONE = @idRevisione
          AND (@isAdmin = 1 OR EXISTS (
                SELECT 1 FROM DOC_REVISIONI DRX
                  INNER JOIN DOC_DOCUMENTI DDX ON DDX.ID_DOCUMENTO = DRX.ID_DOCUMENTO
                  INNER JOIN DOC_CARTELLE DCX ON DCX.ID_CARTELLA = DDX.ID_CARTELLA
                  INNER JOIN NGT_UTENTI U ON U.ID_UTENTE = @userId
                WHERE DRX.ID_REVISIONE = @idRevisione
                  AND ((DCX.ID_TEMPLATE IS NOT NULL AND U.TEMPLATES = 'Y')
                    OR (DCX.PROF_ID IS NULL AND DCX.ID_TEMPLATE IS NULL AND U.IS_PROF_ADMIN = 'Y')))
            OR EXISTS (
                SELECT 1 FROM DOC_REVISIONI DRX
                  INNER JOIN DOC_DOCUMENTI DDX ON DDX.ID_DOCUMENTO = DRX.ID_DOCUMENTO
                  INNER JOIN DOC_PERMESSI DP ON DP.ID_CARTELLA = DDX.ID_CARTELLA
                WHERE DRX.ID_REVISIONE = @idRevisione AND DP.ID_UTENTE = @userId
                  AND (DP.L = 'Y' OR DP.M = 'Y')))
        ORDER BY DV.DATA_VERIFICA DESC";

    // Role-based multi-verification: one row per expected verifier (active folder V holders, plus anyone who
    // already signed) with the verification, if any. Once the revision is approved only signed rows remain.
    private const string MultiVerificheSql = @"
        SELECT DV.ID_VERIFICA AS IdVerifica, NUV.DESCR_UTENTE AS Verificatore,
               DV.DATA_VERIFICA AS DataVerifica, DV.NOTE AS Note,
               DP.ID_UTENTE AS IdUtenteAtteso, NU.DESCR_UTENTE AS VerificatoreAtteso
        FROM DOC_PERMESSI DP
          INNER JOIN DOC_DOCUMENTI DD ON DD.ID_CARTELLA = DP.ID_CARTELLA
          INNER JOIN DOC_REVISIONI DR ON DR.ID_DOCUMENTO = DD.ID_DOCUMENTO AND DR.ID_REVISIONE = @idRevisione
          INNER JOIN NGT_UTENTI NU ON NU.ID_UTENTE = DP.ID_UTENTE
          LEFT OUTER JOIN DOC_VERIFICHE DV ON DV.ID_REVISIONE = DR.ID_REVISIONE AND DV.ID_EXPECTED_VERIFIER = NU.ID_UTENTE
          LEFT OUTER JOIN NGT_UTENTI NUV ON NUV.ID_UTENTE = DV.ID_VERIFICATORE
        WHERE ((DP.V = 'Y') OR (DV.DATA_VERIFICA IS NOT NULL))
          AND ((NU.ATTIVO = 'Y') OR (DV.DATA_VERIFICA IS NOT NULL))
          AND (((DR.DATA_APPROVAZIONE IS NOT NULL) AND (DV.ID_VERIFICA IS NOT NULL)) OR (DR.DATA_APPROVAZIONE IS NULL))
          AND (@isAdmin = 1 OR EXISTS (
                SELECT 1 FROM DOC_REVISIONI DRX
                  INNER JOIN DOC_DOCUMENTI DDX ON DDX.ID_DOCUMENTO = DRX.ID_DOCUMENTO
                  INNER JOIN DOC_CARTELLE DCX ON DCX.ID_CARTELLA = DDX.ID_CARTELLA
                  INNER JOIN NGT_UTENTI U ON U.ID_UTENTE = @userId
                WHERE DRX.ID_REVISIONE = @idRevisione
                  AND ((DCX.ID_TEMPLATE IS NOT NULL AND U.TEMPLATES = 'Y')
                    OR (DCX.PROF_ID IS NULL AND DCX.ID_TEMPLATE IS NULL AND U.IS_PROF_ADMIN = 'Y')))
            OR EXISTS (
                SELECT 1 FROM DOC_REVISIONI DRX
                  INNER JOIN DOC_DOCUMENTI DDX ON DDX.ID_DOCUMENTO = DRX.ID_DOCUMENTO
                  INNER JOIN DOC_PERMESSI DPX ON DPX.ID_CARTELLA = DDX.ID_CARTELLA
                WHERE DRX.ID_REVISIONE = @idRevisione AND DPX.ID_UTENTE = @userId
                  AND (DPX.L = 'Y' OR DPX.M = 'Y')))
        ORDER BY DV.DATA_VERIFICA DESC";

    // Whether a revision runs the role-based multi-verification (type flag AND revision flag).
    private const string RevisioneUseRolesForMultiVerSql = @"
        SELECT CAST(CASE WHEN DTD.USE_ROLES_FOR_MULTI_VER = 'Y' AND DR.MULT_VER = 'Y' THEN 1 ELSE 0 END AS BIT)
        FROM DOC_REVISIONI DR
          INNER JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO = DR.ID_DOCUMENTO
          INNER JOIN DOC_TIPI_DOCUMENTO DTD ON DTD.ID_TIPO_DOCUMENTO = DD.ID_TIPO_DOCUMENTO
        WHERE DR.ID_REVISIONE = @idRevisione";

    // Document properties panel, with the valid revision's notes and location.
    private const string ProprietaSql = @"
        SELECT DD.COD_DOCUMENTO AS Codice, DD.DESCR_DOCUMENTO AS Descrizione, DD.NOTE AS ContenutoSintetico,
               REV.NOTE_REV AS NoteRevisione, DTP.DESCR_TIPO_DOCUMENTO AS TipoDocumento,
               REV.DESCR_UBICAZIONE AS Ubicazione,
               CAST(CASE WHEN DD.MODELLO = 'Y' THEN 1 ELSE 0 END AS BIT) AS Modello,
               DD.STATO AS Stato,
               NUI.DESCR_UTENTE AS InseritoDa, DD.DATA_INSERIMENTO AS DataInserimento,
               NUO.DESCR_UTENTE AS ObsoletoDa, DD.DATA_OBSOLETO AS DataObsoleto, DD.ID_UTENTE_OBS AS IdUtenteObs,
               DD.ID_TIPO_DOCUMENTO AS IdTipoDocumento
        FROM DOC_DOCUMENTI DD
          LEFT JOIN V_DOC_REVISIONI_VALIDE REV ON REV.ID_DOCUMENTO = DD.ID_DOCUMENTO
          LEFT JOIN DOC_TIPI_DOCUMENTO DTP ON DTP.ID_TIPO_DOCUMENTO = DD.ID_TIPO_DOCUMENTO
          LEFT JOIN NGT_UTENTI NUI ON NUI.ID_UTENTE = DD.ID_UTENTE_INS
          LEFT JOIN NGT_UTENTI NUO ON NUO.ID_UTENTE = DD.ID_UTENTE_OBS
        WHERE DD.ID_DOCUMENTO = @idDocumento AND " + DocReadAcl;

    // Tags of a document, by group.
    private const string TagsSql = @"
        SELECT DTT.GRUPPO AS Gruppo, DTT.DESCR_TAG AS Descr, DTT.ID_TIPO_TAG AS IdTipoTag
        FROM DOC_TAGS DT INNER JOIN DOC_TIPI_TAG DTT ON DTT.ID_TIPO_TAG = DT.ID_TIPO_TAG
        WHERE DT.ID_DOCUMENTO = @idDocumento AND " + DocReadAcl + @"
        ORDER BY DTT.GRUPPO, DTT.DESCR_TAG";

    // Linked documents in both directions: 'uscente' = linked from this document, 'entrante' = linking to it.
    private const string CollegatiSql = @"
        SELECT DD.ID_DOCUMENTO AS IdDocumento, DD.COD_DOCUMENTO AS Codice, DD.DESCR_DOCUMENTO AS Descrizione,
               DD.STATO AS Stato, ISNULL(DR.NRO_REVISIONE,-2) AS NroRevisione,
               DR.DATA_APPROVAZIONE AS DataApprovazione, DR.ESTENSIONE_FILE AS Estensione, 'uscente' AS Verso, DD.ID_CARTELLA AS IdCartella,
               DC.NOTE AS Note
        FROM DOC_COLLEGATI DC
          INNER JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO = DC.ID_DOCUMENTO
          LEFT JOIN V_DOC_REVISIONI_VALIDE DR ON DR.ID_DOCUMENTO = DD.ID_DOCUMENTO
        WHERE DC.ID_DOC = @idDocumento AND " + DocReadAcl + @"
        UNION ALL
        SELECT DD.ID_DOCUMENTO AS IdDocumento, DD.COD_DOCUMENTO AS Codice, DD.DESCR_DOCUMENTO AS Descrizione,
               DD.STATO AS Stato, ISNULL(DR.NRO_REVISIONE,-2) AS NroRevisione,
               DR.DATA_APPROVAZIONE AS DataApprovazione, DR.ESTENSIONE_FILE AS Estensione, 'entrante' AS Verso, DD.ID_CARTELLA AS IdCartella,
               DC.NOTE AS Note
        FROM DOC_COLLEGATI DC
          INNER JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO = DC.ID_DOC
          LEFT JOIN V_DOC_REVISIONI_VALIDE DR ON DR.ID_DOCUMENTO = DD.ID_DOCUMENTO
        WHERE DC.ID_DOCUMENTO = @idDocumento AND " + DocReadAcl + @"
        ORDER BY Codice";

    // Distributions of every revision of a document, newest first.
    private const string DistribuzioneSql = @"
        SELECT DIST.ID_DISTRIBUZIONE AS IdDistribuzione, DR.NRO_REVISIONE AS NroRevisione,
               DIST.DATA_DISTRIBUZIONE AS DataDistribuzione, NU.DESCR_UTENTE AS DistribuitoDa, DIST.NOTE AS Note,
               CAST(CASE WHEN DIST.DISTRIBUITA = 'Y' THEN 1 ELSE 0 END AS BIT) AS Distribuita
        FROM DOC_DISTRIBUZIONE DIST
          INNER JOIN DOC_REVISIONI DR ON DR.ID_REVISIONE = DIST.ID_REVISIONE
          LEFT JOIN NGT_UTENTI NU ON NU.ID_UTENTE = DIST.ID_DISTRIBUTORE
        WHERE DR.ID_DOCUMENTO = @idDocumento AND " + DocReadAcl + @"
        ORDER BY DIST.DATA_DISTRIBUZIONE DESC";

    // Internal (employee) recipients of a distribution. With scope-based user visibility enabled, only employees
    // belonging to scopes the current user may view are listed.
    private const string ListeDistribInternoSql = @"
        SELECT PA.ID_DIPENDENTE AS IdDipendente, PA.COGNOME + ' ' + PA.NOME AS Dipendente,
               DLD.TIPO_DISTRIBUZIONE AS TipoDistribuzione,
               DLD.NRO_COPIE AS Copie, DLD.NOTE AS Note, PA.E_MAIL AS Email
        FROM DOC_LISTE_DISTRIBUZIONE DLD
          INNER JOIN PER_ANAGRAFICA PA ON PA.ID_DIPENDENTE = DLD.ID_DIPENDENTE
        WHERE DLD.ID_DISTRIBUZIONE = @idDistribuzione AND DLD.ID_DIPENDENTE IS NOT NULL
          AND (ISNULL((SELECT TOP 1 ENABLE_SCOPE_BASED_USER_VISIBILITY FROM TAB_PARAMETRI_1),'N')<>'Y'
            OR PA.ID_UTENTE IN (
              SELECT ER.ID_UTENTE FROM EVA_RUOLI_AMBITO ER
              WHERE ER.ID_AMBITO IN (
                SELECT EAE.ID_AMBITO FROM EVA_AMBITI_EVENTO EAE
                JOIN EVA_RUOLI_AMBITO ERA ON ERA.ID_AMBITO=EAE.ID_AMBITO
                WHERE ERA.ID_UTENTE=@userId AND ERA.VISUALIZZA='Y')))
          AND (@isAdmin = 1 OR EXISTS (
                SELECT 1 FROM DOC_DISTRIBUZIONE DZ
                  INNER JOIN DOC_REVISIONI DRX ON DRX.ID_REVISIONE = DZ.ID_REVISIONE
                  INNER JOIN DOC_DOCUMENTI DDX ON DDX.ID_DOCUMENTO = DRX.ID_DOCUMENTO
                  INNER JOIN DOC_PERMESSI DP ON DP.ID_CARTELLA = DDX.ID_CARTELLA
                WHERE DZ.ID_DISTRIBUZIONE = @idDistribuzione AND DP.ID_UTENTE = @userId
                  AND (DP.L = 'Y' OR DP.M = 'Y')))
        ORDER BY PA.COGNOME, PA.NOME";

    // External (customer/supplier) recipients of a distribution; the contact's e-mail, else the account's.
    private const string ListeDistribEsternoSql = @"
        SELECT GA.ID_CONTO AS IdConto, GA.RAGIONE_SOCIALE AS RagioneSociale,
               GC.COGNOME + ' ' + GC.NOME AS Contatto, DLD.TIPO_DISTRIBUZIONE AS TipoDistribuzione,
               DLD.NRO_COPIE AS Copie, DLD.NOTE AS Note,
               CASE WHEN GC.E_MAIL IS NULL OR GC.E_MAIL = '' THEN GA.E_MAIL ELSE GC.E_MAIL END AS Email
        FROM DOC_LISTE_DISTRIBUZIONE DLD
          INNER JOIN GCF_ANAGRAFICA GA ON GA.ID_CONTO = DLD.ID_CONTO
          LEFT OUTER JOIN GCF_CONTATTI GC ON GC.ID_CONTATTO = DLD.ID_CONTATTO
        WHERE DLD.ID_DISTRIBUZIONE = @idDistribuzione AND DLD.ID_CONTO IS NOT NULL
          AND (@isAdmin = 1 OR EXISTS (
                SELECT 1 FROM DOC_DISTRIBUZIONE DZ
                  INNER JOIN DOC_REVISIONI DRX ON DRX.ID_REVISIONE = DZ.ID_REVISIONE
                  INNER JOIN DOC_DOCUMENTI DDX ON DDX.ID_DOCUMENTO = DRX.ID_DOCUMENTO
                  INNER JOIN DOC_PERMESSI DP ON DP.ID_CARTELLA = DDX.ID_CARTELLA
                WHERE DZ.ID_DISTRIBUZIONE = @idDistribuzione AND DP.ID_UTENTE = @userId
                  AND (DP.L = 'Y' OR DP.M = 'Y')))
        ORDER BY GA.RAGIONE_SOCIALE, GC.COGNOME, GC.NOME";

    // Notification settings of the document's type.
    private const string MailFlagsSql = @"
        SELECT CAST(CASE WHEN DTP.NOTIFY_RESPONSIBLE = 'Y' THEN 1 ELSE 0 END AS BIT) AS NotifyResponsible,
               CAST(CASE WHEN DTP.NOTIFY_EXECUTOR = 'Y' THEN 1 ELSE 0 END AS BIT) AS NotifyExecutor,
               CAST(CASE WHEN DTP.NOTIFY_OTHERS = 'Y' THEN 1 ELSE 0 END AS BIT) AS NotifyOthers,
               CAST(CASE WHEN DTP.NOTIFY_INS_USER = 'Y' THEN 1 ELSE 0 END AS BIT) AS NotifyInsUser,
               CAST(CASE WHEN DTP.NOTIFY_ONEXECUTION = 'Y' THEN 1 ELSE 0 END AS BIT) AS NotifyOnExecution,
               CAST(CASE WHEN DTP.NOTIFY_INADVANCE = 'Y' THEN 1 ELSE 0 END AS BIT) AS NotifyInAdvance,
               DTP.NOTIFY_ADVANCE_DAYS AS NotifyAdvanceDays,
               CAST(CASE WHEN DTP.NOTIFY_DELAYS = 'Y' THEN 1 ELSE 0 END AS BIT) AS NotifyDelays,
               DTP.NOTIFY_DELAYS_DAYS AS NotifyDelaysDays,
               CAST(CASE WHEN DTP.NOTIFY_DELAYS_CONTINUE = 'Y' THEN 1 ELSE 0 END AS BIT) AS NotifyDelaysContinue,
               DTP.NOTIFY_DELAYS_CONTINUE_DAYS AS NotifyDelaysContinueDays
        FROM DOC_DOCUMENTI DD INNER JOIN DOC_TIPI_DOCUMENTO DTP ON DTP.ID_TIPO_DOCUMENTO = DD.ID_TIPO_DOCUMENTO
        WHERE DD.ID_DOCUMENTO = @idDocumento AND " + DocReadAcl;

    // Notification recipients (KORD_APP 12) of the document's latest valid revision.
    private const string MailRecipientsSql = @"
        SELECT RECIPIENT_TYPE AS Tipo, RECPIENT_VALUE AS Valore, EMAIL AS Email, NOTES AS Note,
          CASE WHEN RECIPIENT_TYPE = 'P' THEN
                 (SELECT COGNOME + ' ' + NOME FROM PER_ANAGRAFICA WHERE ID_DIPENDENTE = RECPIENT_VALUE)
               WHEN RECIPIENT_TYPE = 'C' THEN
                 (SELECT DISTINCT GCF.RAGIONE_SOCIALE FROM GCF_CONTATTI GC
                    INNER JOIN GCF_ANAGRAFICA GCF ON GCF.ID_CONTO = GC.ID_CONTO WHERE GC.ID_CONTATTO = RECPIENT_VALUE)
               ELSE EMAIL END AS Descrizione
        FROM NTF_RECIPIENTS
        WHERE KORD_APP = 12 AND MAIN_ID = @idDocumento
          AND DETAIL_ID = (SELECT TOP 1 REV.ID_REVISIONE FROM V_DOC_REVISIONI_VALIDE REV
                            WHERE REV.ID_DOCUMENTO = @idDocumento ORDER BY REV.NRO_REVISIONE DESC, REV.ID_REVISIONE DESC)
          AND " + DocReadAcl;

    // File to open for a revision: the public file when requested and present, else the tagged copy,
    // else the working file.
    private const string RevisioneFileResolveSql = @"
        SELECT
            CASE WHEN @preferPublic = 1 AND DR.ID_FILE_ALT IS NOT NULL AND DR.ID_FILE_ALT > 0 THEN DR.ID_FILE_ALT
                 WHEN DR.ID_DOC_TAGS IS NOT NULL AND DR.ID_DOC_TAGS > 0 THEN DR.ID_DOC_TAGS
                 ELSE DR.ID_DOC_FILE END AS IdFile,
            CASE WHEN @preferPublic = 1 AND DR.ID_FILE_ALT IS NOT NULL AND DR.ID_FILE_ALT > 0 THEN DR.ESTENSIONE_FILE_ALT
                 WHEN DR.ID_DOC_TAGS IS NOT NULL AND DR.ID_DOC_TAGS > 0 THEN DR.ESTENSIONE_FILE_TAG
                 ELSE DR.ESTENSIONE_FILE END AS Estensione,
            DD.DESCR_DOCUMENTO AS DescrDocumento, DD.COD_DOCUMENTO AS CodDocumento
        FROM DOC_REVISIONI DR
          INNER JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO = DR.ID_DOCUMENTO
        WHERE DR.ID_REVISIONE = @idRevisione
          AND (@canOpenObsolete = 1 OR DD.STATO <> 'O')
          AND (@isAdmin = 1 OR EXISTS (
                SELECT 1 FROM DOC_CARTELLE DCX INNER JOIN NGT_UTENTI U ON U.ID_UTENTE = @userId
                WHERE DCX.ID_CARTELLA = DD.ID_CARTELLA
                  AND ((DCX.ID_TEMPLATE IS NOT NULL AND U.TEMPLATES = 'Y')
                    OR (DCX.PROF_ID IS NULL AND DCX.ID_TEMPLATE IS NULL AND U.IS_PROF_ADMIN = 'Y')))
            OR EXISTS (
                SELECT 1 FROM DOC_PERMESSI DP
                WHERE DP.ID_CARTELLA = DD.ID_CARTELLA AND DP.ID_UTENTE = @userId
                  AND (DP.L = 'Y' OR DP.M = 'Y')))";

    private const string RevisioneFileBlobSql =
        "SELECT DOCUMENT, IS_COMPRESSED AS IsCompressed FROM DOC_FILES WHERE ID_DOC_FILE = @idFile";

    // Register of approved revisions in the profession's folders: optionally limited to some folders, to active
    // documents, and to each document's latest approved revision.
    private const string RegistroSql = @"
        SELECT dbo.sf_CreaPathCartella(DC.ID_CARTELLA) AS Percorso, DD.COD_DOCUMENTO AS Codice,
               DD.DESCR_DOCUMENTO AS Descrizione, DR.NRO_REVISIONE AS NroRevisione,
               DR.DATA_APPROVAZIONE AS DataApprovazione, DR.NOTE AS NoteRevisione,
               DD.STATO AS Stato, DR.ESTENSIONE_FILE AS EstensioneFile,
               DR.DATA_VERIFICA AS DataVerifica, DR.DATA_ULTIMA_MOD AS DataUltimaMod,
               DD.NOTE AS NoteDocumento, U1.DESCR_UTENTE AS Approvatore,
               U2.DESCR_UTENTE AS Verificatore, U3.DESCR_UTENTE AS Modificatore,
               DTD.DESCR_TIPO_DOCUMENTO AS TipoDocumento, DU.DESCR_UBICAZIONE AS Ubicazione
        FROM DOC_CARTELLE DC
          INNER JOIN DOC_DOCUMENTI DD ON DC.ID_CARTELLA = DD.ID_CARTELLA
          INNER JOIN DOC_REVISIONI DR ON DD.ID_DOCUMENTO = DR.ID_DOCUMENTO
          INNER JOIN NGT_UTENTI U1 ON U1.ID_UTENTE = DR.ID_APPROVATORE
          LEFT JOIN NGT_UTENTI U2 ON U2.ID_UTENTE = DR.ID_VERIFICATORE
          LEFT JOIN NGT_UTENTI U3 ON U3.ID_UTENTE = DR.ID_UTENTE_ULT_MOD
          INNER JOIN DOC_TIPI_DOCUMENTO DTD ON DTD.ID_TIPO_DOCUMENTO = DD.ID_TIPO_DOCUMENTO
          INNER JOIN DOC_UBICAZIONI DU ON DU.ID_UBICAZIONE = DR.ID_UBICAZIONE
        WHERE DC.PROF_ID = @profId AND DC.ID_TEMPLATE IS NULL
          AND DR.DATA_APPROVAZIONE IS NOT NULL
          AND (@isAdmin = 1 OR EXISTS (SELECT 1 FROM DOC_PERMESSI DP WHERE DP.ID_CARTELLA = DC.ID_CARTELLA
                                        AND DP.ID_UTENTE = @userId AND (DP.L = 'Y' OR DP.M = 'Y')))
          AND (@useCartelle = 0 OR DD.ID_CARTELLA IN @idCartelle)
          AND (@soloAttivi = 0 OR DD.STATO = 'A')
          AND (@tutteRevisioni = 1 OR DR.ID_REVISIONE IN (
                SELECT MAX(ID_REVISIONE) FROM DOC_REVISIONI WHERE DATA_APPROVAZIONE IS NOT NULL GROUP BY ID_DOCUMENTO))
        ORDER BY dbo.sf_CreaPathCartella(DC.ID_CARTELLA), DD.COD_DOCUMENTO, DD.DESCR_DOCUMENTO,
                 DR.DATA_APPROVAZIONE, DR.NRO_REVISIONE";

    // Header of a distribution sheet: document, revision and distribution date.
    private const string FoglioHeaderSql = @"
        SELECT DD.COD_DOCUMENTO AS Codice, DD.DESCR_DOCUMENTO AS Descrizione, DR.NRO_REVISIONE AS NroRevisione,
               DR.DATA_APPROVAZIONE AS DataApprovazione, DIST.DATA_DISTRIBUZIONE AS DataDistribuzione
        FROM DOC_DISTRIBUZIONE DIST
          INNER JOIN DOC_REVISIONI DR ON DR.ID_REVISIONE = DIST.ID_REVISIONE
          INNER JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO = DR.ID_DOCUMENTO
        WHERE DIST.ID_DISTRIBUZIONE = @idDistribuzione
          AND (@isAdmin = 1 OR EXISTS (
                SELECT 1 FROM DOC_PERMESSI DP
                WHERE DP.ID_CARTELLA = DD.ID_CARTELLA AND DP.ID_UTENTE = @userId
                  AND (DP.L = 'Y' OR DP.M = 'Y')))";

    // Predicate over DD: the document is referenced by another module (projects, articles, maintenance,
    // personnel, accounts, events, processes, linked documents, checklists, ...).
    private const string FolderTreeDocumentLinks = @"
        EXISTS (SELECT 1 FROM PRG_DOCUMENTI X WHERE X.ID_DOCUMENTO=DD.ID_DOCUMENTO)
        OR EXISTS (SELECT 1 FROM ART_DOCUMENTI X WHERE X.ID_DOCUMENTO=DD.ID_DOCUMENTO)
        OR EXISTS (SELECT 1 FROM CES_DOCUMENTI X WHERE X.ID_DOCUMENTO=DD.ID_DOCUMENTO)
        OR EXISTS (SELECT 1 FROM MAN_TIPI_OPERAZIONI X WHERE X.ID_DOCUMENTO_SPREADSHEET=DD.ID_DOCUMENTO)
        OR EXISTS (SELECT 1 FROM MAN_DOCUMENTI X WHERE X.ID_DOCUMENTO=DD.ID_DOCUMENTO)
        OR EXISTS (SELECT 1 FROM PER_DOCUMENTI X WHERE X.ID_DOCUMENTO=DD.ID_DOCUMENTO)
        OR EXISTS (SELECT 1 FROM GCF_DOCUMENTI X WHERE X.ID_DOCUMENTO=DD.ID_DOCUMENTO)
        OR EXISTS (SELECT 1 FROM CIS_DOCUMENTI X WHERE X.ID_DOCUMENTO=DD.ID_DOCUMENTO)
        OR EXISTS (SELECT 1 FROM EVA_DOCUMENTI X WHERE X.ID_DOCUMENTO=DD.ID_DOCUMENTO)
        OR EXISTS (SELECT 1 FROM EVA_TEMPL_DOCUMENTI X WHERE X.ID_DOCUMENTO=DD.ID_DOCUMENTO)
        OR EXISTS (SELECT 1 FROM FUN_DOCUMENTI X WHERE X.ID_DOCUMENTO=DD.ID_DOCUMENTO)
        OR EXISTS (SELECT 1 FROM MSQ_PROCESSI_DOC X WHERE X.ID_DOCUMENTO=DD.ID_DOCUMENTO)
        OR EXISTS (SELECT 1 FROM DOC_COLLEGATI X WHERE X.ID_DOCUMENTO=DD.ID_DOCUMENTO)
        OR EXISTS (SELECT 1 FROM VFO_TIPOLOGIE X WHERE X.ID_DOCUMENTO_QUEST=DD.ID_DOCUMENTO)
        OR EXISTS (
            SELECT 1 FROM DOC_REVISIONI R
            INNER JOIN MAN_PRG_MATERIALI_CHKLIST X ON X.IDMODULE=R.ID_REVISIONE AND X.IDKORD=12
            WHERE R.ID_DOCUMENTO=DD.ID_DOCUMENTO)";

    // sqlCanViewRevisioni is the per-document revision pop-up read gate. Its admin branch includes the dormant
    // template chain rule as well as module administrators; the ordinary folder branch is a seven-role ACL.
    private const string CanViewRevisioniSql = @"
        SELECT CASE WHEN @isAdmin = 1 OR EXISTS (
            SELECT 1 FROM DOC_DOCUMENTI DD
              INNER JOIN DOC_CARTELLE DC ON DC.ID_CARTELLA = DD.ID_CARTELLA
              INNER JOIN NGT_UTENTI U ON U.ID_UTENTE = @userId
            WHERE DD.ID_DOCUMENTO = @idDocumento
              AND ((DC.ID_TEMPLATE IS NOT NULL AND U.TEMPLATES = 'Y')
                OR (DC.PROF_ID IS NULL AND DC.ID_TEMPLATE IS NULL AND U.IS_PROF_ADMIN = 'Y')))
          OR EXISTS (
            SELECT 1 FROM DOC_DOCUMENTI DD INNER JOIN DOC_PERMESSI DP ON DP.ID_CARTELLA = DD.ID_CARTELLA
            WHERE DD.ID_DOCUMENTO = @idDocumento AND DP.ID_UTENTE = @userId
              AND (DP.M='Y' OR DP.R='Y' OR DP.V='Y' OR DP.A='Y' OR DP.D='Y' OR DP.REV='Y' OR DP.INS='Y'))
        THEN 1 ELSE 0 END";

    // sqlCanDistribuzione and sqlCanDistribuzioneDistrib use only the D role, not the broader admin/source rule.
    private const string CanDistribuzioneDocSql = @"
        SELECT CASE WHEN @isAdmin = 1 OR EXISTS (
            SELECT 1 FROM DOC_DOCUMENTI DD INNER JOIN DOC_PERMESSI DP ON DP.ID_CARTELLA = DD.ID_CARTELLA
            WHERE DD.ID_DOCUMENTO = @idDocumento AND DP.ID_UTENTE = @userId AND DP.D='Y')
        THEN 1 ELSE 0 END";

    private const string CanDistribuzioneDistribSql = @"
        SELECT CASE WHEN @isAdmin = 1 OR EXISTS (
            SELECT 1 FROM DOC_DISTRIBUZIONE DZ
              INNER JOIN DOC_REVISIONI DR ON DR.ID_REVISIONE = DZ.ID_REVISIONE
              INNER JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO = DR.ID_DOCUMENTO
              INNER JOIN DOC_PERMESSI DP ON DP.ID_CARTELLA = DD.ID_CARTELLA
            WHERE DZ.ID_DISTRIBUZIONE = @idDistribuzione AND DP.ID_UTENTE = @userId AND DP.D='Y')
        THEN 1 ELSE 0 END";

    // Revisioni gate: sqlCanViewRevisioni uses the document id; this variant starts from the revision id.
    private const string CanViewRevisioniByRevisionSql = @"
        SELECT CASE WHEN @isAdmin = 1 OR EXISTS (
            SELECT 1 FROM DOC_REVISIONI DR
              INNER JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO = DR.ID_DOCUMENTO
              INNER JOIN DOC_CARTELLE DC ON DC.ID_CARTELLA = DD.ID_CARTELLA
              INNER JOIN NGT_UTENTI U ON U.ID_UTENTE = @userId
            WHERE DR.ID_REVISIONE = @idRevisione
              AND ((DC.ID_TEMPLATE IS NOT NULL AND U.TEMPLATES = 'Y')
                OR (DC.PROF_ID IS NULL AND DC.ID_TEMPLATE IS NULL AND U.IS_PROF_ADMIN = 'Y')))
          OR EXISTS (
            SELECT 1 FROM DOC_REVISIONI DR INNER JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO = DR.ID_DOCUMENTO
              INNER JOIN DOC_PERMESSI DP ON DP.ID_CARTELLA = DD.ID_CARTELLA
            WHERE DR.ID_REVISIONE = @idRevisione AND DP.ID_UTENTE = @userId
              AND (DP.M='Y' OR DP.R='Y' OR DP.V='Y' OR DP.A='Y' OR DP.D='Y' OR DP.REV='Y' OR DP.INS='Y'))
        THEN 1 ELSE 0 END";

    // Mirrors Delphi grv_sqlqueryCartelle: the folder the C/S opens on (unread badge, xdialog, mail). Like the C/S
    // this is NOT Prof/source-based — it reads the folder by id alone, gated on the same folder-read ACL.
    private const string CartellaFolderReadableSql = @"
        SELECT CASE WHEN @isAdmin = 1 OR EXISTS (
            SELECT 1 FROM DOC_CARTELLE DC INNER JOIN NGT_UTENTI U ON U.ID_UTENTE = @userId
            WHERE DC.ID_CARTELLA = @idCartella
              AND ((DC.ID_TEMPLATE IS NOT NULL AND U.TEMPLATES = 'Y')
                OR (DC.PROF_ID IS NULL AND DC.ID_TEMPLATE IS NULL AND U.IS_PROF_ADMIN = 'Y')))
          OR EXISTS (
            SELECT 1 FROM DOC_PERMESSI DP WHERE DP.ID_CARTELLA = @idCartella AND DP.ID_UTENTE = @userId
              AND (DP.L='Y' OR DP.M='Y')) THEN 1 ELSE 0 END";

    // Mirrors Delphi sqlCartella (grv_sqlqueryCartella): the creation/modification audit block. The C/S rebinds the
    // audit fields while a "new folder" is pending (sql.Add(' :START as DATA_CREAZIONE' ...) when DataSetState=NewPend)
    // to make a fresh folder read as "current" — a client-only rendering state, never persisted; the repository returns
    // the faithful stored values and the GUI shows the saved folder version.
    private const string CartellaProprietaSql = @"
        SELECT C.DATA_CREAZIONE AS CreataIl, UC.DESCR_UTENTE AS Creatore,
               C.DATA_MODIFICA AS ModificataIl, UM.DESCR_UTENTE AS Modificatore
        FROM DOC_CARTELLE C
          LEFT JOIN NGT_UTENTI UC ON UC.ID_UTENTE = C.ID_CREATORE
          LEFT JOIN NGT_UTENTI UM ON UM.ID_UTENTE = C.ID_MODIFICATORE
        WHERE C.ID_CARTELLA = @idCartella";

    // Mirrors Delphi sqlCartelleRoles (grv_sqlqueryCartelleRoles): the roles assigned on this folder. N4 extends it
    // with the INS/REV capabilities and the user's Attivo flag for the explicit-role management section.
    private const string CartellaRuoliSql = @"
        SELECT DP.ID_UTENTE AS IdUtente, RP.DESCR_REPARTO AS Reparto, NU.DESCR_UTENTE AS Utente,
               CAST(CASE WHEN NU.ATTIVO='Y' THEN 1 ELSE 0 END AS BIT) AS Attivo,
               CAST(CASE WHEN DP.L='Y'   THEN 1 ELSE 0 END AS BIT) AS L,
               CAST(CASE WHEN DP.R='Y'   THEN 1 ELSE 0 END AS BIT) AS R,
               CAST(CASE WHEN DP.V='Y'   THEN 1 ELSE 0 END AS BIT) AS V,
               CAST(CASE WHEN DP.A='Y'   THEN 1 ELSE 0 END AS BIT) AS A,
               CAST(CASE WHEN DP.D='Y'   THEN 1 ELSE 0 END AS BIT) AS D,
               CAST(CASE WHEN DP.M='Y'   THEN 1 ELSE 0 END AS BIT) AS M,
               CAST(CASE WHEN DP.REV='Y' THEN 1 ELSE 0 END AS BIT) AS Rev,
               CAST(CASE WHEN DP.INS='Y' THEN 1 ELSE 0 END AS BIT) AS Ins
        FROM DOC_PERMESSI DP INNER JOIN NGT_UTENTI NU ON NU.ID_UTENTE = DP.ID_UTENTE
          LEFT JOIN NGT_REPARTI RP ON RP.ID_REPARTO = NU.ID_REPARTO
        WHERE DP.ID_CARTELLA = @idCartella
        ORDER BY RP.DESCR_REPARTO, NU.DESCR_UTENTE";

    // Role-assignment candidates for the explicit-role management section (N4, defensive): active syrilio users not
    // already on this folder; at a sub-root the candidates must be members of the PARENT's role set (Delphi's "added
    // automatically from the parent folder" rule, enforced on assignment too).
    private const string CartellaRuoliCandidatiSql = @"
        SELECT NU.ID_UTENTE AS IdUtente, RP.DESCR_REPARTO AS Reparto, NU.DESCR_UTENTE AS Utente,
               CAST(CASE WHEN NU.ATTIVO='Y' THEN 1 ELSE 0 END AS BIT) AS Attivo
        FROM NGT_UTENTI NU
          LEFT JOIN NGT_REPARTI RP ON RP.ID_REPARTO = NU.ID_REPARTO
        WHERE NU.ATTIVO = 'Y'
          AND NU.ID_UTENTE NOT IN (SELECT ID_UTENTE FROM DOC_PERMESSI WHERE ID_CARTELLA = @idCartella)
          AND (@idPadre IS NULL OR NU.ID_UTENTE IN (SELECT ID_UTENTE FROM DOC_PERMESSI WHERE ID_CARTELLA = @idPadre))
        ORDER BY RP.DESCR_REPARTO, NU.DESCR_UTENTE";

    // Snapshot of the editable document fields for the Proprietà lost-update check; {LOCK} is the lock-hint slot.
    internal const string ProprietaVersionSql = @"
        SELECT COD_DOCUMENTO, DESCR_DOCUMENTO, NOTE, MODELLO, ID_TIPO_DOCUMENTO, STATO, DATA_OBSOLETO, ID_UTENTE_OBS
        FROM DOC_DOCUMENTI{LOCK} WHERE ID_DOCUMENTO = @id";

    // Phase-2b sqlPublicFile equivalent. ID_FILE_ALT is NULL or 0 for no public file, so both are checked.
    private const string PublicFileRowSql = @"
        SELECT DR.ID_DOCUMENTO AS IdDocumento, DD.ID_CARTELLA AS IdCartella,
               DTS.GESTIONE_FILE AS GestioneFile,
               ISNULL(DR.ID_FILE_ALT, 0) AS IdFileAlt,
               CAST(CASE WHEN ISNULL(DR.ID_UTENTE_ESTR,0) > 0 THEN 1 ELSE 0 END AS BIT) AS CheckedOut,
               CAST(CASE WHEN DR.DATA_CREAZIONE IS NULL THEN 0 ELSE 1 END AS BIT) AS HasDataCreazione,
               CAST(CASE WHEN DR.DATA_APPROVAZIONE IS NULL THEN 0 ELSE 1 END AS BIT) AS HasDataApprovazione,
               (SELECT COUNT(*) FROM DOC_VERIFICHE V WHERE V.ID_REVISIONE = DR.ID_REVISIONE) AS CountVerifiche,
               DTD.NRO_VERIFICHE AS NroVerifiche,
               CAST(CASE WHEN DTD.USE_ROLES_FOR_MULTI_VER='Y' AND DR.MULT_VER='Y' THEN 1 ELSE 0 END AS bit) AS UseRolesMultiVer,
               (SELECT COUNT(*) FROM DOC_PERMESSI EP JOIN NGT_UTENTI EU ON EU.ID_UTENTE=EP.ID_UTENTE AND EU.ATTIVO='Y'
                 WHERE EP.ID_CARTELLA=DD.ID_CARTELLA AND EP.V='Y') AS ExpectedVerifiers,
               (SELECT COUNT(DISTINCT COALESCE(EV.ID_EXPECTED_VERIFIER,EV.ID_VERIFICATORE)) FROM DOC_VERIFICHE EV
                 JOIN DOC_PERMESSI EP ON EP.ID_CARTELLA=DD.ID_CARTELLA AND EP.V='Y'
                    AND EP.ID_UTENTE=COALESCE(EV.ID_EXPECTED_VERIFIER,EV.ID_VERIFICATORE)
                 JOIN NGT_UTENTI EU ON EU.ID_UTENTE=EP.ID_UTENTE AND EU.ATTIVO='Y'
                 WHERE EV.ID_REVISIONE=DR.ID_REVISIONE) AS CompletedExpectedVerifiers,
               CAST(CASE WHEN EXISTS (SELECT 1 FROM DOC_PERMESSI DP WHERE DP.ID_CARTELLA = DD.ID_CARTELLA
                     AND DP.ID_UTENTE = @userId AND (DP.A='Y' OR DP.M='Y')) THEN 1 ELSE 0 END AS BIT) AS CanApprova
        FROM DOC_REVISIONI DR
          INNER JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO = DR.ID_DOCUMENTO
          INNER JOIN DOC_TIPI_DOCUMENTO DTD ON DTD.ID_TIPO_DOCUMENTO = DD.ID_TIPO_DOCUMENTO
          LEFT JOIN DOC_TIPI_SUPPORTO DTS ON DTS.ID_TIPO_SUPPORTO = DTD.ID_TIPO_SUPPORTO
        WHERE DR.ID_REVISIONE = @idRev";

    // Mirrors Delphi getSelectedVersionNote / getSelectedRevisionValidityDate (frDocMain): snapshot of the
    // revision note and approval date for the lost-update check; {LOCK} is the lock-hint slot.
    internal const string RevisioneNotaVersionSql = @"
        SELECT NOTE, DATA_APPROVAZIONE
        FROM DOC_REVISIONI{LOCK} WHERE ID_REVISIONE = @r";

    // Snapshot of a distribution draft: its note, then its recipient rows.
    private const string DistribuzioneDraftVersionSql =
        "SELECT NOTE FROM DOC_DISTRIBUZIONE{LOCK} WHERE ID_DISTRIBUZIONE = @id; " +
        "SELECT ID_DIPENDENTE, ID_CONTO, ID_CONTATTO, TIPO_DISTRIBUZIONE, NRO_COPIE, NOTE FROM DOC_LISTE_DISTRIBUZIONE WHERE ID_DISTRIBUZIONE = @id";

    // N6 operative listing (frDocMain → frQBExport2Excel, getDistribuzioni): every document-version's latest
    // distribution, denormalized to one row per version × recipient. The ROW_NUMBER picks each (version, recipient,
    // type) target's most recent copy by DATA_DISTRIBUZIONE, so a re-send replaces (rather than duplicates) the prior
    // copy. The callers append a WHERE tail (e.g. the in-vigore one below) plus the shared ORDER BY.
    private const string DistribuitiBaseSql = @"
        ;WITH LastDistribution AS (
          SELECT DLD.ID_DISTRIBUZIONE, DLD.ID_DIPENDENTE, DZ.ID_REVISIONE, DLD.ID_LISTA,
                 ROW_NUMBER() OVER (
                   PARTITION BY DZ.ID_REVISIONE, DLD.ID_DIPENDENTE, DLD.ID_CONTO,
                                DLD.ID_CONTATTO, DLD.TIPO_DISTRIBUZIONE
                   ORDER BY DZ.DATA_DISTRIBUZIONE DESC) AS rn
          FROM DOC_LISTE_DISTRIBUZIONE DLD
            INNER JOIN DOC_DISTRIBUZIONE DZ ON DZ.ID_DISTRIBUZIONE = DLD.ID_DISTRIBUZIONE
        )
        SELECT DD.ID_DOCUMENTO AS IdDocumento, dbo.sf_CreaPathCartella(DD.ID_CARTELLA) AS Percorso,
               DD.COD_DOCUMENTO AS Codice, DD.DESCR_DOCUMENTO AS Descrizione,
               DTD.DESCR_TIPO_DOCUMENTO AS TipoDocumento, DD.STATO AS Stato,
               DR.NRO_REVISIONE AS NroRevisione, DR.DATA_APPROVAZIONE AS DataApprovazione,
               DR.DATA_VALIDITA AS DataValidita, VUD.DESCR_DIPENDENTE AS Dipendente,
               NR.DESCR_REPARTO AS Reparto,
               CASE WHEN EXISTS (SELECT 1 FROM TAB_PARAMETRI_1 WHERE ENABLE_SCOPE_BASED_USER_VISIBILITY='Y')
                    THEN dbo.sf_GetAmbitiList(VUD.ID_UTENTE) ELSE '' END AS AmbitiDipendente,
               GA.RAGIONE_SOCIALE AS ClienteFornitore,
               SDL.ACCESS_DATE AS DataUltimoAccesso, SDL2.FIRST_ACCESS_DATE AS DataPrimoAccesso,
               DDI.DATA_DISTRIBUZIONE AS DataDistribuzione, NU.DESCR_UTENTE AS Distributore,
               CASE WHEN EXISTS (SELECT 1 FROM TAB_PARAMETRI_1 WHERE ENABLE_SCOPE_BASED_USER_VISIBILITY='Y')
                    THEN dbo.sf_GetAmbitiList(NU.ID_UTENTE) ELSE '' END AS AmbitiDistribuitoDa,
               DLD.NRO_COPIE AS NroCopie, DLD.NOTE AS Note,
               DLD.TIPO_DISTRIBUZIONE AS TipoDistribuzione,
               CAST(CASE WHEN VUD.ATTIVO = 'Y' THEN 1 ELSE 0 END AS BIT) AS DestinatarioAttivo
        FROM DOC_DOCUMENTI DD
          INNER JOIN DOC_TIPI_DOCUMENTO DTD ON DTD.ID_TIPO_DOCUMENTO = DD.ID_TIPO_DOCUMENTO
          INNER JOIN DOC_REVISIONI DR ON DR.ID_DOCUMENTO = DD.ID_DOCUMENTO
          INNER JOIN DOC_DISTRIBUZIONE DDI ON DDI.ID_REVISIONE = DR.ID_REVISIONE
          INNER JOIN NGT_UTENTI NU ON NU.ID_UTENTE = DDI.ID_DISTRIBUTORE
          LEFT JOIN DOC_LISTE_DISTRIBUZIONE DLD ON DLD.ID_DISTRIBUZIONE = DDI.ID_DISTRIBUZIONE
          LEFT JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = DLD.ID_DIPENDENTE
          LEFT JOIN NGT_UTENTI NU1 ON NU1.ID_UTENTE = VUD.ID_UTENTE
          LEFT JOIN NGT_REPARTI NR ON NR.ID_REPARTO = NU1.ID_REPARTO
          LEFT JOIN GCF_ANAGRAFICA GA ON GA.ID_CONTO = DLD.ID_CONTO
          LEFT JOIN (
            SELECT ID_FILE, ID_UTENTE, MAX(ACCESS_DATE) AS ACCESS_DATE
            FROM SW9_DOCUMENT_LOG GROUP BY ID_FILE, ID_UTENTE
          ) SDL ON SDL.ID_FILE = ISNULL(ISNULL(DR.ID_FILE_ALT, DR.ID_DOC_TAGS), DR.ID_DOC_FILE)
               AND SDL.ID_UTENTE = VUD.ID_UTENTE
          LEFT JOIN (
            SELECT ID_FILE, ID_UTENTE, MIN(ACCESS_DATE) AS FIRST_ACCESS_DATE
            FROM SW9_DOCUMENT_LOG GROUP BY ID_FILE, ID_UTENTE
          ) SDL2 ON SDL2.ID_FILE = ISNULL(ISNULL(DR.ID_FILE_ALT, DR.ID_DOC_TAGS), DR.ID_DOC_FILE)
                AND SDL2.ID_UTENTE = VUD.ID_UTENTE
          INNER JOIN LastDistribution LD ON LD.ID_LISTA = DLD.ID_LISTA AND LD.rn = 1
        WHERE ";
    /// <summary>
    /// Closing clause for the distributed-documents listing. DistribuitiBaseSql ends with a bare
    /// `WHERE `, so a predicate such as DistribuitoInVigore must sit between that text and this
    /// ORDER BY, or the statement is not valid SQL. Rows come out by document code, then newest
    /// distribution first. In DistribuitoInVigore, ISNULL(DATA_VALIDITA, GETDATE()) makes a NULL
    /// validity date compare equal to now, so that revision counts as in force. A validity date of
    /// yesterday excludes the row.
    /// </summary>
    private const string DistribuitiOrderBy = @"
        ORDER BY DD.COD_DOCUMENTO, DDI.DATA_DISTRIBUZIONE DESC";
    // popStatoCompleto (the "In vigore" filter): approved, not past validity, doc not obsolete, no conservation date.
    private const string DistribuitoInVigore = "(DR.DATA_APPROVAZIONE IS NOT NULL) AND (DR.DATA_CONSERVAZIONE IS NULL) AND (DD.STATO = 'A') AND (ISNULL(DR.DATA_VALIDITA, GETDATE()) >= GETDATE())";

    // N7 Tipi-documento settings listing (adm_frTipiDocumento, getTipiDocumenti): every non-template document type
    // with its Titolo, Supporto (support type), Gestione file (support GESTIONE_FILE) and Multi verifiche flag.
    private const string TipiDocumentoSql = @"
        SELECT DTD.DESCR_TIPO_DOCUMENTO AS Descrizione, DTS.DESCR_TIPO_SUPPORTO AS Supporto,
               CAST(CASE WHEN DTS.GESTIONE_FILE = 'Y' THEN 1 ELSE 0 END AS BIT) AS GestioneFile,
               DTD.NRO_VERIFICHE AS NroVerifiche,
               CAST(CASE WHEN DTD.VERIFICA_E_APPROVA = 'Y' THEN 1 ELSE 0 END AS BIT) AS VerificaEApprova,
               CAST(CASE WHEN DTD.USE_ROLES_FOR_MULTI_VER = 'Y' THEN 1 ELSE 0 END AS BIT) AS MultiVerifica,
               LT.DESCR_LISTA_DISTRIB AS ListaDistribuzione
        FROM DOC_TIPI_DOCUMENTO DTD
          LEFT JOIN DOC_TIPI_SUPPORTO DTS ON DTS.ID_TIPO_SUPPORTO = DTD.ID_TIPO_SUPPORTO
          LEFT JOIN DOC_LISTE_DISTRIB_TESTATA LT ON LT.ID_LISTA_DISTRIB = DTD.ID_LISTA_DISTRIB
        WHERE DTD.ATTIVO = 'Y' AND DTD.ID_TEMPLATE IS NULL
        ORDER BY DTD.DESCR_TIPO_DOCUMENTO";

    // N7 auto-distribution rules for the current folder (frmAutoDistribution, get_client_data 28). Resolves the
    // list name via DOC_LISTE_DISTRIB_TESTATA and exposes the three Delphi flags + notes.
    private const string AutoDistribRulesSql = @"
        SELECT AD.ID_DOC_AUTO_DISTRIBUTION AS Id, LT.DESCR_LISTA_DISTRIB AS Lista,
               CAST(CASE WHEN AD.ATTIVA = 'Y' THEN 1 ELSE 0 END AS BIT) AS Attiva,
               CAST(CASE WHEN AD.PROPAGATE_TO_CHILDREN = 'Y' THEN 1 ELSE 0 END AS BIT) AS Propaga,
               CAST(CASE WHEN AD.SEND_MESSAGE = 'Y' THEN 1 ELSE 0 END AS BIT) AS InviaMessaggio,
               AD.NOTES AS Note, AD.ID_LISTA_DISTRIB AS IdLista
        FROM DOC_AUTO_DISTRIBUTION AD
          LEFT JOIN DOC_LISTE_DISTRIB_TESTATA LT ON LT.ID_LISTA_DISTRIB = AD.ID_LISTA_DISTRIB
        WHERE AD.ID_CARTELLA = @idCartella
        ORDER BY LT.DESCR_LISTA_DISTRIB";

    // Recipients (detail) of an auto-distribution list — the Delphi "tath" nested grid.
    private const string AutoDistribDestSql = @"
        SELECT COALESCE(VUD.DESCR_DIPENDENTE, GA.RAGIONE_SOCIALE) AS Destinatario,
               NR.DESCR_REPARTO AS Reparto, R.TIPO_DISTRIBUZIONE AS TipoDistribuzione,
               R.NRO_COPIE AS NroCopie, R.NOTE AS Note
        FROM DOC_LISTE_DISTRIB_RIGHE R
          LEFT JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = R.ID_DIPENDENTE
          LEFT JOIN NGT_UTENTI NU1 ON NU1.ID_UTENTE = VUD.ID_UTENTE
          LEFT JOIN NGT_REPARTI NR ON NR.ID_REPARTO = NU1.ID_REPARTO
          LEFT JOIN GCF_ANAGRAFICA GA ON GA.ID_CONTO = R.ID_CONTO
        WHERE R.ID_LISTA_DISTRIB = @idLista
        ORDER BY Destinatario";

    // ID_DOC_FILE and ESTENSIONE_FILE must be read from the same row: the effective revision can be an
    // unapproved NEW working revision. The ACL is the folder read rule (admin promotion or L/M).
    private const string OnlyOfficeEditFileSql = @"
        SELECT DR.ID_DOC_FILE AS IdFile, DR.ESTENSIONE_FILE AS Estensione,
               DD.DESCR_DOCUMENTO AS DescrDocumento, DD.COD_DOCUMENTO AS CodDocumento
        FROM DOC_REVISIONI DR
          INNER JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO = DR.ID_DOCUMENTO
        WHERE DR.ID_REVISIONE = @idRevisione
          AND (@canOpenObsolete = 1 OR DD.STATO <> 'O')
          AND (@isAdmin = 1 OR EXISTS (
                SELECT 1 FROM DOC_CARTELLE DCX INNER JOIN NGT_UTENTI U ON U.ID_UTENTE = @userId
                WHERE DCX.ID_CARTELLA = DD.ID_CARTELLA
                  AND ((DCX.ID_TEMPLATE IS NOT NULL AND U.TEMPLATES = 'Y')
                    OR (DCX.PROF_ID IS NULL AND DCX.ID_TEMPLATE IS NULL AND U.IS_PROF_ADMIN = 'Y')))
            OR EXISTS (
                SELECT 1 FROM DOC_PERMESSI DP
                WHERE DP.ID_CARTELLA = DD.ID_CARTELLA AND DP.ID_UTENTE = @userId
                  AND (DP.L = 'Y' OR DP.M = 'Y')))";

    // Alternate/published file of a revision, under the same read ACL.
    private const string OnlyOfficeAltFileSql = @"
        SELECT DR.ID_FILE_ALT AS IdFile, DR.ESTENSIONE_FILE_ALT AS Estensione,
               DD.DESCR_DOCUMENTO AS DescrDocumento, DD.COD_DOCUMENTO AS CodDocumento
        FROM DOC_REVISIONI DR
          INNER JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO = DR.ID_DOCUMENTO
        WHERE DR.ID_REVISIONE = @idRevisione
          AND (@canOpenObsolete = 1 OR DD.STATO <> 'O')
          AND (@isAdmin = 1 OR EXISTS (
                SELECT 1 FROM DOC_CARTELLE DCX INNER JOIN NGT_UTENTI U ON U.ID_UTENTE = @userId
                WHERE DCX.ID_CARTELLA = DD.ID_CARTELLA
                  AND ((DCX.ID_TEMPLATE IS NOT NULL AND U.TEMPLATES = 'Y')
                    OR (DCX.PROF_ID IS NULL AND DCX.ID_TEMPLATE IS NULL AND U.IS_PROF_ADMIN = 'Y')))
            OR EXISTS (
                SELECT 1 FROM DOC_PERMESSI DP
                WHERE DP.ID_CARTELLA = DD.ID_CARTELLA AND DP.ID_UTENTE = @userId
                  AND (DP.L = 'Y' OR DP.M = 'Y')))";

    private const string OnlyOfficeFileMetaSql =
        "SELECT FILE_SIZE AS FileSize, IS_COMPRESSED AS IsCompressed FROM DOC_FILES WHERE ID_DOC_FILE = @idFile";

    // Checkout target with its file: either an unapproved, not yet verified working revision (folder R/V/REV/M or
    // admin), or the latest approved, non-archived revision of a modifiable type (folder R/M or admin).
    private const string CheckoutTargetSql = @"
        SELECT DR.ID_DOC_FILE AS IdFile, DR.ESTENSIONE_FILE AS Estensione,
               DD.COD_DOCUMENTO AS CodDocumento, DD.DESCR_DOCUMENTO AS DescrDocumento,
               DR.ID_UTENTE_ESTR AS IdUtenteEstr, DR.COMPUTER_NAME AS ComputerName,
               DF.DOCUMENT AS Document, DF.IS_COMPRESSED AS IsCompressed
        FROM DOC_REVISIONI DR
          INNER JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO = DR.ID_DOCUMENTO
          INNER JOIN DOC_TIPI_DOCUMENTO DTD ON DTD.ID_TIPO_DOCUMENTO = DD.ID_TIPO_DOCUMENTO
          INNER JOIN DOC_FILES DF ON DF.ID_DOC_FILE = DR.ID_DOC_FILE
        WHERE DR.ID_REVISIONE = @idRevisione
          AND (
            (DR.DATA_CREAZIONE IS NOT NULL AND DR.DATA_APPROVAZIONE IS NULL
             AND NOT EXISTS (SELECT 1 FROM DOC_VERIFICHE DV WHERE DV.ID_REVISIONE = DR.ID_REVISIONE)
             AND (@isAdmin = 1 OR EXISTS (
               SELECT 1 FROM DOC_PERMESSI DP WHERE DP.ID_CARTELLA = DD.ID_CARTELLA
                 AND DP.ID_UTENTE = @userId
                 AND (DP.R = 'Y' OR DP.V = 'Y' OR DP.REV = 'Y' OR DP.M = 'Y'))))
            OR
            (DR.DATA_APPROVAZIONE IS NOT NULL AND DR.DATA_CONSERVAZIONE IS NULL
             AND DTD.MODIFICABILE = 'Y'
             AND DR.ID_REVISIONE = (SELECT MAX(R2.ID_REVISIONE) FROM DOC_REVISIONI R2
                                    WHERE R2.ID_DOCUMENTO = DR.ID_DOCUMENTO)
             AND (@isAdmin = 1 OR EXISTS (
               SELECT 1 FROM DOC_PERMESSI DP WHERE DP.ID_CARTELLA = DD.ID_CARTELLA
                 AND DP.ID_UTENTE = @userId AND (DP.R = 'Y' OR DP.M = 'Y'))))
          )";

    // Row-locked workflow read: UPDLOCK plus HOLDLOCK holds the revision row; the permission lookups need no
    // lock of their own.
    private const string WorkflowTargetSql = @"
        SELECT DR.ID_DOCUMENTO AS IdDocumento, DD.ID_CARTELLA AS IdCartella,
               CAST(CASE WHEN DR.DATA_CREAZIONE IS NULL THEN 0 ELSE 1 END AS BIT) AS HasDataCreazione,
               CAST(CASE WHEN DR.DATA_APPROVAZIONE IS NULL THEN 0 ELSE 1 END AS BIT) AS HasDataApprovazione,
               (SELECT COUNT(*) FROM DOC_VERIFICHE DV WHERE DV.ID_REVISIONE = DR.ID_REVISIONE) AS CountVerifiche,
               DTD.NRO_VERIFICHE AS NroVerifiche,
               CAST(CASE WHEN DTD.VERIFICA_E_APPROVA = 'Y' THEN 1 ELSE 0 END AS BIT) AS VerificaEApprova,
               CAST(CASE WHEN DTD.USE_ROLES_FOR_MULTI_VER = 'Y' AND DR.MULT_VER = 'Y' THEN 1 ELSE 0 END AS BIT) AS UseRolesMultiVer,
               CAST(CASE WHEN DTD.VERIFICA_AUTO_MESSAGE = 'Y' THEN 1 ELSE 0 END AS BIT) AS VerificaAutoMessage,
               DR.NRO_REVISIONE AS NroRevisione, DD.DESCR_DOCUMENTO AS DescrDocumento,
               (SELECT COUNT(*) FROM DOC_PERMESSI EP JOIN NGT_UTENTI EU ON EU.ID_UTENTE=EP.ID_UTENTE AND EU.ATTIVO='Y'
                 WHERE EP.ID_CARTELLA=DD.ID_CARTELLA AND EP.V='Y') AS ExpectedVerifiers,
               (SELECT COUNT(DISTINCT COALESCE(EV.ID_EXPECTED_VERIFIER,EV.ID_VERIFICATORE)) FROM DOC_VERIFICHE EV
                 JOIN DOC_PERMESSI EP ON EP.ID_CARTELLA=DD.ID_CARTELLA AND EP.V='Y'
                    AND EP.ID_UTENTE=COALESCE(EV.ID_EXPECTED_VERIFIER,EV.ID_VERIFICATORE)
                 JOIN NGT_UTENTI EU ON EU.ID_UTENTE=EP.ID_UTENTE AND EU.ATTIVO='Y'
                 WHERE EV.ID_REVISIONE=DR.ID_REVISIONE) AS CompletedExpectedVerifiers,
               CAST(CASE WHEN DTS.GESTIONE_FILE = 'Y' THEN 1 ELSE 0 END AS BIT) AS GestioneFile,
               CAST(CASE WHEN ISNULL(DR.ID_DOC_FILE,0) > 0 THEN 1 ELSE 0 END AS BIT) AS HasFile,
               CAST(CASE WHEN ISNULL(DR.ID_UTENTE_ESTR,0) > 0 THEN 1 ELSE 0 END AS BIT) AS CheckedOut,
               CAST(CASE WHEN EXISTS (SELECT 1 FROM DOC_VERIFICHE DV
                     WHERE DV.ID_REVISIONE = DR.ID_REVISIONE
                       AND (CASE WHEN DTD.USE_ROLES_FOR_MULTI_VER='Y' AND DR.MULT_VER='Y'
                                 THEN COALESCE(DV.ID_EXPECTED_VERIFIER,DV.ID_VERIFICATORE)
                                 ELSE DV.ID_VERIFICATORE END) = @userId)
                    THEN 1 ELSE 0 END AS BIT) AS AlreadyVerifiedByMe,
               ISNULL((SELECT VDRD.NRO_DISTRIB FROM V_DOC_REVISIONI_DISTRIB VDRD
                       WHERE VDRD.ID_REVISIONE = DR.ID_REVISIONE), 0) AS NroDistrib,
               CAST(CASE WHEN @isAdmin = 1 OR EXISTS (SELECT 1 FROM DOC_PERMESSI DP
                     WHERE DP.ID_CARTELLA = DD.ID_CARTELLA AND DP.ID_UTENTE = @userId AND (DP.V='Y' OR DP.M='Y'))
                    THEN 1 ELSE 0 END AS BIT) AS CanVerifica,
               -- Raw folder V flag ONLY (no M, no module-admin): the C/S actRAnnullaMiaVerifica gates on
               -- sqlPermessiCartellaV='Y' verbatim, NOT on CanVerifica (= V OR M OR admin). Keep them separate.
               CAST(CASE WHEN EXISTS (SELECT 1 FROM DOC_PERMESSI DP
                     WHERE DP.ID_CARTELLA = DD.ID_CARTELLA AND DP.ID_UTENTE = @userId AND DP.V='Y')
                    THEN 1 ELSE 0 END AS BIT) AS CanVRaw,
               CAST(CASE WHEN @isAdmin = 1 OR EXISTS (SELECT 1 FROM DOC_PERMESSI DP
                     WHERE DP.ID_CARTELLA = DD.ID_CARTELLA AND DP.ID_UTENTE = @userId AND (DP.A='Y' OR DP.M='Y'))
                    THEN 1 ELSE 0 END AS BIT) AS CanApprova,
               CAST(CASE WHEN @isAdmin = 1 OR EXISTS (SELECT 1 FROM DOC_PERMESSI DP
                     WHERE DP.ID_CARTELLA = DD.ID_CARTELLA AND DP.ID_UTENTE = @userId AND DP.M='Y')
                    THEN 1 ELSE 0 END AS BIT) AS CanAdminFolder,
               -- CanSend (distribution role) is D OR module-administrator only — NOT folder-admin (M),
               -- faithful to Delphi TdmdDocumenti.CanSend (unlike every other CanX, which also grants on M).
               CAST(CASE WHEN @isAdmin = 1 OR EXISTS (SELECT 1 FROM DOC_PERMESSI DP
                     WHERE DP.ID_CARTELLA = DD.ID_CARTELLA AND DP.ID_UTENTE = @userId AND DP.D='Y')
                    THEN 1 ELSE 0 END AS BIT) AS CanSend
        FROM DOC_REVISIONI DR WITH (UPDLOCK, HOLDLOCK)
          INNER JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO = DR.ID_DOCUMENTO
          INNER JOIN DOC_TIPI_DOCUMENTO DTD ON DTD.ID_TIPO_DOCUMENTO = DD.ID_TIPO_DOCUMENTO
          LEFT JOIN DOC_TIPI_SUPPORTO DTS ON DTS.ID_TIPO_SUPPORTO = DTD.ID_TIPO_SUPPORTO
        WHERE DR.ID_REVISIONE = @idRevisione";
}
