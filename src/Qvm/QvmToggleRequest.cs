namespace Syrilio.Qvm;

/// <summary>Body della richiesta di cambio stato per un'area QVM.</summary>
public sealed record QvmToggleRequest(bool Enabled);
