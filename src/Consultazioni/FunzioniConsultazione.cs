/*
 * Defines the lookup over functions as one static descriptor with five tabs. Each tab pairs a SQL
 * query rooted at MSQ_FUNZIONI (aliased MF) with its filter criteria and grid columns. Core and
 * Base build fresh lists of the criteria and columns that every tab shares, and With and Columns
 * append each tab's own extras to them. The reminder tab also gets the shared Esecutore filter and
 * an extra condition on @userId and @tutte. Everything is built once, during static
 * initialization, into Descriptor.
 */
using System.Collections.Generic;

namespace Syrilio.Consultazioni;

/// <summary>Consultazione delle funzioni. Id di filtro 6 (Funzione).</summary>
public static class FunzioniConsultazione
{
    /// <summary>
    /// The Promemoria and Documenti queries repeat the literal 6 (KORD_APP = 6, ID_ORIGINE = 6)
    /// instead of reading this constant, so any change here must be made in that SQL too.
    /// </summary>
    public const int Kord = 6;

    private const string Generale = @"
SELECT MF.ID_FUNZIONE, MF.COD_FUNZIONE, MF.DESCR_FUNZIONE, MF.ATTIVA,
  MF.COLORE, MF.FORMA, MF.TEAM, MF.VISUALIZZA_MEMBRI, MF.TEMPLATE, MF.NOTE
FROM MSQ_FUNZIONI MF";

    /// <summary>
    /// Every join is a LEFT JOIN, so a function with no assigned people still yields one row, with
    /// the person columns null; a function with three people yields three rows.
    /// </summary>
    private const string Nominativi = @"
SELECT MF.ID_FUNZIONE, MF.COD_FUNZIONE, MF.DESCR_FUNZIONE, MF.ATTIVA,
  MF.COLORE, MF.FORMA, MF.TEAM, MF.VISUALIZZA_MEMBRI,
  PA.ID_DIPENDENTE, PA.NRO_MATRICOLA, PA.COGNOME, PA.NOME, PA.STATO,
  PTA.DESCR_TIPO_ANAGR
FROM MSQ_FUNZIONI MF
LEFT JOIN MSQ_PERS_FUNZIONI MPF ON MPF.ID_FUNZIONE = MF.ID_FUNZIONE
LEFT JOIN PER_ANAGRAFICA PA ON PA.ID_DIPENDENTE = MPF.ID_DIPENDENTE
LEFT JOIN PER_TIPI_ANAGR PTA ON PTA.ID_TIPO_ANAGR = PA.ID_TIPO_ANAGR";

    /// <summary>
    /// The INNER JOIN keeps only functions that have at least one reminder. ESITO becomes
    /// 'Positivo' for 'Y', 'Negativo' for 'N', and null for any other value. NGT_UTENTI is joined
    /// three times, as NU1, NU2 and NU3, to resolve the inserting, last-modifying and closing user
    /// separately.
    /// </summary>
    private const string Promemoria = @"
SELECT MF.ID_FUNZIONE, MF.COD_FUNZIONE, MF.DESCR_FUNZIONE, MF.ATTIVA,
  MF.COLORE, MF.FORMA, MF.TEAM, MF.VISUALIZZA_MEMBRI,
  DP.ID_PROMEMORIA, DP.PROMEMORIA_GRUPPO, DP.DESCR_PROMEMORIA,
  DTP.DESCR_TIPO_PROMEMORIA, DSP.DESCR_STATO_PROMEMORIA,
  DP.DATA_INIZIO_PROMEMORIA, DP.ORARIO_INIZIO, DP.ORARIO_FINE,
  DP.DATA_CHIUSURA, DP.NOTE_CHIUSURA, CASE DP.ESITO WHEN 'Y' THEN 'Positivo' WHEN 'N' THEN 'Negativo' ELSE NULL END AS ESITO,
  VUD.DESCR_DIPENDENTE AS DESCR_ESECUTORE,
  NU1.DESCR_UTENTE AS DESCR_UTENTE_INS, DP.DATA_INS,
  NU2.DESCR_UTENTE AS DESCR_UTENTE_ULT_MOD, DP.DATA_ULTIMA_MOD,
  NU3.DESCR_UTENTE AS DESCR_UTENTE_CHIUSURA
FROM MSQ_FUNZIONI MF
INNER JOIN DIS_PROMEMORIA DP ON DP.KORD_APP = 6 AND DP.ID_ITEM = MF.ID_FUNZIONE
LEFT JOIN DIS_TIPI_PROMEMORIA DTP ON DTP.ID_TIPO_PROMEMORIA = DP.ID_TIPO_PROMEMORIA
LEFT JOIN DIS_STATI_PROMEMORIA DSP ON DSP.ID_STATO_PROMEMORIA = DP.ID_STATO_PROMEMORIA
LEFT JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = DP.ID_ESECUTORE
LEFT JOIN NGT_UTENTI NU1 ON NU1.ID_UTENTE = DP.ID_UTENTE_INS
LEFT JOIN NGT_UTENTI NU2 ON NU2.ID_UTENTE = DP.ID_UTENTE_ULT_MOD
LEFT JOIN NGT_UTENTI NU3 ON NU3.ID_UTENTE = DP.ID_UTENTE_CHIUSURA";

