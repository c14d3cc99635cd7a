namespace Syrilio.Evento;

/// <summary>Body of a response that carries only the id of the record just written.</summary>
public sealed record IdResult<T>(T Id);
