using System.Net;
using Dapper;
using Syrilio.Calendar;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Calendar;

/// <summary>Esito dell'azione di gruppo: quante attività sono state confermate e quante erano già confermate.</summary>
public sealed record ConfermaAttivitaResult(int Confermate, int GiaConfermate);

/// <summary>Conferma di gruppo delle attività programmate (PROGRAMMATA 'Y' → 'N').</summary>
public sealed class AttivitaConfermaRepository
{
    private readonly IDbConnectionFactory _db;

    public AttivitaConfermaRepository(IDbConnectionFactory db) => _db = db;

    /// <summary>
    /// Imposta la conferma su ogni attività: solo le programmate (Y) diventano non
    /// programmate (N). Le altre sono conteggiate a parte e lasciate invariate.
    /// La verifica dei permessi avviene per attività rispetto al proprietario.
    /// </summary>
    public ConfermaAttivitaResult Conferma(IReadOnlyList<long> ids, int userId, Func<int?, int, bool> mayWrite)
    {
        if (ids.Count == 0) throw ApiException.Validation("ids", "Nessuna attività selezionata.");
        using var cn = _db.Create();
        cn.Open();
        using var tx = cn.BeginTransaction();

        int confermate = 0, gia = 0;
        foreach (var id in ids.Distinct())
        {
            var row = cn.Query(@"
                SELECT PA.PROGRAMMATA, VUD.ID_UTENTE AS OWNER
                FROM PRG_ATTIVITA PA
                LEFT JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = PA.ID_DIPENDENTE
                WHERE PA.ID_ATTIVITA = @id", new { id }, tx).FirstOrDefault();
            if (row == null) throw ApiException.NotFound("Attività inesistente o non più disponibile.");
            var m = ((IDictionary<string, object>)row).AsDict();
            if (!mayWrite(Cols.Integer(m, "OWNER"), 38))
                throw new ApiException(HttpStatusCode.Forbidden, "FORBIDDEN",
                    "Non sei autorizzato a confermare questa attività.");

            var n = cn.Execute(@"
                UPDATE PRG_ATTIVITA
                   SET PROGRAMMATA = 'N', ID_UTENTE_ULT_MOD = @userId, DATA_ULTIMA_MOD = GETDATE()
                 WHERE ID_ATTIVITA = @id AND PROGRAMMATA = 'Y'", new { id, userId }, tx);
            if (n > 0) confermate++;
            else gia++;
        }
        tx.Commit();
        return new ConfermaAttivitaResult(confermate, gia);
    }
}