    /// <summary>
    /// Only functions with at least one DOC_ALTRI_FILE row whose ID_ORIGINE is 6 appear. The LEFT
    /// JOIN to DOC_FILES leaves IS_COMPRESSED and FILE_SIZE null when no matching file row exists.
    /// </summary>
    private const string Documenti = @"
SELECT MF.ID_FUNZIONE, MF.COD_FUNZIONE, MF.DESCR_FUNZIONE, MF.ATTIVA,
  MF.COLORE, MF.FORMA, MF.TEAM, MF.VISUALIZZA_MEMBRI,
  DAF.ID_FILE, DAF.ID_DOC_FILE, DAF.ESTENSIONE_FILE, DCG.DESCR_GRUPPO,
  DAF.DESCRIZIONE, DAF.DATA_CREAZIONE, DAF.DATA_ULTIMA_MOD,
  NU1.DESCR_UTENTE AS DESCR_CREATORE, NU2.DESCR_UTENTE AS DESCR_MODIFICATORE,
  DF.IS_COMPRESSED, DF.FILE_SIZE
FROM MSQ_FUNZIONI MF
INNER JOIN DOC_ALTRI_FILE DAF ON DAF.ID_ORIGINE = 6 AND DAF.ID_FUNZIONE = MF.ID_FUNZIONE
LEFT JOIN DOC_COMM_GROUPS DCG ON DCG.ID_DOC_COMM_GROUP = DAF.ID_DOC_COMM_GROUP
LEFT JOIN NGT_UTENTI NU1 ON NU1.ID_UTENTE = DAF.ID_CREATORE
LEFT JOIN NGT_UTENTI NU2 ON NU2.ID_UTENTE = DAF.ID_UTENTE_ULT_MOD
LEFT JOIN DOC_FILES DF ON DF.ID_DOC_FILE = DAF.ID_DOC_FILE";

    /// <summary>
    /// Both joins are INNER, so a linked document appears only if V_DOC_REVISIONI_VALIDE has a row
    /// for it. A document with several rows in that view repeats its link once per row.
    /// </summary>
    private const string Collegati = @"
SELECT MF.ID_FUNZIONE, MF.COD_FUNZIONE, MF.DESCR_FUNZIONE, MF.ATTIVA,
  MF.COLORE, MF.FORMA, MF.TEAM, MF.VISUALIZZA_MEMBRI,
  FD.ID_DOCUMENTO, FD.ID_REVISIONE, FD.NOTE,
  V.COD_DOCUMENTO, V.DESCR_DOCUMENTO, V.DESCR_TIPO_DOCUMENTO,
  V.NRO_REVISIONE, V.DATA_APPROVAZIONE, V.ESTENSIONE_FILE, V.DESCR_UBICAZIONE
FROM MSQ_FUNZIONI MF
INNER JOIN FUN_DOCUMENTI FD ON FD.ID_FUNZIONE = MF.ID_FUNZIONE
INNER JOIN V_DOC_REVISIONI_VALIDE V ON V.ID_DOCUMENTO = FD.ID_DOCUMENTO";

