/*
 * Reads the menu rows a user may open, and the stored menu icon of a web application. The menu is
 * built as one SQL union of three branches: menu items gated by execute privilege on their
 * application, independent event classes, and web applications under a synthetic folder. Before
 * the SQL text is built, the code checks the schema on the same connection for optional icon
 * columns. Each missing column becomes a typed NULL, so one query shape works on migrated and
 * unmigrated databases. Each result row is then mapped to a MenuRow.
 */
namespace Syrilio.Menu;

using System.Collections.Generic;
using System.Linq;
using Syrilio.Config;
using Dapper;

public sealed class MenuRepository
{
    /// <summary>
    /// Each public method creates its own connection from this factory and disposes it before
    /// returning.
    /// </summary>
    private readonly IDbConnectionFactory _db;

    // Menu query: internal modules (NGT_MENUITEMS) + independent event classes (EVA_CLASSI_EVENTO)
    // + QAppWeb applications. The icon columns exist only in migrated databases; where they are
    // missing, OptionalSelect yields a NULL column instead.
    private static string BuildMenuQuery(bool folderIcons, bool itemIcons, bool classIcons,
        bool qappIcons) => $$"""

        SELECT * FROM (
          -- (1) internal modules: NGT_MENUITEMS gated by PRIV_EXECUTE on its application
          SELECT NF.ID_FOLDER, NF.FOLDER_DESCR, NF.SEQ AS FOLDER_SEQ,
                 NF.ICON_INDEX AS FOLDER_ICON_INDEX, NF.START_GROUP,
                 NA.KORD_APP, MIN(NA.ID_APPLICAZIONE) AS ID_APPLICAZIONE,
                 NM.SUB_KORD_APP, NM.MODULE_NAME, NM.NOTES, NM.SEQ AS MENU_SEQ,
                 NM.IS_ROOT_FOLDER, NM.ICON_INDEX AS MENU_ICON_INDEX,
                 CAST(NULL AS NVARCHAR(500)) AS WEBURL,
                 {{SchemaSql.OptionalSelect(folderIcons, "NF.WEB_ICON AS FOLDER_WEB_ICON", "FOLDER_WEB_ICON", "INT")}}, {{SchemaSql.OptionalSelect(itemIcons, "NM.WEB_ICON AS MENU_WEB_ICON", "MENU_WEB_ICON", "INT")}}, CAST('N' AS CHAR(1)) AS HAS_OWN_ICON
          FROM NGT_MENUFOLDERS NF
            INNER JOIN NGT_MENUITEMS    NM ON NM.ID_FOLDER = NF.ID_FOLDER
            INNER JOIN NGT_APPLICAZIONI NA ON NA.KORD_APP = NM.KORD_APP
            INNER JOIN NGT_PRIVILEGI    NP ON NP.ID_APPLICAZIONE = NA.ID_APPLICAZIONE
          WHERE NP.ID_UTENTE = @idUtente AND NM.KORD_APP > 0 AND NP.PRIV_EXECUTE = 'Y'
            -- Delphi IsAnaISTypeToBeCreated: dummy KORD 100..105 maps to main class 4..9.
            -- Scadenzario (99/class 3) and the ordinary KORD-22 entry are always retained.
            AND (NM.KORD_APP <> 22 OR ISNULL(NM.SUB_KORD_APP, 0) NOT BETWEEN 100 AND 105
                 OR (EXISTS (SELECT 1 FROM CES_TIPI_CESPITE CT
                             WHERE CT.ID_TIPO_CESPITE = NM.SUB_KORD_APP - 96)
                     AND (EXISTS (SELECT 1 FROM NGT_PRIVILEGI P22
                                   INNER JOIN NGT_APPLICAZIONI A22 ON A22.ID_APPLICAZIONE=P22.ID_APPLICAZIONE
                                 WHERE P22.ID_UTENTE=@idUtente AND A22.KORD_APP=22
                                   AND (P22.PRIV_PERS1='Y' OR P22.PRIV_PERS2='Y'))
                          OR EXISTS (SELECT 1 FROM CES_PERMESSI CP22
                                       INNER JOIN CES_ANAGRAFICA CA22 ON CA22.ID_CESPITE=CP22.ID_CESPITE
                                       INNER JOIN CES_TIPI_CESPITE CT22 ON CT22.ID_TIPI_INFRSTR=CA22.ID_TIPO_CESPITE
                                     WHERE CP22.ID_UTENTE=@idUtente
                                       AND CT22.ID_TIPO_CESPITE=NM.SUB_KORD_APP-96))))
          GROUP BY NF.ID_FOLDER, NF.FOLDER_DESCR, NF.SEQ, NF.ICON_INDEX, NF.START_GROUP,
                   NA.KORD_APP, NM.SUB_KORD_APP, NM.MODULE_NAME, NM.NOTES, NM.SEQ,
                   NM.IS_ROOT_FOLDER, NM.ICON_INDEX{{(folderIcons ? ", NF.WEB_ICON" : "")}}{{(itemIcons ? ", NM.WEB_ICON" : "")}}

          UNION ALL

          -- (2) SCM eventi: one item per independent event class, gated by Execute on Eventi
          -- (KORD 14) AND (a per-class role in EVA_RUOLI_EVENTO OR Pers1 on Eventi), excluding
          -- RESTRICT_OPEN classes. KORD_APP=14, SUB_KORD_APP=ID_CLASSE -> SPA marks 'in arrivo'.
          SELECT NF.ID_FOLDER, NF.FOLDER_DESCR, NF.SEQ AS FOLDER_SEQ,
                 NF.ICON_INDEX AS FOLDER_ICON_INDEX, NF.START_GROUP,
                 14 AS KORD_APP, CAST(NULL AS INT) AS ID_APPLICAZIONE, ECA.ID_CLASSE AS SUB_KORD_APP,
                 ECA.DESCR_CLASSE AS MODULE_NAME, NULLIF(ECA.MENU_DESCRIPTION, '') AS NOTES,
                 ECA.MENU_SEQUENZA AS MENU_SEQ, 'N' AS IS_ROOT_FOLDER, ECA.ICON_INDEX AS MENU_ICON_INDEX,
                 CAST(NULL AS NVARCHAR(500)) AS WEBURL,
                 {{SchemaSql.OptionalSelect(folderIcons, "NF.WEB_ICON AS FOLDER_WEB_ICON", "FOLDER_WEB_ICON", "INT")}}, {{SchemaSql.OptionalSelect(classIcons, "ECA.WEB_ICON AS MENU_WEB_ICON", "MENU_WEB_ICON", "INT")}}, CAST('N' AS CHAR(1)) AS HAS_OWN_ICON
          FROM EVA_CLASSI_EVENTO ECA
            INNER JOIN NGT_MENUFOLDERS NF ON NF.ID_FOLDER = ECA.ID_FOLDER
          WHERE ECA.INDEPENDANT_MODULE = 'Y' AND ECA.ATTIVA = 'Y' AND ECA.HIDDEN = 'N'
            AND {{Syrilio.Evento.Domain.EventoClassVisibility.EventiVisibleCondition("ECA.ID_CLASSE", "@idUtente")}}

          UNION ALL

          -- (3) QAppWeb: web apps (IS_QAPPWEB) shown in the menu, under a synthetic 'Qapps'
          -- folder (last). Navigable in the SPA (opens WEBURL). External-apps and classic
          -- QApps (.exe) stay excluded.
          SELECT -1003 AS ID_FOLDER, 'Qapps' AS FOLDER_DESCR, 2147483647 AS FOLDER_SEQ,
                 67 AS FOLDER_ICON_INDEX, 'Y' AS START_GROUP,
                 CAST(NULL AS INT) AS KORD_APP, NA.ID_APPLICAZIONE, CAST(NULL AS INT) AS SUB_KORD_APP,
                 NA.DESCR_APPLICAZIONE AS MODULE_NAME, NA.NOTES, NA.SEQ_APPLICAZIONE AS MENU_SEQ,
                 'N' AS IS_ROOT_FOLDER, -1 AS MENU_ICON_INDEX, NA.WEBURL,
                 CAST(NULL AS INT) AS FOLDER_WEB_ICON, CAST(NULL AS INT) AS MENU_WEB_ICON,
                 {{(qappIcons
                    ? "CASE WHEN DATALENGTH(NA.QAPP_MENU_ICON) > 0 THEN 'Y' ELSE 'N' END AS HAS_OWN_ICON"
                    : "CAST('N' AS CHAR(1)) AS HAS_OWN_ICON")}}
          FROM NGT_APPLICAZIONI NA
            INNER JOIN NGT_PRIVILEGI NP ON NP.ID_APPLICAZIONE = NA.ID_APPLICAZIONE
          WHERE NP.ID_UTENTE = @idUtente AND NP.PRIV_EXECUTE = 'Y'
            AND NA.IS_QAPPWEB = 'Y' AND NA.SHOW_IN_SYRILIO_MENU = 'Y'
            AND ( NA.PRIVILEGE_TO_SEE_QAPP_IN_MENU = 'N'
               OR (NA.PRIVILEGE_TO_SEE_QAPP_IN_MENU = '1' AND NP.PRIV_PERS1 = 'Y')
               OR (NA.PRIVILEGE_TO_SEE_QAPP_IN_MENU = '2' AND NP.PRIV_PERS2 = 'Y')
               OR (NA.PRIVILEGE_TO_SEE_QAPP_IN_MENU = '3' AND NP.PRIV_PERS3 = 'Y')
               OR (NA.PRIVILEGE_TO_SEE_QAPP_IN_MENU = '4' AND NP.PRIV_PERS4 = 'Y')
               OR (NA.PRIVILEGE_TO_SEE_QAPP_IN_MENU = '5' AND NP.PRIV_PERS5 = 'Y') )
        ) AS MENU
        ORDER BY FOLDER_SEQ, MENU_SEQ, MODULE_NAME
        """;

