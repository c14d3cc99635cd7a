/*
 * Reads the members of one function, ordered by surname. Each member link is joined to its
 * personnel record and personnel type. The user table is left-joined, so members without a user
 * account still appear, with IS_USER 'N' and a null user id. Each row is mapped into an immutable
 * Membro.
 */
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Funzioni;

public sealed class MembriRepository
{
    private readonly IDbConnectionFactory _db;
    public MembriRepository(IDbConnectionFactory db) { _db = db; }

    private const string SqlForFunzione = """
        SELECT MPF.ID_DIPENDENTE, MPF.ID_FUNZIONE,
               ISNULL(PA.COGNOME,'') + ' ' + ISNULL(PA.NOME,'') AS DIPENDENTE,
               PA.STATO, PTA.DESCR_TIPO_ANAGR, MPF.PRIORITY_MEMBER,
               CASE WHEN NU.ID_UTENTE IS NULL THEN 'N' ELSE 'Y' END AS IS_USER, NU.ID_UTENTE
        FROM MSQ_PERS_FUNZIONI MPF
          INNER JOIN PER_ANAGRAFICA PA  ON PA.ID_DIPENDENTE = MPF.ID_DIPENDENTE
          INNER JOIN PER_TIPI_ANAGR PTA ON PTA.ID_TIPO_ANAGR = PA.ID_TIPO_ANAGR
          LEFT  JOIN NGT_UTENTI NU      ON NU.ID_UTENTE = PA.ID_UTENTE
        WHERE MPF.ID_FUNZIONE = @id
        ORDER BY PA.COGNOME
        """;

    public List<Membro> ForFunzione(int idFunzione)
    {
        using var conn = _db.Create();
        // Dapper returns dynamic rows; each one is cast to a dictionary so the shared Cols helpers
        // can read columns by name.
        return conn.Query(SqlForFunzione, new { id = idFunzione })
            .Select(r => Membro.FromRow(((IDictionary<string, object>)r).AsDict()))
            .ToList();
    }
}

public sealed record Membro(int IdDipendente, int IdFunzione, string Dipendente, string TipoPersonale,
    string? StatoCode, string? Stato, bool PriorityMember, bool IsUser, int? IdUtente)
{
    /// <summary>
    /// Missing ids become 0, while ID_UTENTE stays nullable. StatoCode is the trimmed STATO, but
    /// the description lookup receives the raw untrimmed value.
    /// </summary>
    public static Membro FromRow(IDictionary<string, object> r) => new(
        Cols.IntOr(r, "ID_DIPENDENTE", 0), Cols.IntOr(r, "ID_FUNZIONE", 0),
        Cols.Str(r, "DIPENDENTE"), Cols.Str(r, "DESCR_TIPO_ANAGR"),
        Cols.Str(r, "STATO")?.Trim(),
        Syrilio.Personale.Personale.StatoDescr(Cols.Str(r, "STATO")),
        Cols.IsY(r, "PRIORITY_MEMBER"), Cols.IsY(r, "IS_USER"),
        Cols.Integer(r, "ID_UTENTE"));
}
