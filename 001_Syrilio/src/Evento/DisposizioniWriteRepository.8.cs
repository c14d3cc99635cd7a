namespace Syrilio.Evento;

public sealed partial class DisposizioniWriteRepository
{
}
