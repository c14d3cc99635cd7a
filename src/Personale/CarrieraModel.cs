/*
 * Defines immutable records for career data: a Carriera row holding a date period, a function and
 * a qualification (each as an id plus a description), id/description lookup rows, a payload that
 * pairs the two lookup lists, and the create/update form. Carriera.FromRow builds a row from a
 * column dictionary.
 */
using Syrilio.Common;

namespace Syrilio.Personale;

/// <summary>Riga carriera: funzione+qualifica per periodo.</summary>
public sealed record Carriera(
    int Id,
    int IdDipendente,
    string? DaData,
    string? AData,
    int IdFunzione,
    string Funzione,
    int IdQualifica,
    string Qualifica,
    string? Note)
{
    /// <summary>Signature di concorrenza.</summary>
    public string? Version { get; init; }

    /// <summary>
    /// Integer columns are read with a fallback of 0. A missing DA_DATA or A_DATA key passes null
    /// to IsoDateTime.FromDbValue. Version is not set here and stays null unless it is assigned
    /// afterwards.
    /// </summary>
    public static Carriera FromRow(IDictionary<string, object?> r) => new(
        Cols.IntOr(r, "ID_CARRIERA", 0), Cols.IntOr(r, "ID_DIPENDENTE", 0),
        IsoDateTime.FromDbValue(r.TryGetValue("DA_DATA", out var d) ? d : null),
        IsoDateTime.FromDbValue(r.TryGetValue("A_DATA", out var a) ? a : null),
        Cols.IntOr(r, "ID_FUNZIONE", 0), Cols.Str(r, "DESCR_FUNZIONE"),
        Cols.IntOr(r, "ID_QUALIFICA", 0), Cols.Str(r, "DESCR_QUALIFICA"),
        Cols.Str(r, "NOTE"));
}

/// <summary>Riga lookup carriera (funzioni / qualifiche).</summary>
public sealed record CarrieraLookup(int Id, string Descr);

/// <summary>Lookup funzioni ricoperte.</summary>
public sealed record FunzioneRicoperta(int Id, string Descr);

/// <summary>Payload combinato dei due lookup carriera.</summary>
public sealed record CarrieraLookups(
    List<CarrieraLookup> Funzioni,
    List<CarrieraLookup> Qualifiche);

/// <summary>Form create/update carriera.</summary>
public sealed record CarrieraForm(
    int IdFunzione,
    int IdQualifica,
    string? DaData,
    string? AData,
    string? Note);
