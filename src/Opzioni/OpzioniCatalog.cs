/*
 * Holds a fixed catalog of option areas and the table-backed sections under each one, recording
 * for every section the database table and key columns it edits, which operations and popup
 * actions are allowed, which columns are hidden or read-only, and any scope, filter, ordering or
 * projection to apply. The private factories S, Scoped, ChildScoped and Company fill the long
 * positional Section constructor for the common shapes, so each catalog line states only what
 * differs. Callers pick an area by key with ResolveArea, then a section inside it with
 * ResolveSection. The remaining helpers derive a related section or test a section's table. All
 * data is built once by static initializers and nothing here changes it afterwards.
 */
using Syrilio.Evento.Domain;
namespace Syrilio.Opzioni;

/// <summary>
/// Static initializers run in textual order, so the popup arrays declared above Areas are already
/// set when the catalog entries capture them; declaring them below Areas would leave those sections
/// holding null.
/// </summary>
public static class OpzioniCatalog
{
    /// <summary>
    /// One column name used in two places: it orders the Reparti section and is the single
    /// projected column added to the Utenti section, so renaming it affects both.
    /// </summary>
    public const string AppManUsersDepartment = "DESCR_REPARTO";
    /// <summary>
    /// Default popup set: S and Company substitute it when popup is null, and Scoped and
    /// ChildScoped always use it.
    /// </summary>
    private static readonly string[] StandardPopup = ["add", "delete", "duplicate"];
    /// <summary>
    /// Empty action list given to the composite-key link sections such as Esiti/Classe and Ruoli
    /// per classe; it is one shared instance, whereas the inline [] literals elsewhere create
    /// separate empty arrays with the same content.
    /// </summary>
    private static readonly string[] ReadOnlyPopup = [];
    /// <summary>
    /// Add and delete without duplicate, used by most Opzioni generali tables and a few in other
    /// areas. Every section given this array holds the same instance, so changing its contents
    /// would change all of them at once.
    /// </summary>
    private static readonly string[] GeneralPopup = ["add", "delete"];
    /// <summary>
    /// Builds an ordinary single-key section: no scope, no parent link, no null filter column, and
    /// Special false. A null popup becomes StandardPopup, while an explicit empty array is kept and
    /// leaves the section with no popup actions, as for qmobile and elementi-menu. Hidden,
    /// read-only, filter and order values pass through unchanged, so null means none. Optional,
    /// OrderDescending and ProjectedColumns keep their record defaults.
    /// </summary>
    private static Section S(string key,string caption,string table,string keyColumn,string? sequence=null,
        bool canInsert=true,bool canDelete=true,bool canUpdate=true,string[]? hidden=null,string[]? readOnly=null,string[]? popup=null,
        string? filterSql=null,string[]? orderBy=null)=>new(key,caption,table,[keyColumn],sequence,canInsert,canDelete,
            canUpdate,false,hidden,readOnly,popup??StandardPopup,null,null,null,null,null,null,filterSql,orderBy);
    /// <summary>
    /// Builds a section scoped by a column and value, for example KORD_APP with 14 in the eventi
    /// area or MODULE_KORD_ID with 38 in progetti. The scope column is also the only entry in
    /// HiddenColumns. Insert, delete and update are always on, with StandardPopup, no filter and no
    /// ordering. nullFilterColumn is passed only by the infrastructure entries, each time as
    /// ID_TEMPLATE.
    /// </summary>
    private static Section Scoped(string key,string caption,string table,string keyColumn,string sequence,string scopeColumn,int scopeValue,string? nullFilterColumn=null)=>
        new(key,caption,table,[keyColumn],sequence,true,true,true,false,[scopeColumn],null,StandardPopup,scopeColumn,scopeValue,null,null,null,nullFilterColumn);
    /// <summary>
    /// Builds a scoped section that also names a parent table, its key and the child's foreign key.
    /// The argument order differs from Scoped: scopeValue comes before the parent names and
    /// scopeColumn after them, so in the CDATA_FIELDS calls 14 is the value, CDATA_SECTIONS the
    /// parent table, ID_CDATA_SEC both the parent key and the foreign key, and KORD_APP the scope
    /// column. Unlike Scoped it hides no column.
    /// </summary>
    private static Section ChildScoped(string key,string caption,string table,string keyColumn,string sequence,int scopeValue,string parentTable,string parentKey,string foreignKey,string scopeColumn,string? nullFilterColumn=null)=>
        new(key,caption,table,[keyColumn],sequence,true,true,true,false,null,null,StandardPopup,scopeColumn,scopeValue,parentTable,parentKey,foreignKey,nullFilterColumn);
    /// <summary>
    /// Builds a single-key section with NullFilterColumn fixed to ID_TEMPLATE and with no hidden or
    /// read-only columns, filter or scope; a null popup becomes StandardPopup. Only the
    /// infrastrutture area uses it, and some of its neighbours there are built with S, so they get
    /// no null filter column.
    /// </summary>
    private static Section Company(string key,string caption,string table,string keyColumn,string? sequence=null,
        bool canInsert=true,bool canDelete=true,bool canUpdate=true,string[]? popup=null,string[]? orderBy=null)=>new(key,caption,table,[keyColumn],sequence,canInsert,canDelete,
            canUpdate,false,null,null,popup??StandardPopup,null,null,null,null,null,"ID_TEMPLATE",null,orderBy);
    /// <summary>
    /// Each Area gives a key, caption, icon name, KordApp number and its ordered sections; the
    /// lookups below take the first match, so order here decides which entry wins. The scope
    /// numbers passed to Scoped and ChildScoped are separate from the area's KordApp: eventi is 16
    /// but its custom-data sections use 14, and infrastrutture uses both 22 and 23. Entries with an
    /// empty table, no key columns and Special true name no table. Keys such as parametri, tag and
    /// dati-sezioni repeat across areas, so a section key identifies a section only together with
    /// its area.
    /// </summary>
    public static readonly IReadOnlyList<Area> Areas=
    [
    new("appman","Applications Manager","preferences",1,[
        new("app-main-window","Finestra principale","",[],null,false,false,false,true,null,null,[]),
        new("app-syrilio","Syrilio Applicazioni","",[],null,false,false,false,true,null,null,[]),
        S("applicazioni","Applicazioni esterne","NGT_APPLICAZIONI","ID_APPLICAZIONE","NGTN_APPLICAZIONI",true,true,true,
          ["KORD_APP","IS_QAPP","IS_QAPPWEB","IS_QMOBILE_LINK"],null,["add","delete","copy"],
          "KORD_APP=0 AND ISNULL(IS_QAPP,'N')='N' AND ISNULL(IS_QAPPWEB,'N')='N' AND ISNULL(IS_QMOBILE_LINK,'N')='N'",["SEQ_APPLICAZIONE","DESCR_APPLICAZIONE"]),
        S("qmobile-url","Qmobile URL","NGT_APPLICAZIONI","ID_APPLICAZIONE","NGTN_APPLICAZIONI",true,true,true,
          ["KORD_APP","IS_QAPP","IS_QAPPWEB","IS_QMOBILE_LINK"],null,["add","delete"],
          "KORD_APP=0 AND ISNULL(IS_QMOBILE_LINK,'N')='Y'",["SEQ_APPLICAZIONE","DESCR_APPLICAZIONE"]),
        S("qapp-classic","QApp Classic","NGT_APPLICAZIONI","ID_APPLICAZIONE","NGTN_APPLICAZIONI",true,true,true,
          ["IS_QAPP","IS_QAPPWEB","IS_QMOBILE_LINK"],null,["add","delete","copy"],
          "ISNULL(IS_QAPP,'N')='Y'",["SEQ_APPLICAZIONE","DESCR_APPLICAZIONE"]),
        S("qapp-web","QApp","NGT_APPLICAZIONI","ID_APPLICAZIONE","NGTN_APPLICAZIONI",true,true,true,
          ["KORD_APP","IS_QAPP","IS_QAPPWEB","IS_QMOBILE_LINK"],null,["delete"],
          "KORD_APP=0 AND ISNULL(IS_QAPPWEB,'N')='Y'",["SEQ_APPLICAZIONE","DESCR_APPLICAZIONE"]),
        S("qapp-stili","Stili dati QApp","NGT_QAPPS_STYLES","ID_QAPP_STYLE",null,true,true,true,null,null,["add","delete"],null,["SEQ","STYLE_ID"]),
        S("qapp-comandi","Comandi QApp","NGT_QAPPS_COMMANDS","ID_QAPP_COMMAND",null,true,true,true,null,null,["add","delete"],null,["SEQUENCE","CAPTION_ITA"]),
        S("reparti","Reparti","NGT_REPARTI","ID_REPARTO","NGTN_ID_REPARTO",true,true,true,null,null,["add","delete"],null,[AppManUsersDepartment]),
        S("utenti","Utenti","NGT_UTENTI","ID_UTENTE","NGTN_UTENTI",true,true,true,["PASSWORD","OLD_PASSWORD"],null,
          ["create-personnel","use-existing-personnel","delete","reset-password","test-connection"],null,["DESCR_UTENTE"])
          with { ProjectedColumns=[AppManUsersDepartment] },
        new("privilegi","Privilegi","NGT_PRIVILEGI",["ID_UTENTE","ID_APPLICAZIONE"],null,false,false,true,false,null,["ID_UTENTE","ID_APPLICAZIONE"],[]),
        new("calendar-utenti","Calendar altri utenti","NGT_DISPOSIZIONI_PRIVILEGI",["ID_UTENTE","ID_ALTRO_UTENTE"],null,false,false,true,false,null,["ID_UTENTE","ID_ALTRO_UTENTE"],[]),
        new("duplicazioni","Duplicazioni","",[],null,false,false,true,true,null,null,[]),
        S("cartelle-menu","Cartelle menu","NGT_MENUFOLDERS","ID_FOLDER",null,true,true,true,null,null,["add","delete"],null,["SEQ","FOLDER_DESCR"]),
        S("elementi-menu","Elementi menu","NGT_MENUITEMS","ID_MENUITEM",null,false,false,true,null,null,[],null,["SEQ","ID_MENUITEM"]),
        new("log-accessi","Log accessi","SW9_ACCESS_LOG",["ID_ACCESS_LOG"],null,false,false,false,false,null,null,[])]),
    new("generali","Opzioni generali","globe",3,[
        S("province","Province","TAB_PROVINCE","ID_PROVINCIA",null,true,true,true,null,null,GeneralPopup,null,["DESCR_PROVINCIA"]),
        S("stati","Stati","TAB_STATI","COD_STATO",null,true,true,true,null,null,GeneralPopup,null,["DESCR_STATO"]),
        S("comuni","Comuni","TAB_COMUNI","ID_COMUNE","TABN_ID_COMUNE",true,true,true,null,null,GeneralPopup,null,["DESCR_COMUNE"]),
        new("parametri-generali","Parametri","",[],null,false,false,true,true,null,null,[]),
        S("stati-promemoria","Stati promemoria","DIS_STATI_PROMEMORIA","ID_STATO_PROMEMORIA","DIS_ID_STATO_PROMEMORIA",true,true,true,null,null,GeneralPopup,null,["SEQUENZA","DESCR_STATO_PROMEMORIA"]),
        S("tipi-promemoria","Tipi promemoria","DIS_TIPI_PROMEMORIA","ID_TIPO_PROMEMORIA","DIS_ID_TIPO_PROMEMORIA",true,true,true,null,null,GeneralPopup,null,["SEQUENZA","DESCR_TIPO_PROMEMORIA"]),
        S("tipi-registrazione","Tipi registrazione","TAB_TIPI_REGISTRAZIONI","ID_TIPO_REG","TABN_ID_TABELLE_VARIE",true,true,true,null,null,GeneralPopup,null,["SEQUENZA","COD_TIPO_REG"]),
        S("gruppi-comunicazioni","Gruppi","DOC_COMM_GROUPS","ID_DOC_COMM_GROUP",null,true,true,true,null,null,GeneralPopup,null,["SEQUENZA","DESCR_GRUPPO"]),
        new("parametri-calendar","Parametri","DIS_PARAMETRI",["LOCK"],null,false,false,true,false,null,["LOCK"],[]),
        S("classi-costo","Classi di costo","STT_CLASSI_COSTO","ID_CLASSE_COSTO","TABN_ID_TABELLE_VARIE",true,true,true,null,null,GeneralPopup,null,["DESCR_CLASSE_COSTO"]),
        S("categorie-merceologiche","Categorie merceologiche","ART_CATEGORIE_MERCE","ID_CATEGORIA_MERCE","TABN_ID_TABELLE_VARIE",true,true,true,null,null,GeneralPopup,null,["DESCR_CATEGORIA_MERCE"]),
        S("unita-misura","Unità di misura","ART_UM","COD_UM",null,true,true,true,null,null,GeneralPopup,null,["COD_UM"]),
        new("addin","Addin","",[],null,false,false,true,true,null,null,[]),
        S("titoli-studio","Titoli di studio","TAB_TITOLI_DI_STUDIO","ID_TITOLO_DI_STUDIO",null,true,true,true,null,null,GeneralPopup,null,["SEQ","DESCR_TITOLO_DI_STUDIO"]),
        S("qmobile","Syrilio Mobile","QMOBILE_PARAMETRI","LOCK",null,false,false,true,null,["LOCK"],[],null,null),
        new("email-azienda","Email aziendale","",[],null,false,false,true,true,null,null,[])]),
    new("documenti","Opzioni documenti","doc",13,[
        S("tipi-documento","Tipi documento","DOC_TIPI_DOCUMENTO","ID_TIPO_DOCUMENTO","DOCN_ID_TABELLE",true,true,true,null,null,null,null,["DESCR_TIPO_DOCUMENTO"]),
        S("tipi-file","Tipi file gestiti","DOC_TIPI_FILE","ID_TIPO_FILE","DOCN_ID_TABELLE",true,true,true,null,null,null,null,["SEQ"]),
        S("ubicazioni","Ubicazioni","DOC_UBICAZIONI","ID_UBICAZIONE","DOCN_ID_TABELLE",true,true,true,null,null,null,null,["DESCR_UBICAZIONE"]),
        new("liste-distribuzione","Liste di distribuzione","DOC_LISTE_DISTRIB_TESTATA",["ID_LISTA_DISTRIB"],"TABN_ID_TABELLE_VARIE",true,true,true,false,
            null,null,StandardPopup,null,null,null,null,null,null,null,null,false,false,["NRO_INTERNI","NRO_ESTERNI"]),
        new("destinatari-interni","Soggetti interni","DOC_LISTE_DISTRIB_RIGHE",["ID_RIGA_LISTA_DISTR"],"TABN_ID_TABELLE_VARIE",true,true,true,false,
            null,null,GeneralPopup,null,null,null,null,null,null,"ID_DIPENDENTE IS NOT NULL",["NRO_COPIE"],
            false,true,["DESTINATARIO","E_MAIL","STATO"]),
        new("destinatari-esterni","Soggetti esterni","DOC_LISTE_DISTRIB_RIGHE",["ID_RIGA_LISTA_DISTR"],"TABN_ID_TABELLE_VARIE",true,true,true,false,
            null,null,GeneralPopup,null,null,null,null,null,null,"ID_CONTO IS NOT NULL",["NRO_COPIE"],
            false,true,["DESTINATARIO","CONTATTO","TIPO_CONTO","E_MAIL"]),
        S("tipi-supporto","Tipi Supporto","DOC_TIPI_SUPPORTO","ID_TIPO_SUPPORTO","DOCN_ID_TIPO_SUPPORTO",true,true,true,null,null,null),
        S("tag","Tag","DOC_TIPI_TAG","ID_TIPO_TAG","DOCN_ID_TABELLE",true,true,true,null,null,null,null,["DESCR_TAG"]),
        new("parametri","Parametri","DOC_PARAMETRI",["ID"],null,false,false,true,false,
            ["PERCORSO_ARCHIVIO","PASSWORD","USE_NT_DOMAIN_SEC","NT_DOMAIN_NAME","NT_DOMAIN_DOC_USER","NT_DOMAIN_DOC_UPWD","LOCK","RIMUOVI_COPIA"],null,[])]),
    new("eventi","Opzioni eventi","event",16,[
        S("classi","Classi","EVA_CLASSI_EVENTO","ID_CLASSE","EVAN_ID_TABELLA",true,true,true,["HIDDEN"],popup:null,
          filterSql:$"ID_CLASSE<>0 AND {HiddenClass.Visible("EVA_CLASSI_EVENTO")}",orderBy:["SEQUENZA","DESCR_CLASSE"]),
        S("ambiti","Ambiti","EVA_AMBITI_EVENTO","ID_AMBITO","EVAN_ID_TABELLA"),
        S("tipologie","Tipologie","EVA_TIPOLOGIE_EVENTO","ID_TIPOLOGIA","EVAN_ID_TABELLA",true,true,true,["DESCR_PREDEFINTA"],
          filterSql:HiddenClass.RowVisible("EVA_TIPOLOGIE_EVENTO"),orderBy:["SEQUENZA","DESCR_TIPOLOGIA"]),
        S("esiti","Esiti","EVA_GRAVITA_EVENTO","ID_GRAVITA","EVAN_ID_TABELLA",true,true,true,null,null,null,null,["SEQUENZA","DESCR_GRAVITA"]),
        new("esiti-classi","Esiti/Classe","EVA_GRAVITA_CLASSI",["ID_CLASSE","ID_GRAVITA"],null,false,false,true,false,null,null,ReadOnlyPopup),
        S("tipi-riga","Tipi riga analisi","EVA_TIPI_RIGA_EVENTO","ID_TIPO_RIGA","EVAN_ID_TABELLA",true,true,true,null,null,null,
          HiddenClass.RowVisible("EVA_TIPI_RIGA_EVENTO")),
        S("tipi-disposizione","Tipi disposizioni","EVA_TIPI_ATTIVITA","ID_TIPO_ATTIVITA","EVAN_ID_TABELLA",true,true,true,null,null,null,
          HiddenClass.RowVisible("EVA_TIPI_ATTIVITA")),
        S("tipi-costo","Tipi costo","EVA_TIPI_COSTO","ID_TIPO_COSTO","EVAN_ID_TABELLA"),
        S("esiti-checklist","Esiti checklist","EVA_RESULTS_TYPE","ID_EVA_RESULTS_TYPE","EVAN_ID_RESULTS_TYPE",orderBy:["SEQUENZA"]),
        new("esiti-checklist-classi","Esiti Checklist/Classe","EVA_RESULTS_TYPE_CLASSI",["ID_CLASSE","ID_EVA_RESULTS_TYPE"],null,false,false,true,false,null,null,ReadOnlyPopup),
        new("ambiti-classi","Ambiti/Classe","EVA_AMBITO_CLASSI",["ID_CLASSE","ID_AMBITO"],null,false,false,true,false,null,null,ReadOnlyPopup),
        new("ruoli-classi","Ruoli per classe","EVA_RUOLI_EVENTO",["ID_CLASSE","ID_UTENTE"],null,false,false,true,false,null,null,ReadOnlyPopup),
        new("ruoli-ambiti","Ruoli per ambito","EVA_RUOLI_AMBITO",["ID_AMBITO","ID_UTENTE"],null,false,false,true,false,null,null,ReadOnlyPopup),
        S("contatori","Contatori","EVA_COUNTERS","ID_COUNTER",null,false,false,true,null,null,[],HiddenClass.RowVisible("EVA_COUNTERS")),
        new("parametri","Parametri","EVA_PARAMETRI",["LOCK"],null,false,false,true,false,null,null,[]),
        S("stati-pubblici","Stati pubblici","EVA_PUBLIC_STATUSES","ID_EVA_PUBLIC_STATUS"),
        new("stati-pubblici-classi","Stati pubblici/Classe","EVA_PUBLIC_STATUS_CLASSES",["ID_CLASSE","ID_EVA_PUBLIC_STATUS"],null,false,false,true,false,null,null,ReadOnlyPopup),
        Scoped("dati-sezioni","Dati personalizzati - sezioni","CDATA_SECTIONS","ID_CDATA_SEC","TABN_ID_COMMON_CD_SEC","KORD_APP",14),
        ChildScoped("dati-campi","Dati personalizzati - campi","CDATA_FIELDS","ID_CDATA_FLD","TABN_ID_COMMON_CD_FLD",14,"CDATA_SECTIONS","ID_CDATA_SEC","ID_CDATA_SEC","KORD_APP"),
        Scoped("riferimenti","Tipi riferimento","EVA_REFERENCE_TYPES","ID_EVA_REFERENCE_TYPES","EVAN_ID_REF_TYP","MODULE_KORD_ID",14),
        ChildScoped("riferimenti-campi","Dati personalizzati riferimenti","EVA_REFERENCE_CDATA","ID_EVA_REF_CDATA","EVAN_ID_REF_CDATA",14,"EVA_REFERENCE_TYPES","ID_EVA_REFERENCE_TYPES","ID_EVA_REFERENCE_TYPES","MODULE_KORD_ID")]),
    new("progetti","Opzioni progetti","checklist",39,[
        S("tipi-progetto","Tipi progetto","PRG_TIPI_PROGETTO","ID_TIPO_PROGETTO","PRGN_ID_TABELLE",true,true,true,null,null,null,null,["SEQUENZA","DESCR_TIPO_PROGETTO"]),
        S("priorita","Tipi priorità","PRG_TIPI_PRIORITA","ID_TIPO_PRIORITA","PRGN_ID_TABELLE",true,true,true,null,null,null,null,["SEQUENZA","DESCR_PRIORITA"]),
        S("requisiti","Tipi requisiti","PRG_TIPI_REQUISITI","ID_TIPO_REQUISITO","PRGN_ID_TABELLE",true,true,true,null,null,null,null,["SEQUENZA","DESCR_TIPO_REQUISITO"]),
        S("interfacce","Tipi interfaccia","PRG_TIPI_INTERF","ID_TIPO_INTERF","PRGN_ID_TABELLE",true,true,true,null,null,null,null,["SEQUENZA","DESCR_TIPO_INTERF"]),
        S("fasi","Tipi fase","PRG_TIPI_FASE","ID_TIPO_FASE","PRGN_ID_TABELLE",true,true,true,null,null,null,null,["SEQUENZA","DESCR_TIPO_FASE"]),
        S("attivita","Tipi attività","PRG_TIPI_ATTIVITA","ID_TIPO_ATTIVITA","PRGN_ID_TABELLE",true,true,true,null,null,null,null,["SEQUENZA","DESCR_TIPO_ATTIVITA"]),
        S("esiti","Tipi esito","PRG_TIPI_ESITO","ID_TIPO_ESITO","PRGN_ID_TABELLE",true,true,true,null,null,null,null,["SEQUENZA","DESCR_TIPO_ESITO"]),
        S("costi","Tipi costo","PRG_TIPI_COSTO","ID_TIPO_COSTO","PRGN_ID_TABELLE",true,true,true,null,null,null,null,["SEQUENZA","DESCR_TIPO_COSTO"]),
        S("ricavi","Tipi ricavo","PRG_TIPI_RICAVO","ID_TIPO_RICAVO","PRGN_ID_TABELLE",true,true,true,null,null,null,null,["SEQUENZA","DESCR_TIPO_RICAVO"]),
        Scoped("dati-sezioni","Dati personalizzati - sezioni","CDATA_SECTIONS","ID_CDATA_SEC","TABN_ID_COMMON_CD_SEC","KORD_APP",38),
        ChildScoped("dati-campi","Dati personalizzati - campi","CDATA_FIELDS","ID_CDATA_FLD","TABN_ID_COMMON_CD_FLD",38,"CDATA_SECTIONS","ID_CDATA_SEC","ID_CDATA_SEC","KORD_APP"),
        Scoped("riferimenti","Tipi riferimento","EVA_REFERENCE_TYPES","ID_EVA_REFERENCE_TYPES","EVAN_ID_REF_TYP","MODULE_KORD_ID",38),
        ChildScoped("riferimenti-campi","Dati personalizzati riferimenti","EVA_REFERENCE_CDATA","ID_EVA_REF_CDATA","EVAN_ID_REF_CDATA",38,"EVA_REFERENCE_TYPES","ID_EVA_REFERENCE_TYPES","ID_EVA_REFERENCE_TYPES","MODULE_KORD_ID"),
        new("parametri","Parametri","",[],null,false,false,true,true,null,null,[])]),
    new("personale","Opzioni personale","user",62,[
        S("tag","Tag","PER_TIPI_CARATT","ID_TIPO_CARATT","GCFN_ID_TABELLE",true,true,true,null,null,null,null,["DESCR_CARATT"]),
        S("contratti","Contratti","PER_QUALIFICHE","ID_QUALIFICA","PERN_ID_TABELLE",true,true,true,null,null,null,null,["DESCR_QUALIFICA"]),
        S("rapporti","Tipi rapporto","PER_TIPI_RAPPORTO","ID_TIPO_RAPPORTO","PERN_ID_TABELLE",true,true,true,null,null,null,null,["DESCR_TIPO_RAPPORTO"]),
        S("anagrafica","Tipi anagrafica","PER_TIPI_ANAGR","ID_TIPO_ANAGR","PERN_ID_TABELLE",true,true,true,null,null,null,null,["DESCR_TIPO_ANAGR"]),
        new("ruoli","Ruoli","PER_TIPI_RUOLI",["ID_TIPO_ANAGR","ID_UTENTE"],null,false,false,true,false,null,null,ReadOnlyPopup),
        Scoped("dati-sezioni","Dati personalizzati - sezioni","CDATA_SECTIONS","ID_CDATA_SEC","TABN_ID_COMMON_CD_SEC","KORD_APP",7),
        ChildScoped("dati-campi","Dati personalizzati - campi","CDATA_FIELDS","ID_CDATA_FLD","TABN_ID_COMMON_CD_FLD",7,"CDATA_SECTIONS","ID_CDATA_SEC","ID_CDATA_SEC","KORD_APP"),
        Scoped("riferimenti","Tipi riferimento","EVA_REFERENCE_TYPES","ID_EVA_REFERENCE_TYPES","EVAN_ID_REF_TYP","MODULE_KORD_ID",7),
        ChildScoped("riferimenti-campi","Dati personalizzati riferimenti","EVA_REFERENCE_CDATA","ID_EVA_REF_CDATA","EVAN_ID_REF_CDATA",7,"EVA_REFERENCE_TYPES","ID_EVA_REFERENCE_TYPES","ID_EVA_REFERENCE_TYPES","MODULE_KORD_ID")]),
    new("clifor","Opzioni clienti e fornitori","card",63,[
        S("tipo-conto","Tipo conto","GCF_TIPI_CONTO","ID_TIPI_CLIFOR","GCFN_TIPI_CONTO",true,true,true,null,null,null,null,null),
        S("tag","Tag","GCF_TIPI_CARATT","ID_TIPO_CARATT","GCFN_ID_TABELLE",true,true,true,null,null,null,null,["DESCR_CARATT"]),
        S("indirizzi","Tipi indirizzo","GCF_TIPI_INDIRIZZO","ID_TIPO_INDIRIZZO","GCFN_ID_TIPO_IND",true,true,true,null,null,null,null,["SEQUENZA"]),
        new("ruoli","Ruoli","GCF_TIPI_RUOLI",["ID_TIPI_CLIFOR","ID_UTENTE"],null,false,false,true,false,null,null,[]),
        Scoped("dati-sezioni","Dati personalizzati - sezioni","CDATA_SECTIONS","ID_CDATA_SEC","TABN_ID_COMMON_CD_SEC","KORD_APP",5),
        ChildScoped("dati-campi","Dati personalizzati - campi","CDATA_FIELDS","ID_CDATA_FLD","TABN_ID_COMMON_CD_FLD",5,"CDATA_SECTIONS","ID_CDATA_SEC","ID_CDATA_SEC","KORD_APP"),
        Scoped("riferimenti","Tipi riferimento","EVA_REFERENCE_TYPES","ID_EVA_REFERENCE_TYPES","EVAN_ID_REF_TYP","MODULE_KORD_ID",5),
        ChildScoped("riferimenti-campi","Dati personalizzati riferimenti","EVA_REFERENCE_CDATA","ID_EVA_REF_CDATA","EVAN_ID_REF_CDATA",5,"EVA_REFERENCE_TYPES","ID_EVA_REFERENCE_TYPES","ID_EVA_REFERENCE_TYPES","MODULE_KORD_ID")]),
    new("funzioni","Opzioni funzioni","group",64,[
        S("attributi","Attributi","MSQ_TIPI_ATTRIBUTO","ID_TIPO_ATTRIBUTO","TABN_ID_TABELLE_VARIE",true,true,true,null,null,null,null,["SEQ"]),
        Scoped("dati-sezioni","Dati personalizzati - sezioni","CDATA_SECTIONS","ID_CDATA_SEC","TABN_ID_COMMON_CD_SEC","KORD_APP",6),
        ChildScoped("dati-campi","Dati personalizzati - campi","CDATA_FIELDS","ID_CDATA_FLD","TABN_ID_COMMON_CD_FLD",6,"CDATA_SECTIONS","ID_CDATA_SEC","ID_CDATA_SEC","KORD_APP"),
        Scoped("riferimenti","Tipi riferimento","EVA_REFERENCE_TYPES","ID_EVA_REFERENCE_TYPES","EVAN_ID_REF_TYP","MODULE_KORD_ID",6),
        ChildScoped("riferimenti-campi","Dati personalizzati riferimenti","EVA_REFERENCE_CDATA","ID_EVA_REF_CDATA","EVAN_ID_REF_CDATA",6,"EVA_REFERENCE_TYPES","ID_EVA_REFERENCE_TYPES","ID_EVA_REFERENCE_TYPES","MODULE_KORD_ID")]),
    new("articoli","Opzioni articoli","box",65,[
        S("tipi","Tipi articolo","ART_TIPI_ARTICOLO","ID_TIPO_ARTICOLO","TABN_ID_TABELLE_VARIE",true,true,true,null,null,null,null,["DESCR_TIPO_ARTICOLO"]),
        S("categorie-merceologiche","Categorie merceologiche","ART_CATEGORIE_MERCE","ID_CATEGORIA_MERCE","TABN_ID_TABELLE_VARIE",true,true,true,null,null,GeneralPopup,null,["DESCR_CATEGORIA_MERCE"]),
        S("unita-misura","Unità di misura","ART_UM","COD_UM",null,true,true,true,null,null,GeneralPopup,null,["COD_UM"]),
        S("marche","Marche","ART_MARCHE","ID_MARCHE","TABN_ID_TABELLE_VARIE",true,true,true,null,null,null,null,["SEQUENZA","DESCRIZIONE"]),
        S("famiglie","Famiglie","ART_FAMIGLIE","ID_FAMIGLIE","TABN_ID_TABELLE_VARIE",true,true,true,null,null,null,null,["SEQUENZA","DESCRIZIONE"]),
        Scoped("dati-sezioni","Dati personalizzati - sezioni","CDATA_SECTIONS","ID_CDATA_SEC","TABN_ID_COMMON_CD_SEC","KORD_APP",4),
        ChildScoped("dati-campi","Dati personalizzati - campi","CDATA_FIELDS","ID_CDATA_FLD","TABN_ID_COMMON_CD_FLD",4,"CDATA_SECTIONS","ID_CDATA_SEC","ID_CDATA_SEC","KORD_APP"),
        Scoped("riferimenti","Tipi riferimento","EVA_REFERENCE_TYPES","ID_EVA_REFERENCE_TYPES","EVAN_ID_REF_TYP","MODULE_KORD_ID",4),
        ChildScoped("riferimenti-campi","Dati personalizzati riferimenti","EVA_REFERENCE_CDATA","ID_EVA_REF_CDATA","EVAN_ID_REF_CDATA",4,"EVA_REFERENCE_TYPES","ID_EVA_REFERENCE_TYPES","ID_EVA_REFERENCE_TYPES","MODULE_KORD_ID")]),
    new("infrastrutture","Opzioni infrastrutture e strumenti","toolbox",66,[
        Company("cespiti","Tipi","CES_TIPI_CESPITE","ID_TIPI_INFRSTR","CESN_TIPI_CESPITE"),
        Company("ubicazioni","Ubicazioni","CES_TAB_UBICAZIONI","ID_UBICAZIONE","CESN_ID_TABELLE",orderBy:["SEQUENZA"]),S("utilizzi","Tipo utilizzo strumenti","CES_TAB_USO_STRUMENTI","ID_USO_STRUMENTO","CESN_ID_TABELLE",true,true,true,null,null,null,null,null),
        Company("interventi","Tipi intervento","MAN_TIPI_OPERAZIONI","ID_TIPO_OPERAZIONE","CESN_ID_TABELLE"),
        Company("tempi","Tempi attuazione","MAN_TIPI_ATTUAZIONE_OP","ID_TIPO_ATTUAZIONE","CESN_ID_TABELLE"),
        Company("esiti","Tipi esito","MAN_TIPI_ESITO_OP","ID_TIPO_ESITO","CESN_ID_TABELLE"),S("unita-misura","Unità di misura (Programma)","MAN_UM","COD_UM",null,true,true,true),S("costi","Tipi costo","MAN_TIPI_COSTO","ID_MAN_TIPO_COSTO","MANN_ID_TIPO_COSTO"),
        Company("checklist","Esiti checklist","MAN_RESULTS_TYPE","ID_MAN_RESULTS_TYPE","MANN_ID_RESULTS_TYPE"),
        new("checklist-cespiti","Esiti Checklist/Tipi","MAN_RESULTS_TYPE_CESTYPE",["ID_TIPI_INFRSTR","ID_MAN_RESULTS_TYPE"],null,false,false,true,false,null,null,ReadOnlyPopup),
        Scoped("dati-sezioni","Dati personalizzati - sezioni","CDATA_SECTIONS","ID_CDATA_SEC","TABN_ID_COMMON_CD_SEC","KORD_APP",22,"ID_TEMPLATE"),
        ChildScoped("dati-campi","Dati personalizzati - campi","CDATA_FIELDS","ID_CDATA_FLD","TABN_ID_COMMON_CD_FLD",22,"CDATA_SECTIONS","ID_CDATA_SEC","ID_CDATA_SEC","KORD_APP","ID_TEMPLATE"),
        Scoped("riferimenti","Tipi riferimento","EVA_REFERENCE_TYPES","ID_EVA_REFERENCE_TYPES","EVAN_ID_REF_TYP","MODULE_KORD_ID",22,"ID_TEMPLATE"),
        ChildScoped("riferimenti-campi","Dati personalizzati riferimenti","EVA_REFERENCE_CDATA","ID_EVA_REF_CDATA","EVAN_ID_REF_CDATA",22,"EVA_REFERENCE_TYPES","ID_EVA_REFERENCE_TYPES","ID_EVA_REFERENCE_TYPES","MODULE_KORD_ID","ID_TEMPLATE"),
        Scoped("riferimenti-interventi","Tipi Riferimenti Int.","EVA_REFERENCE_TYPES","ID_EVA_REFERENCE_TYPES","EVAN_ID_REF_TYP","MODULE_KORD_ID",23,"ID_TEMPLATE"),
        ChildScoped("riferimenti-interventi-campi","Dati personalizzati riferimenti interventi","EVA_REFERENCE_CDATA","ID_EVA_REF_CDATA","EVAN_ID_REF_CDATA",23,"EVA_REFERENCE_TYPES","ID_EVA_REFERENCE_TYPES","ID_EVA_REFERENCE_TYPES","MODULE_KORD_ID","ID_TEMPLATE"),
        Scoped("dati-interventi-sezioni","Dati Personalizzati int. - sezioni","CDATA_SECTIONS","ID_CDATA_SEC","TABN_ID_COMMON_CD_SEC","KORD_APP",23,"ID_TEMPLATE"),
        ChildScoped("dati-interventi-campi","Dati Personalizzati int. - campi","CDATA_FIELDS","ID_CDATA_FLD","TABN_ID_COMMON_CD_FLD",23,"CDATA_SECTIONS","ID_CDATA_SEC","ID_CDATA_SEC","KORD_APP","ID_TEMPLATE"),
        new("parametri","Parametri","CES_PARAMETRI",["ALLOW_INSERT_FATHER"],null,false,false,true,false,null,null,ReadOnlyPopup)]),
    new("privati","Opzioni privati","runner",67,[
        S("anagrafica","Tipi anagrafica","CIT_TIPI_ANAGR","ID_TIPO_ANAGR","CITT_ID_ANAGR",true,true,true,null,null,null,null,["DESCR_TIPO_ANAGR"]),
        S("tag","Tag","CIT_TIPI_CARATT","ID_TIPO_CARATT","CITT_ID_TIPI_CARATT",true,true,true,null,null,null,null,["DESCR_CARATT"]),
        Scoped("dati-sezioni","Dati personalizzati - sezioni","CDATA_SECTIONS","ID_CDATA_SEC","TABN_ID_COMMON_CD_SEC","KORD_APP",46),
        ChildScoped("dati-campi","Dati personalizzati - campi","CDATA_FIELDS","ID_CDATA_FLD","TABN_ID_COMMON_CD_FLD",46,"CDATA_SECTIONS","ID_CDATA_SEC","ID_CDATA_SEC","KORD_APP")])];
    /// <summary>
    /// Linear search over Areas that ignores case, so Eventi finds eventi. An unknown, empty or
    /// null key matches nothing and throws KeyNotFoundException instead of returning null.
    /// </summary>
    public static Area ResolveArea(string key)=>Areas.FirstOrDefault(a=>string.Equals(a.Key,key,StringComparison.OrdinalIgnoreCase))??
        throw new KeyNotFoundException("Area opzioni non valida");
    /// <summary>
    /// The same case-insensitive search, limited to one area. The area has to be resolved first
    /// because keys like parametri or dati-sezioni occur in several areas and point to different
    /// tables or scope values. No match throws KeyNotFoundException; if an area held two equal
    /// keys, the earlier one would be returned.
    /// </summary>
    public static Section ResolveSection(Area area,string key)=>area.Sections.FirstOrDefault(s=>
        string.Equals(s.Key,key,StringComparison.OrdinalIgnoreCase))??throw new KeyNotFoundException("Sezione opzioni non valida");
    /// <summary>
    /// Given a CDATA_SECTIONS section, scans every area in catalog order for the first CDATA_FIELDS
    /// section with the same ScopeValue. For the eventi dati-sezioni (ScopeValue 14) it returns the
    /// eventi dati-campi, and for the infrastrutture section scoped 23 it returns
    /// dati-interventi-campi. Any other table gives null, as does a CDATA_SECTIONS section whose
    /// ScopeValue has no CDATA_FIELDS counterpart, including a null ScopeValue, since every fields
    /// entry here carries a number. The scan spans all areas, so if two fields sections shared a
    /// scope value the earlier one would be returned.
    /// </summary>
    public static Section? CustomDataFieldsFor(Section sections)=>string.Equals(sections.Table,"CDATA_SECTIONS",StringComparison.OrdinalIgnoreCase)?
        Areas.SelectMany(area=>area.Sections).FirstOrDefault(s=>string.Equals(s.Table,"CDATA_FIELDS",StringComparison.OrdinalIgnoreCase)&&s.ScopeValue==sections.ScopeValue):null;
    /// <summary>
    /// True for exactly the four tables edited by the Scoped and ChildScoped entries. The pattern
    /// compares exact, case-sensitive strings, unlike the case-insensitive lookups above, so the
    /// same table name written in a different case returns false.
    /// </summary>
    public static bool UsesReservedInsertKey(Section section)=>section.Table is "EVA_REFERENCE_TYPES" or "EVA_REFERENCE_CDATA" or "CDATA_SECTIONS" or "CDATA_FIELDS";
    /// <summary>
    /// The classes filter without the HiddenClass.Visible clause that the classi entry appends; it
    /// still excludes the row with ID_CLASSE 0.
    /// </summary>
    private const string EventClassesFilter = "ID_CLASSE<>0";

