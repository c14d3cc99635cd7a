/*
 * Represents a reminder and builds it from one database row given as a column-name dictionary.
 * FromRow reads each column through the Cols and IsoDateTime helpers. It derives the closed state
 * from whether a closing date is present and maps the outcome code to a label. It asks
 * PromemoriaRules.CanModify for edit permission, using the inserting user, the current user and
 * the elevated flag. Times stored as fractions of a day are kept raw and also turned into HH:mm
 * text.
 */
using System.Collections.Generic;
using Syrilio.Common;
using Syrilio.Progetti;

namespace Syrilio.Promemoria;

/// <summary>
/// Figlio 1:1 di Attivita (ASF_PR_PROMEMORIA: ID_ATTIVITA = PK).
/// </summary>
public sealed record Promemoria(
    int Numero,
    string? Data,
    double? OraInizio,
    double? OraFine,
    string? Gruppo,
    int IdTipo,
    string? Tipo,
    int? IdStato,
    string? Descrizione,
    string Stato,
    bool Chiuso,
    string? Esito,
    string? NoteChiusura,
    bool CanEdit,
    int? IdEsecutore,
    string? Esecutore,
    string? InseritoDa,
    string? DataUltimaMod,
    string? ModificatoDa,
    string? ChiusoDa)
{
    /// <summary>
    /// Init-only extras filled by the object initializer in FromRow, beside the positional
    /// constructor values.
    /// </summary>
    public int? IdFase { get; init; }
    public string? DescrFase { get; init; }
    public int? IdInterfaccia { get; init; }
    public string? DescrInterfaccia { get; init; }
    public int? IdContatto { get; init; }
    public string? DescrContatto { get; init; }
    public string? DataIns { get; init; }
    public string? DataChiusura { get; init; }
    /// <summary>HH:mm grezzo del DB (null se assente).</summary>
    public string? OrarioInizio { get; init; }
    /// <summary>
    /// Filled in FromRow from ORARIO_FINE through FormatOrario, so it is null when the value is
    /// missing or not positive.
    /// </summary>
    public string? OrarioFine { get; init; }
    public string? Version { get; init; }
    /// <summary>Riapri: solo se già chiuso (legacy requestPromemoriaModifyById).</summary>
    public bool CanReopen { get; init; }

    // Orario Double? → HH:mm come il legacy getOrarioOn* (vuoto se null/0).
    private static string? FormatOrario(double? f)
    {
        // A null, zero or negative value yields null rather than "00:00".
        if (f is not > 0) return null;
        // The value is a fraction of a day, so it is scaled to minutes and rounded; for example
        // 0.40625 × 1440 = 585.
        var min = (int)Math.Round(f.Value * 24 * 60);
        // With 585 minutes this gives "09:45". The % 24 wraps a full day, so 1.0 (1440 minutes)
        // becomes "00:00".
        return (min / 60 % 24).ToString("D2") + ":" + (min % 60).ToString("D2");
    }

    public static Promemoria FromRow(IDictionary<string, object?> r, int currentUserId, bool elevated)
    {
        // A reminder counts as closed only when DATA_CHIUSURA exists and is neither null nor
        // DBNull. The out value dc0 is reused below for DataChiusura.
        var closed = r.TryGetValue("DATA_CHIUSURA", out var dc0) && dc0 is not null and not DBNull;
        // A missing inserter id becomes 0 before it is passed to CanModify.
        int userIns = Cols.IntOr(r, "ID_UTENTE_INS", 0);
        // Any value other than "Y" or "N", including null, leaves Esito null.
        var esito = Cols.Str(r, "ESITO") switch { "Y" => "Positivo", "N" => "Negativo", _ => null };


        // Stato and Chiuso both come from the same closed flag, so they cannot disagree.
        return new Promemoria(
            Numero: Cols.IntOr(r, "ID_PROMEMORIA", 0),
            Data: IsoDateTime.FromDbValue(r.TryGetValue("DATA_INIZIO_PROMEMORIA", out var dv) ? dv : null),
            OraInizio: Cols.Dbl(r, "ORARIO_INIZIO"),
            OraFine: Cols.Dbl(r, "ORARIO_FINE"),
            Gruppo: Cols.Str(r, "PROMEMORIA_GRUPPO"),
            IdTipo: Cols.IntOr(r, "ID_TIPO_PROMEMORIA", 0),
            Tipo: Cols.Str(r, "DESCR_TIPO_PROMEMORIA"),
            IdStato: Cols.Integer(r, "ID_STATO_PROMEMORIA"),
            Descrizione: Cols.Str(r, "DESCR_PROMEMORIA"),
            Stato: closed ? "Chiuso" : "Aperto",
            Chiuso: closed,
            Esito: esito,
            NoteChiusura: Cols.Str(r, "NOTE_CHIUSURA"),
            CanEdit: PromemoriaRules.CanModify(userIns, currentUserId, elevated),
            IdEsecutore: Cols.Integer(r, "ID_ESECUTORE"),
            Esecutore: Cols.Str(r, "DESCR_ESECUTORE"),
            InseritoDa: Cols.Str(r, "DESCR_UTENTE_INS"),
            DataUltimaMod: IsoDateTime.FromDbValue(r.TryGetValue("DATA_ULTIMA_MOD", out var du) ? du : null),
            ModificatoDa: Cols.Str(r, "DESCR_UTENTE_ULT_MOD"),
            ChiusoDa: Cols.Str(r, "DESCR_UTENTE_CHIUSURA"))
        {
            // DescrFase is composed only when a phase id is present. The last argument is true
            // when DESCR_TIPO_FASE_X is missing.
            IdFase = Cols.Integer(r, "ASF_PR_ID_FASE"),
            DescrFase = Cols.Integer(r, "ASF_PR_ID_FASE") is not null
                ? Syrilio.Progetti.FaseLabel.Compose(Cols.Str(r, "COD_FASE"), Cols.Integer(r, "SEQUENZA"),
                      Cols.Str(r, "DESCR_TIPO_FASE_X"), Cols.Str(r, "DESCR_FASE"),
                      Cols.Str(r, "DESCR_TIPO_FASE_X") == null)
                : null,
            IdInterfaccia = Cols.Integer(r, "ASF_PR_ID_INTERF"),
            DescrInterfaccia = Cols.Str(r, "DESCR_INTERFACCIA"),
            IdContatto = Cols.Integer(r, "ASF_CF_ID_CONTATTO"),
            DescrContatto = Cols.Str(r, "DESCR_CONTATTO"),
            DataIns = IsoDateTime.FromDbValue(r.TryGetValue("DATA_INS", out var di) ? di : null),
            DataChiusura = IsoDateTime.FromDbValue(dc0),
            OrarioInizio = FormatOrario(Cols.Dbl(r, "ORARIO_INIZIO")),
            OrarioFine = FormatOrario(Cols.Dbl(r, "ORARIO_FINE")),
        };
    }
}
