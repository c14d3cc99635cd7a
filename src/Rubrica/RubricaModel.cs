using System.Collections.Generic;
using Syrilio.Common;

namespace Syrilio.Rubrica;

// DTO "flat" della rubrica: Dipendenti (persona fisica), Cittadini e Cdata.
// Righe Dapper -> FromRow: si legge per nome colonna esatto dalla query,
// alias `SEQUENZA_1` incluso.

/// <summary>
/// Rubrica dipendenti: anagrafica dipendente (persona fisica)
/// con tipo anagrafica, contatti aziendali, comune, nome completo.
/// </summary>
public sealed record RubricaPersonale(
    int IdDipendente,
    string? DescrTipoAnagr,
    string? NroMatricola,
    string? Cognome,
    string? Nome,
    string? NomeCompleto,
    string? EMail,
    string? TelefonoAz,
    string? CellulareAz,
    string? ComuneCompleto,
    string? Description)
{
    /// <summary>
    /// Keys must match the query's column names as written. IdDipendente gets 0 as the fallback
    /// passed to IntOr, so a 0 id should not be taken as a real employee.
    /// </summary>
    public static RubricaPersonale FromRow(IDictionary<string, object?> r) =>
        new(
            IdDipendente: Cols.IntOr(r, "ID_DIPENDENTE", 0),
            DescrTipoAnagr: Cols.Str(r, "DESCR_TIPO_ANAGR"),
            NroMatricola: Cols.Str(r, "NRO_MATRICOLA"),
            Cognome: Cols.Str(r, "COGNOME"),
            Nome: Cols.Str(r, "NOME"),
            NomeCompleto: Cols.Str(r, "NOME_COMPLETO"),
            EMail: Cols.Str(r, "E_MAIL"),
            TelefonoAz: Cols.Str(r, "TELEFONO_AZ"),
            CellulareAz: Cols.Str(r, "CELLULARE_AZ"),
            ComuneCompleto: Cols.Str(r, "COMUNE_COMPLETO"),
            Description: Cols.Str(r, "DESCRIPTION"));
}

/// <summary>
/// Rubrica cittadini: cittadino con dati anagrafici, residenza e contatti.
/// </summary>
public sealed record RubricaCittadino(
    int IdCittadini,
    string? Codice,
    string? Cognome,
    string? Nome,
    string? NomeCompleto,
    string? Indirizzo,
    string? ComuneCompleto,
    string? Telefono,
    string? Cellulare,
    string? EMail,
    string? Description)
{
    /// <summary>
    /// Same column-name rule as RubricaPersonale. IdCittadini falls back to 0 in the same way.
    /// </summary>
    public static RubricaCittadino FromRow(IDictionary<string, object?> r) =>
        new(
            IdCittadini: Cols.IntOr(r, "ID_CITTADINI", 0),
            Codice: Cols.Str(r, "CODICE"),
            Cognome: Cols.Str(r, "COGNOME"),
            Nome: Cols.Str(r, "NOME"),
            NomeCompleto: Cols.Str(r, "NOME_COMPLETO"),
            Indirizzo: Cols.Str(r, "INDIRIZZO"),
            ComuneCompleto: Cols.Str(r, "COMUNE_COMPLETO"),
            Telefono: Cols.Str(r, "TELEFONO"),
            Cellulare: Cols.Str(r, "CELLULARE"),
            EMail: Cols.Str(r, "E_MAIL"),
            Description: Cols.Str(r, "DESCRIPTION"));
}

/// <summary>
/// Rubrica Cdata: coppie campo/valore di una sezione.
/// </summary>
public sealed record RubricaCdata(
    int Sequenza,
    int SequenzaCampo,
    string? Sezione,
    string? Nome,
    string? Valore)
{
    /// <summary>
    /// SequenzaCampo depends on the query exposing its second sequence column under the alias
    /// SEQUENZA_1, next to SEQUENZA. Renaming that alias in the query means changing the key here
    /// too. Both integers get 0 as the fallback passed to IntOr.
    /// </summary>
    public static RubricaCdata FromRow(IDictionary<string, object?> r) =>
        new(
            Sequenza: Cols.IntOr(r, "SEQUENZA", 0),
            SequenzaCampo: Cols.IntOr(r, "SEQUENZA_1", 0),
            Sezione: Cols.Str(r, "CDATA_SECTION_NAME"),
            Nome: Cols.Str(r, "CDATA_NAME"),
            Valore: Cols.Str(r, "VALUE"));
}