    public MenuRepository(IDbConnectionFactory db) => _db = db;

    /// <summary>NGT_APPLICAZIONI.QAPP_MENU_ICON of the user's QAPPWEB application; null when the
    /// column does not exist (DB not migrated) or no own icon. The icon is visible only with
    /// PRIV_EXECUTE on the application.</summary>
    public byte[]? QappMenuIcon(int idUtente, int idApplicazione)
    {
        using var conn = _db.Create();
        // Selecting a column the table lacks would fail the statement, so an unmigrated database
        // returns null before any query runs.
        if (!SchemaColumns.Has(conn, "NGT_APPLICAZIONI", "QAPP_MENU_ICON")) return null;
        // ExecuteScalar reads the first column of the first row. No row (unknown id, not a web
        // app, or no execute privilege for this user) or a NULL value gives null.
        return conn.ExecuteScalar<byte[]>("""

            SELECT NA.QAPP_MENU_ICON
            FROM NGT_APPLICAZIONI NA
              INNER JOIN NGT_PRIVILEGI NP ON NP.ID_APPLICAZIONE = NA.ID_APPLICAZIONE
            WHERE NA.ID_APPLICAZIONE = @id AND NA.IS_QAPPWEB = 'Y'
              AND NP.ID_UTENTE = @idUtente AND NP.PRIV_EXECUTE = 'Y'
            """, new { id = idApplicazione, idUtente });
    }