    /// <summary>
    /// For the event classes section, returns a copy with HiddenColumns set to null and FilterSql
    /// reduced to ID_CLASSE&lt;&gt;0. The HIDDEN column is therefore no longer hidden and the
    /// HiddenClass.Visible clause is dropped. The with expression carries over the key columns,
    /// ordering, popup and permissions unchanged. Any other section is returned as the same
    /// instance, not a copy.
    /// </summary>
    public static Section WithHiddenClasses(Section section) =>
        IsEventClasses(section) ? section with { HiddenColumns = null, FilterSql = EventClassesFilter } : section;

    /// <summary>
    /// Matches on both key and table: the key check is case-sensitive while the table check ignores
    /// case, so a key written Classi is not recognised. Only the eventi classi entry satisfies both
    /// tests; a section keyed classi on another table would not match.
    /// </summary>
    private static bool IsEventClasses(Section section) =>
        section.Key == "classi" && string.Equals(section.Table, "EVA_CLASSI_EVENTO", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// KordApp is one number per area, and Sections is the ordered list that ResolveSection
    /// searches and CustomDataFieldsFor scans.
    /// </summary>
    public sealed record Area(string Key,string Caption,string Icon,int KordApp,IReadOnlyList<Section> Sections);
    /// <summary>
    /// Positional record whose parameter order the factories and the full new(...) entries depend
    /// on, so inserting a parameter in the middle would shift every positional argument in the
    /// catalog. Every section here with more than one key column is built with insert and delete
    /// turned off. As a record it supports the with copies made by WithHiddenClasses and the Utenti
    /// entry, and its generated equality compares the array members by reference, not by content.
    /// </summary>
    public sealed record Section(string Key,string Caption,string Table,string[] KeyColumns,string? Sequence=null,
        bool CanInsert=true,bool CanDelete=true,bool CanUpdate=true,bool Special=false,
        string[]? HiddenColumns=null,string[]? ReadOnlyColumns=null,string[]? PopupActions=null,
        string? ScopeColumn=null,int? ScopeValue=null,string? ScopeParentTable=null,
        string? ScopeParentKey=null,string? ScopeForeignKey=null,string? NullFilterColumn=null,
        string? FilterSql=null,string[]? OrderBy=null,bool Optional=false,bool OrderDescending=false,
        string[]? ProjectedColumns=null);
}
