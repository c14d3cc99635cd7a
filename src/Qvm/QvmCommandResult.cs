namespace Syrilio.Qvm;

/// <summary>
/// Answer of the QVM to one command: Ok as the QVM reports it and the message it sends back
/// ("errormessage" when it failed, else "response" or "message").
/// </summary>
public sealed record QvmCommandResult(bool Ok, string Message);
