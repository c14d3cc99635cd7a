/*
 * Maps an integer owner code to the OpenGate and HiddenClassCheck values to apply; any code not
 * matched by these constants gets AlwaysAllow and None.
 */
namespace Syrilio.Collegamenti;

public static class CollegamentiOpenPolicy
{
    private const int CliforKord = 5;
    private const int EventiKord = 14;
    private const int ModelliKord = 15;
    private const int CespitiKord = 22;
    private const int ProgettiKord = 38;

    public static OpenGate GateFor(int ownerKord) => ownerKord switch
    {
        CliforKord => OpenGate.CliforRole,
        EventiKord or CespitiKord or ProgettiKord => OpenGate.CanOpenItem,
        _ => OpenGate.AlwaysAllow,
    };

    /// <summary>
    /// Code 14 is matched in both methods, while 15 is matched only here, so it gets a check but
    /// AlwaysAllow.
    /// </summary>
    public static HiddenClassCheck HiddenCheckFor(int ownerKord) => ownerKord switch
    {
        EventiKord => HiddenClassCheck.Evento,
        ModelliKord => HiddenClassCheck.Modello,
        _ => HiddenClassCheck.None,
    };
}
