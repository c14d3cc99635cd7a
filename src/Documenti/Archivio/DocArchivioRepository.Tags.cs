using Dapper;

namespace Syrilio.Documenti.Archivio;

public sealed partial class DocArchivioRepository
{
}
