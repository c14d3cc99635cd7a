/*
 * Enums naming the hidden-class check and the gate that decides whether an item may be opened.
 */
namespace Syrilio.Collegamenti;

public enum HiddenClassCheck
{
    None,
    Evento,
    Modello,
}

public enum OpenGate
{
    AlwaysAllow,
    CliforRole,
    CanOpenItem,
}