    /// <summary>
    /// The three conditions split every reminder into exactly one case: no executor, an executor
    /// but no closing date, or an executor and a closing date. Static initializers run in textual
    /// order, so this field must stay above Descriptor; otherwise it would still be null when the
    /// promemoria tab reads it.
    /// </summary>
    private static readonly CriterionDef Esecutore = CriterionDef.TriStateSet("esecutore", new[]
    {
        ("senza", "DP.ID_ESECUTORE IS NULL"),
        ("nonAttuati", "DP.ID_ESECUTORE IS NOT NULL AND DP.DATA_CHIUSURA IS NULL"),
        ("attuati", "DP.ID_ESECUTORE IS NOT NULL AND DP.DATA_CHIUSURA IS NOT NULL"),
    });

    /// <summary>
    /// A new list is returned on every call, so the extras that With appends for one tab never leak
    /// into another tab or into the generale tab.
    /// </summary>
    private static List<CriterionDef> Core() => new()
    {
        CriterionDef.PrefixLike("codice", "MF.COD_FUNZIONE"),
        CriterionDef.PrefixLike("descrizione", "MF.DESCR_FUNZIONE"),
        CriterionDef.Flag("soloAttive", "MF.ATTIVA = 'Y'", true).Captioned("Solo funzioni attive"),
    };

    /// <summary>
    /// The result starts with codice, descrizione and soloAttive, in that order, followed by the
    /// extras in argument order. With no arguments it matches Core().
    /// </summary>
    private static List<CriterionDef> With(params CriterionDef[] extra)
    {
        var list = Core();
        list.AddRange(extra);
        return list;
    }

    /// <summary>
    /// Every query selects these eight MF columns. NOTE is left out because only the Generale query
    /// selects MF.NOTE, so the generale tab adds it itself.
    /// </summary>
    private static List<ColumnSpec> Base() => new()
    {
        new("ID_FUNZIONE", "Id", Dettaglio: false),
        new("COD_FUNZIONE", "Codice", Width: 125, Dettaglio: true),
        new("DESCR_FUNZIONE", "Descrizione funzione", Width: 280, Dettaglio: true),
        new("ATTIVA", "Attiva", Width: 75, Alignment: "center", Dettaglio: true, Format: "flagYN"),
        new("COLORE", "Colore", Width: 85, Alignment: "center", Dettaglio: true),
        new("VISUALIZZA_MEMBRI", "Visualizza membri", Width: 125, Alignment: "center", Dettaglio: true, Format: "flagYN"),
        new("FORMA", "Forma", Width: 110, Dettaglio: true),
        new("TEAM", "Rapporto gerarchico", Width: 145, Dettaglio: true),
    };

    /// <summary>
    /// This works like With: a fresh copy of Base with the extras added after it, so the extras
    /// appear after the shared function columns.
    /// </summary>
    private static List<ColumnSpec> Columns(params ColumnSpec[] extra)
    {
        var list = Base();
        list.AddRange(extra);
        return list;
    }