    /// <summary>
    /// In the first branch, a KORD 22 item whose SUB_KORD_APP lies in 100..105 is kept only if a
    /// matching asset type exists. The user also needs a personal privilege on KORD 22 or an asset
    /// permission of that type. For example, 103 minus 96 checks type 7. Any other SUB_KORD_APP,
    /// including NULL (read as 0), passes unchecked.
    /// </summary>
    public List<MenuRow> ForUser(int idUtente)
    {
        using var conn = _db.Create();
        // The four checks run before the query so that BuildMenuQuery knows, per column, whether
        // to select the real value or a typed NULL placeholder.
        var folderIcons = SchemaColumns.Has(conn, "NGT_MENUFOLDERS", "WEB_ICON");
        var itemIcons = SchemaColumns.Has(conn, "NGT_MENUITEMS", "WEB_ICON");
        var classIcons = SchemaColumns.Has(conn, "EVA_CLASSI_EVENTO", "WEB_ICON");
        var qappIcons = SchemaColumns.Has(conn, "NGT_APPLICAZIONI", "QAPP_MENU_ICON");
        // Every branch yields the same columns in the same order, as UNION ALL needs. The web-app
        // branch always supplies NULL web icons. Because the first branch aggregates
        // MIN(ID_APPLICAZIONE), each selected WEB_ICON must also be grouped. For example,
        // folderIcons true and itemIcons false append only NF.WEB_ICON to its GROUP BY. A
        // FOLDER_SEQ of 2147483647 sorts the Qapps folder after all real folders.
        var query = BuildMenuQuery(folderIcons, itemIcons, classIcons, qappIcons);
        // Each dynamic row is viewed as its column-name dictionary for MenuRow.FromRow. ToList
        // finishes the mapping before the connection is disposed.
        return conn.Query(query, new { idUtente })
            .Select(r => MenuRow.FromRow((Dictionary<string, object>)((IDictionary<string, object>)r).AsDict()))
            .ToList();
    }
}
