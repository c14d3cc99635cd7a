/*
 * Settings for parsing imported file names: the default type, where the description starts, and
 * 1-based inclusive position ranges for the code and the revision.
 */
namespace Syrilio.Documenti.Import;

public sealed record DocImportOptions(
    int IdTipoDefault,
    bool UsaTipiDaEstensione = false,
    int IniziaDescrizioneAlCarattere = 1,
    bool CreaCodice = false,
    int LunghezzaCodice = 0,
    bool ImportaRevisione = false,
    int InizioRevisione = 1,
    int FineRevisione = 1,
    bool ImportaCodice = false,
    int InizioCodice = 1,
    int FineCodice = 1
);
