namespace Syrilio.Messaggi;

/// <summary>Modulo compatibile da allegare a un messaggio.</summary>
public sealed record MessaggioLinkModule(int KordApp, string Descr);

/// <summary>Item compatibile di un modulo da allegare al messaggio.</summary>
public sealed record MessaggioLinkItem(int Id, string Descr);
