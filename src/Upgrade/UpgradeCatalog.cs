/*
 * Lists the table and column pairs whose RTF text is upgraded to HTML. Each pair is an
 * UpgradeCategory record that RtfUpgradeRepository uses to build its SQL. Table, Pk, SourceCol and
 * DestCol are spliced into SQL text as identifiers, so each must be a real column or table name.
 * Label only names the category.
 */
namespace Syrilio.Upgrade;

/// <summary>
/// NullSourceAfter makes WriteHtml clear SourceCol when it stores the HTML. With Singleton set, Pk
/// never reaches the SQL: fetches select a constant 0 and the update matches by predicate alone.
/// </summary>
public sealed record UpgradeCategory(
    string Label,
    string Table,
    string Pk,
    string SourceCol,
    string DestCol,
    bool NullSourceAfter = false,
    bool Singleton = false    // the company signature row has no primary key
);

public static class UpgradeCatalog
{
    public const string DiagramLabel = "Diagrammi Modello Evento";

    /// <summary>
    /// A table can appear more than once, such as EVA_TEMPL_TESTATA and DIS_PARAMETRI_UTENTE. Each
    /// entry is its own source/destination pair and is converted separately. Clearing the source
    /// applies only to the entries that set NullSourceAfter.
    /// </summary>
    public static readonly IReadOnlyList<UpgradeCategory> RtfCategories =
    [
        new("Clifor Notes",                  "GCF_ANAGRAFICA",       "ID_CONTO",           "NOTE",         "NOTE_HTML", NullSourceAfter: true),
        new("Personale Notes",               "PER_ANAGRAFICA",       "ID_DIPENDENTE",     "NOTE",         "NOTE_HTML", NullSourceAfter: true),
        new("Eventi description",            "EVA_TESTATA_EVENTO",   "ID_EVENTO",          "DESCR_EVENTO", "DESCR_EVENTO_HTML"),
        new("Modelli Evento descriptions",    "EVA_TEMPL_TESTATA",    "ID_TEMPLATE_EVENTO", "DESCR_EVENTO", "DESCR_EVENTO_HTML"),
        new("Modelli Evento instructions",    "EVA_TEMPL_TESTATA",    "ID_TEMPLATE_EVENTO", "INSTRUCTIONS",  "INSTRUCTIONS_HTML"),
        new("Articoli Notes",                "ART_ANAGRAFICA",       "ID_ARTICOLO",       "NOTE",         "NOTE_HTML", NullSourceAfter: true),
        new("Progetti Notes",                "PRG_PROGETTI",         "ID_PROGETTO",       "NOTE",         "NOTE_HTML", NullSourceAfter: true),
        new("Calendario Note",               "DIS_PARAMETRI_UTENTE", "ID_UTENTE",         "NOTE",         "NOTE_HTML", NullSourceAfter: true),
        new("Messaggi Testo",                "MSG_MESSAGGI",         "ID_MESSAGGIO",          "TESTO",        "TESTO_HTML"),
        new("Altre Anagrafiche Notes",        "CES_ANAGRAFICA",       "ID_CESPITE",        "NOTE",         "NOTE_HTML"),
        new("Privati Notes",                 "CIT_ANAGRAFICA",       "ID_CITTADINI",      "NOTE",         "NOTE_HTML"),
        new("Interventi descriptions",       "MAN_TESTATA_OPERAZIONI", "ID_TESTATA_OP",   "DESCR_OPERAZIONE", "DESCR_OPERAZIONE_HTML"),
        new("Personal email signatures",     "DIS_PARAMETRI_UTENTE", "ID_UTENTE",         "USER_SIGNATURE", "USER_SIGNATURE_HTML"),
        new("Company email signature",       "TAB_PARAMETRI_1",      "Singleton",         "FIRMA_EMAIL",   "FIRMA_EMAIL_HTML", Singleton: true),
    ];
}
