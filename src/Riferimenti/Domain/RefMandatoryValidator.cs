namespace Syrilio.Riferimenti.Domain;

/// <summary>Un requisito di riferimento obbligatorio per il tipo in uso.</summary>
public sealed record RefMandatoryReq(
    int TypeId,
    string RefName,
    int DestKord,
    int MandatoryRows);

/// <summary>Un rif. della riga: se ha riferimento e se ha destinazione calcolata.</summary>
public sealed record RefRowCheck(int TypeId, bool HasDestination, bool HasContact = false);

/// <summary>Una violazione strutturata: quale tipo, quale campo e quali righe.</summary>
public sealed record RefProblem(int TypeId, string Field, List<int> Indexes);

/// <summary>Esito del controllo: i messaggi (contratto esistente) e le violazioni strutturate.</summary>
public sealed record RefValidation(List<string> Errors, List<RefProblem> Problems);

/// <summary>
/// Quali riferimenti obbligatori mancano per una tipologia: per ogni
/// requisito si contano le righe del tipo e quelle senza destinazione.
/// </summary>
public static class RefMandatoryValidator
{
    /// <summary>
    /// DestKord value that DestMessage maps to ClienteMancante.
    /// </summary>
    public const int ClientKord = 5;

    // Messaggi: contratto osservabile dal client, non modificare.
    public const string ClienteMancante = "Il cliente deve essere indicato!";
    public const string ContattoMancante = "Il contatto cliente deve essere indicato!";
    public const string PrivatoMancante = "Il privato deve essere indicato!";
    public const string CespiteMancante = "Il cespite deve essere indicato!";
    public const string PersonaleMancante = "Il personale deve essere indicato";
    public const string FunzioneMancante = "La funzione deve essere indicata!";
    public const string ProgettoMancante = "Il progetto deve essere indicato!";
    public const string ArticoloMancante = "L'articolo deve essere indicato!";
    public const string EventoMancante = "L'evento deve essere indicato";
    public const string RiferimentoMancante = "Il riferimento deve essere indicato";

    /// <summary>
    /// Field names reported in RefProblem.Field. FieldOf maps every message to one of these two.
    /// </summary>
    public const string DestinationField = "destinationDescr";
    public const string ContactField = "contactId";

    /// <summary>Messaggio per il riferimento da destinazione.</summary>
    public static string DestMessage(int destKord) => destKord switch
    {
        ClientKord => ClienteMancante,
        46 => PrivatoMancante,
        22 => CespiteMancante,
        7 => PersonaleMancante,
        6 => FunzioneMancante,
        38 => ProgettoMancante,
        4 => ArticoloMancante,
        14 => EventoMancante,
        _ => RiferimentoMancante,
    };

    // Campo in errore per messaggio.
    public static readonly IReadOnlyDictionary<string, string> FieldOf =
        new Dictionary<string, string>
        {
            [ClienteMancante] = DestinationField,
            [ContattoMancante] = ContactField,
            [PrivatoMancante] = DestinationField,
            [CespiteMancante] = DestinationField,
            [PersonaleMancante] = DestinationField,
            [FunzioneMancante] = DestinationField,
            [ProgettoMancante] = DestinationField,
            [ArticoloMancante] = DestinationField,
            [EventoMancante] = DestinationField,
            [RiferimentoMancante] = DestinationField,
        };

    /// <summary>
    /// Controllo originale (compat): solo i messaggi, nell'ordine di
    /// emissione, senza duplicati.
    /// </summary>
    public static List<string> Validate(
        IReadOnlyList<RefMandatoryReq> reqs,
        IReadOnlyList<RefRowCheck> rows) =>
        ValidateWithProblems(reqs, rows).Errors;

    /// <summary>
    /// Restituisce i messaggi e anche le violazioni strutturate
    /// (messaggio + campo + indici di riga).
    /// </summary>
    public static RefValidation ValidateWithProblems(
        IReadOnlyList<RefMandatoryReq> reqs,
        IReadOnlyList<RefRowCheck> rows)
    {
        var msgs = new List<string>();
        var problems = new List<RefProblem>();

        foreach (var req in reqs)
        {
            // Righe del tipo
            var typed = rows
                .Select((r, i) => (Row: r, Index: i))
                .Where(x => x.Row.TypeId == req.TypeId)
                .ToList();

            // A requirement fails when the type has fewer rows than MandatoryRows or when any row
            // of the type lacks a destination. With MandatoryRows 2 and one row that has a
            // destination, only the count fails, so Indexes stays empty.
            var mancante = typed.Count < req.MandatoryRows;
            // Indexes are positions in the full rows list, not positions within the rows of this
            // type.
            var slot = typed.Where(x => !x.Row.HasDestination).Select(x => x.Index).ToList();

            if (mancante || slot.Count > 0)
            {
                var dest = DestMessage(req.DestKord);
                // Every DestMessage result must be a FieldOf key, or the indexer throws
                // KeyNotFoundException.
                Add($"{req.RefName}: {dest}", req.TypeId, FieldOf[dest], slot);
            }
        }

        void Add(string m, int typeId, string field, List<int> indexes)
        {
            // Deduplication is by full message text. A later requirement with the same RefName and
            // message adds nothing, so its row indexes are lost. This keeps msgs and problems the
            // same length and in the same order.
            if (msgs.Contains(m))
            {
                return;
            }

            msgs.Add(m);
            problems.Add(new RefProblem(typeId, field, indexes));
        }

        // Empty reqs give two empty lists.
        return new RefValidation(msgs, problems);
    }
}
