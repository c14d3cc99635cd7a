using System.Globalization;
using Syrilio.Common;

namespace Syrilio.Documenti.Estratti;

/// <summary>
/// SQL dei due estratti documenti. La canonica è web_documenti.php:
/// - listaEstratti(): documenti revisionati in web (DOC_REVISIONI);
/// - listaAltriEstratti(): allegati (DOC_ALTRI_FILE) dei moduli selezionati,
///   con origine derivata da un LEFT JOIN alla tabella del modulo (allegati di record
///   cancellati restano visibili, come in PHP).
/// Filtrati per ID_UTENTE_ESTR e i soli estratti web. Gli allegati degli eventi seguono
/// la visibilità dell'evento.
/// </summary>
public static class EstrattiSql
{
    /// <summary>Chiave del modulo con quell'origine (null se sconosciuta).</summary>
    public static string? ModuleKey(int origine) =>
        DocumentiModules.ByKey.FirstOrDefault(kv => kv.Value.Origine == origine).Key;

    /// <summary>
    /// Rendered with the invariant culture so the number is written without group separators and
    /// can be embedded in the SQL text.
    /// </summary>
    private static string Origine(Owner o) =>
        o.Module.Origine.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Only web extractions ('web', 'web-dl') of the given user, oldest first; the inner joins drop
    /// revisions whose document or folder is gone.
    /// </summary>
    public static readonly string Archivio = @"
        SELECT DR.ID_REVISIONE AS Id, DD.ID_DOCUMENTO AS IdDocumento, DD.ID_CARTELLA AS IdCartella,
               DD.COD_DOCUMENTO AS Codice, DD.DESCR_DOCUMENTO AS Descrizione, DC.DESCR_CARTELLA AS Cartella,
               DR.NRO_REVISIONE AS NroRevisione, DR.ESTENSIONE_FILE AS Estensione, DR.ID_DOC_FILE AS IdDocFile,
               DR.DATA_ESTRAZIONE AS DataEstrazione, DR.COMPUTER_NAME AS ComputerName
        FROM DOC_REVISIONI DR
          INNER JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO = DR.ID_DOCUMENTO
          INNER JOIN DOC_CARTELLE DC ON DC.ID_CARTELLA = DD.ID_CARTELLA
        WHERE DR.ID_UTENTE_ESTR = @userId AND DR.COMPUTER_NAME IN ('web','web-dl')
        ORDER BY DR.DATA_ESTRAZIONE, DD.COD_DOCUMENTO, DD.DESCR_DOCUMENTO";

    // Un record per modulo: origine del file = id_origine + tabella del modulo.
    // È anche l'elenco dei moduli esposto da Modules.
    private sealed record Owner(DocumentiModuleConfig Module, string Table, string On, string Caption);
    /// <summary>
    /// Order sets the order of the WHEN branches and LEFT JOINs in Allegati; each module's origin
    /// must be distinct, or the first matching branch wins.
    /// </summary>
    private static readonly Owner[] Owners =
    [
        new(DocumentiModules.Clifor, "GCF_ANAGRAFICA GA", "GA.ID_CONTO = F.ID_CONTO",
            RecordCaptionSql.Clifor("GA")),
        new(DocumentiModules.Personale, "PER_ANAGRAFICA PA", "PA.ID_DIPENDENTE = F.ID_DIPENDENTE",
            RecordCaptionSql.Personale("PA")),
        new(DocumentiModules.Privati, "CIT_ANAGRAFICA CI", "CI.ID_CITTADINI = F.ID_CITTADINI",
            RecordCaptionSql.Privato("CI")),
        new(DocumentiModules.Funzioni, "MSQ_FUNZIONI MF", "MF.ID_FUNZIONE = F.ID_FUNZIONE",
            RecordCaptionSql.Funzione("MF")),
        new(DocumentiModules.Eventi, "EVA_TESTATA_EVENTO ETE",
            "ETE.ID_EVENTO = F.ID_EVENTO LEFT JOIN EVA_CLASSI_EVENTO EC ON EC.ID_CLASSE = ETE.ID_CLASSE",
            RecordCaptionSql.Evento("ETE", "EC")),
        new(DocumentiModules.Articoli, "ART_ANAGRAFICA AA", "AA.ID_ARTICOLO = F.ID_ARTICOLO",
            RecordCaptionSql.Articolo("AA")),
        new(DocumentiModules.Progetti, "PRG_PROGETTI PP", "PP.ID_PROGETTO = F.ID_PROGETTO",
            RecordCaptionSql.Progetto("PP")),
        new(DocumentiModules.AltreAnagrafiche, "CES_ANAGRAFICA CA", "CA.ID_CESPITE = F.ID_CESPITE",
            RecordCaptionSql.AltraAnagrafica("CA")),
        new(DocumentiModules.Interventi, "MAN_TESTATA_OPERAZIONI MTO",
            "MTO.ID_TESTATA_OP = F.ID_TESTATA_OP LEFT JOIN CES_ANAGRAFICA MCA ON MCA.ID_CESPITE = MTO.ID_CESPITE",
            RecordCaptionSql.Intervento("MCA", "MTO")),
    ];

    /// <summary>
    /// Taken from Owners, so a module shows here only if its attachments can also be resolved in
    /// Allegati.
    /// </summary>
    public static IReadOnlyList<DocumentiModuleConfig> Modules { get; } =
        Owners.Select(o => o.Module).ToArray();

    public static readonly string Allegati = $@"
        SELECT F.ID_FILE AS Id, F.ID_ORIGINE AS KordApp,
               CASE F.ID_ORIGINE {string.Join(" ", Owners.Select(o => $"WHEN {Origine(o)} THEN F.{o.Module.FkColumn}"))} END AS RecordId,
               CASE F.ID_ORIGINE {string.Join(" ", Owners.Select(o => $"WHEN {Origine(o)} THEN {o.Caption}"))} END AS RecordLabel,
               F.DESCRIZIONE AS Descrizione, F.ESTENSIONE_FILE AS Estensione,
               F.DATA_ESTRAZIONE AS DataEstrazione, F.COMPUTER_NAME AS ComputerName
        FROM DOC_ALTRI_FILE F
          {string.Join("\n          ", Owners.Select(o => $"LEFT JOIN {o.Table} ON F.ID_ORIGINE = {Origine(o)} AND {o.On}"))}
        WHERE F.ID_UTENTE_ESTR = @userId AND F.COMPUTER_NAME IN ('web','web-oo')
          AND F.ID_ORIGINE IN @origini
          AND (F.ID_ORIGINE <> {Origine(Owners.Single(o => o.Module == DocumentiModules.Eventi))}
               OR EXISTS (SELECT 1 FROM EVA_TESTATA_EVENTO HE WHERE HE.ID_EVENTO = F.ID_EVENTO AND {Evento.Domain.HiddenClass.RowVisible("HE")}))
        ORDER BY F.DATA_ESTRAZIONE, F.DESCRIZIONE";
}