    public static readonly ConsultazioneDescriptor Descriptor = new(
        Module: "funzioni",
        Kord: Kord,
        Tabs: new List<ConsultazioneTab>
        {
            new("generale", "Generale", Generale, "MF.ID_FUNZIONE", Core(), true, true, null,
                Columns(new ColumnSpec("NOTE", "Note", Width: 240, Dettaglio: true))),

            new("nominativi", "Nominativi", Nominativi, "MF.ID_FUNZIONE",
                With(CriterionDef.PrefixLike("cognome", "PA.COGNOME"), CriterionDef.PrefixLike("nome", "PA.NOME")),
                false, false, null,
                Columns(
                    new ColumnSpec("ID_DIPENDENTE", "Id dipendente", Dettaglio: false),
                    new ColumnSpec("NRO_MATRICOLA", "Matricola", Width: 105, Dettaglio: true),
                    new ColumnSpec("COGNOME", "Cognome", Width: 170, Dettaglio: true),
                    new ColumnSpec("NOME", "Nome", Width: 150, Dettaglio: true),
                    new ColumnSpec("DESCR_TIPO_ANAGR", "Tipo anagrafica", Width: 170, Dettaglio: true),
                    new ColumnSpec("STATO", "Stato nominativo", Width: 115, Alignment: "center", Dettaglio: true))),

            new("promemoria", "Promemoria", Promemoria, "MF.ID_FUNZIONE",
                With(CriterionDef.DateFrom("daDataInizio", "DP.DATA_INIZIO_PROMEMORIA"), CriterionDef.DateTo("aDataInizio", "DP.DATA_INIZIO_PROMEMORIA"),
                     CriterionDef.DateFrom("daDataChiusura", "DP.DATA_CHIUSURA"), CriterionDef.DateTo("aDataChiusura", "DP.DATA_CHIUSURA"),
                     CriterionDef.IdList("tipiPromemoria", "DP.ID_TIPO_PROMEMORIA"), CriterionDef.IdList("statiPromemoria", "DP.ID_STATO_PROMEMORIA"),
                     Esecutore),
                false, false,
                "(VUD.ID_UTENTE = @userId OR DP.ID_UTENTE_INS = @userId OR DP.ID_UTENTE_ULT_MOD = @userId OR 1 = @tutte)",
                Columns(
                    new ColumnSpec("ID_PROMEMORIA", "N. ro", Width: 80, Dettaglio: true),
                    new ColumnSpec("DESCR_PROMEMORIA", "Descrizione", Width: 250, Dettaglio: true),
                    new ColumnSpec("DESCR_TIPO_PROMEMORIA", "Tipo", Width: 150, Dettaglio: true),
                    new ColumnSpec("DESCR_STATO_PROMEMORIA", "Stato promemoria", Width: 150, Dettaglio: true),
                    new ColumnSpec("DATA_INIZIO_PROMEMORIA", "Data", Width: 105, Dettaglio: true),
                    new ColumnSpec("DESCR_ESECUTORE", "Esecutore", Width: 170, Dettaglio: true))),

            new("documenti", "Documenti comunicazioni", Documenti, "MF.ID_FUNZIONE",
                With(CriterionDef.PrefixLike("gruppo", "DCG.DESCR_GRUPPO"), CriterionDef.PrefixLike("descrizioneDocumento", "DAF.DESCRIZIONE")),
                false, false, null,
                Columns(
                    new ColumnSpec("ID_FILE", "Id file", Dettaglio: false),
                    new ColumnSpec("ESTENSIONE_FILE", "Tipo file", Width: 90, Alignment: "center", Dettaglio: true, Format: "fileIcon"),
                    new ColumnSpec("DESCR_GRUPPO", "Gruppo", Width: 140, Dettaglio: true),
                    new ColumnSpec("DESCRIZIONE", "Descrizione documento", Width: 280, Dettaglio: true),
                    new ColumnSpec("DATA_CREAZIONE", "Creato il", Width: 110, Dettaglio: true),
                    new ColumnSpec("DESCR_CREATORE", "Creato da", Width: 160, Dettaglio: true))),

            new("docCollegati", "Documenti collegati", Collegati, "MF.ID_FUNZIONE",
                With(CriterionDef.PrefixLike("descrizioneDocumento", "V.DESCR_DOCUMENTO")),
                false, false, null,
                Columns(
                    new ColumnSpec("ID_DOCUMENTO", "Id documento", Dettaglio: false),
                    new ColumnSpec("COD_DOCUMENTO", "Codice documento", Width: 140, Dettaglio: true),
                    new ColumnSpec("DESCR_DOCUMENTO", "Descrizione documento", Width: 260, Dettaglio: true),
                    new ColumnSpec("DESCR_TIPO_DOCUMENTO", "Tipo documento", Width: 180, Dettaglio: true),
                    new ColumnSpec("NRO_REVISIONE", "Rev.", Width: 65, Alignment: "right", Dettaglio: true),
                    new ColumnSpec("DATA_APPROVAZIONE", "Data approvazione", Width: 120, Dettaglio: true),
                    new ColumnSpec("NOTE", "Note", Width: 220, Dettaglio: true))),
        },
        Title: "Funzioni", RecordIdColumn: "ID_FUNZIONE", VisibilityAlias: "MF", SupportsReferences: true);
}
