using Syrilio.Evento.Creation;

namespace Syrilio.Evento;

/// <summary>Stato iniziale wizard.</summary>
public sealed record WizardConfig(
    int ModelloId,
    UrlTokenConfig Config,
    string DescrClasse,
    string DefaultTitolo,
    string DescrModello,
    bool HasTitolo,
    bool HasTipologia,
    bool HasAmbito,
    string DescrAmbito,
    string DescrTipologia,
    string Responsabile,
    bool IsWorkflow,
    string Instructions);
