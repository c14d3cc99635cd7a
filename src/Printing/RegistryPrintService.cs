/*
 * Builds printable record sheets (PDF or Word) for several kinds of registry records, including
 * staff, items, functions, private persons, other registries, maintenance jobs, projects, events
 * and org charts. Each public method first normalizes the requested options and loads the record,
 * throwing a not-found API error when the repository returns null. It then builds a list of
 * sections. Most start with a fixed header section and add optional ones only when the record's
 * own visibility flag allows it and the user selected that section key through Sel. The private
 * helpers turn repository rows into blocks of labelled fields. Render passes the sections, in the
 * order they were added, to the PDF or Word renderer.
 */
using System.Globalization;
using System.Text.RegularExpressions;

using Syrilio.AltreAnagrafiche;
using Syrilio.Articoli;
using Syrilio.Cdata;
using Syrilio.Clifor;
using Syrilio.Collegamenti;
using Syrilio.Collegati;
using Syrilio.Common;
using Syrilio.Company;
using Syrilio.Documenti;
using Syrilio.Evento;
using Syrilio.Funzioni;
using Syrilio.Interventi;
using Syrilio.Organigrammi;
using Syrilio.Personale;
using Syrilio.Privati;
using Syrilio.Progetti;
using Syrilio.Promemoria;
using Syrilio.Riferimenti;

namespace Syrilio.Printing;

/// <summary>
/// Holds only the injected repositories and services, so every print call reads fresh data and no
/// state is shared between calls.
/// </summary>
public sealed class RegistryPrintService(
    PersonaleRepository personale, ArticoloRepository articoli, CompanyRepository company, CdataRepository cdata,
    RiferimentiRepository references, PromemoriaRepository reminders, DocumentiRepository documents,
    CollegatiRepository linked, CollegamentiRepository links, FunzioneRepository funzioni, MembriRepository membri,
    PrivatoRepository privati, AltreAnagraficheRepository altre, ProgettiRepository progetti, EventiRepository eventi,
    CarrieraRepository carriere, PersonaleWriteRepository personaleWrite, ArticoloWriteRepository articoliWrite,
    RiesamiWriteService riesami, InterventiRepository interventi, OrganigrammaRepository organigrammi)
{
    /// <summary>
    /// Prints an org chart: the chart pages rendered as images, then the reminders and the note,
    /// each shown only when selected.
    /// </summary>
    public GeneratedPrint Organigramma(int id, RecordPrintOptions requested, int userId, bool elevated)
    {
        var o = requested.Normalize();
        // A missing header stops the print with a not-found error before any section is built.
        var h = organigrammi.Header(id) ?? throw ApiException.NotFound("Organigramma non trovato.");
        var sections = new List<RegistryPrintSection>();
        // Each rendered chart page becomes its own image-only block with no title or fields. The
        // last argument is false only for the first page (index 0), so page one is flagged
        // differently from the pages after it.
        if (Sel(o, "grafico"))
            sections.Add(new("grafico", "Organigramma",
                [.. OrganigrammaPrintChart.RenderPages(organigrammi.Grafico(id), o.Style, o.ChartPages).Select((image, index) => new RegistryPrintBlock("", [], image, true, index > 0))]));
        if (Sel(o, "promemoria")) sections.Add(Reminders(reminders.ForModule(PromemoriaModules.Organigrammi, id, userId, elevated)));
        // The note section needs both the selection and a note with non-whitespace text; a blank
        // note adds no empty section.
        if (Sel(o, "note") && !string.IsNullOrWhiteSpace(h.Note))
            sections.Add(Section("note", "Note", Block("", [F("Note", h.Note)])));
        // The title falls back to "Organigramma {id}" when the description is null, the subtitle
        // reflects the active flag, and the logo is loaded only when the options ask for it.
        return Render(o, new(h.Descr ?? $"Organigramma {id}", h.Attivo ? "Attivo" : "Non attivo", company.GetInfo().Name,
            o.IncludeLogo ? company.GetPrintLogo() : null, sections));
    }

    /// <summary>
    /// Loads the job detail with only the last of the five detail flags set, then hands it to
    /// RenderIntervento. A missing job throws not-found first.
    /// </summary>
    public GeneratedPrint Intervento(int id, RecordPrintOptions requested, int userId, bool elevated, bool datiP)
    {
        var detail = interventi.Detail(id, new(false, false, false, false, true)) ?? throw ApiException.NotFound("Intervento non trovato.");
        return RenderIntervento(detail, requested, userId, datiP);
    }

    /// <summary>
    /// The "intervento" and "bene" sections are always printed, whatever the selection. Every later
    /// section is appended only when selected, and some also need a flag on the detail.
    /// </summary>
    private GeneratedPrint RenderIntervento(InterventoDetail d, RecordPrintOptions requested, int userId, bool datiP)
    {
        var o = requested.Normalize();
        var id = d.Id;
        var f = d.Form;
        var sections = new List<RegistryPrintSection>
        {
            Section("intervento", "Intervento", Block("",
            [
                F("Numero", d.Id.ToString()), F("Stato", d.Stato), F("Tipo operazione", d.TipoOperazione), F("Titolo", f.Titolo),
                F("Richiesta del", f.Data), F("Ora richiesta", f.OraRichiesta), F("Data prevista", f.DataPrevista),
                F("Fine prevista", f.DataFinePrevista), F("Inizio effettivo", f.DataInizioEffettivo), F("Data esecuzione", f.DataEsecuzione), F("Ora esecuzione", f.OraEsecuzione),
                F("Richiedente", d.Richiedente), F("Responsabile", d.Responsabile), F("Esecutore", d.Esecutore), F("Fornitore", d.Fornitore),
                F("Attuazione", d.Attuazione), F("Esito", d.Esito), F("Descrizione", f.DescrizioneHtml), F("Note chiusura", d.NoteChiusura),
                F("Costo fisso", PrintValue.Number(f.CostoFisso)), F("Costo totale", PrintValue.Number(d.CostoTotale)),
                F("Ore previste", PrintValue.Number(f.OrePreviste)), F("Ore effettive", PrintValue.Number(f.OreEffettive)),
            ])),
            Section("bene", "Infrastruttura e/o strumento", Block("",
            [
                F("Tipo", d.TipoCespite), F("Cespite", d.Cespite), F("Identificativo", d.NumeroIdentificazione),
                F("Ubicazione", d.Ubicazione), F("Responsabile", d.ResponsabileBene), F("Referente", d.ReferenteBene),
                F("Proprietario", d.Proprietario),
            ])),
        };
        // datiP is passed straight through to the custom-data query, which decides what the user
        // sees.
        if (d.ShowCustomData && Sel(o, "dati-personalizzati")) sections.Add(Custom(cdata.ForIntervento(id, userId, datiP)));
        // References are fetched by a fixed numeric code plus the record id. Each record kind in
        // this class passes its own literal code.
        if (d.ShowRiferimenti && Sel(o, "riferimenti")) sections.Add(References(references.ForOwner(23, id), o));
        // Cost rows are not gated by a detail flag. Each row becomes a block titled with the item,
        // else the cost type, else "Costo".
        if (Sel(o, "costi")) sections.Add(new("costi", "Costi", [.. d.Costi.Select(x => Block(x.Articolo ?? x.TipoCosto ?? "Costo",
            [F("Data", x.Data), F("Codice", x.CodArticolo), F("Tipo", x.TipoCosto), F("Descrizione", x.Descrizione), F("Dipendente", x.Dipendente),
             F("Quantità", PrintValue.Number(x.Quantita)), F("U.M.", x.CodUm), F("Prezzo", PrintValue.Number(x.Prezzo)), F("Importo", PrintValue.Number(x.Importo))]))]));
        // The checklist outcome is resolved by matching ResultTypeId against ChecklistResults. For
        // example, ResultTypeId 3 with a result {Id 3, Descr "OK"} prints "OK". A null id or an id
        // with no match leaves the field null.
        if (Sel(o, "checklist")) sections.Add(new("checklist", "Checklist", [.. d.Checklist.Select(x => Block($"{x.NroRiga}. {x.Riferimenti}",
            [F("Domanda", x.Descrizione), F("Esito", x.ResultTypeId is int eid ? d.ChecklistResults.FirstOrDefault(v => v.Id == eid)?.Descr : null), F("Note/Osservazioni", x.Note),
             F("Dato personalizzato", x.CdataDescrizione)]))]));
        if (Sel(o, "materiali")) sections.Add(new("materiali", "Materiali checklist", [.. d.MaterialChecklist.Select(x => Block(x.Descrizione ?? x.Modulo ?? "Materiale",
            [F("Modulo", x.Modulo), F("Obbligatorio", x.Obbligatorio ? "Sì" : "No"), F("Presa visione", x.PresaVisione ? "Sì" : "No"), F("Note", x.Note)]))]));
        // Documents are loaded from two sources. Which of them appear is decided inside Documents
        // by the print options.
        if (Sel(o, "documenti")) sections.Add(Documents(o, documents.ForModule(DocumentiModules.Interventi, id, userId, true), linked.ForModule(CollegatiModules.Interventi, id)));
        if (d.HasCollegamenti && Sel(o, "collegamenti")) sections.Add(Links(links.ForIntervento(id, userId)));
        // The title is the job title, or "Intervento {id}" when that is null. The subtitle is the
        // operation type.
        return Render(o, new(f.Titolo ?? $"Intervento {id}", d.TipoOperazione, company.GetInfo().Name, o.IncludeLogo ? company.GetPrintLogo() : null, sections));
    }

    /// <summary>
    /// Prints a staff record. The photo is loaded separately from the record and attached as the
    /// image of the personal-data block.
    /// </summary>
    public GeneratedPrint Personale(int id, RecordPrintOptions requested, int userId, bool elevated, bool datiP)
    {
        var o = requested.Normalize();
        var d = personale.FindById(id) ?? throw ApiException.NotFound("Dipendente non trovato.");
        var loadedFoto = personaleWrite.LoadFoto(id);
        // Join collapses the address and birthplace parts and skips blank ones. For example, a
        // comune "X" with no province prints as just "X" rather than leaving an empty separator.
        var sections = new List<RegistryPrintSection>
        {
            Section("anagrafica", "Anagrafica", Block("",
            [
                F("Tipo", d.Tipo), F("Matricola", d.Matricola), F("Stato", d.Stato), F("Cognome", d.Cognome), F("Nome", d.Nome),
                F("Codice fiscale", d.CodiceFiscale), F("Sesso", d.Sesso), F("Stato civile", d.StatoCivile),
                F("Data di nascita", d.DataNascita), F("Luogo di nascita", Join(d.LuogoNascita, d.CodProvinciaNascita, d.CodStatoNascita)),
                F("Indirizzo", Join(d.Indirizzo, d.Cap, d.Comune, d.CodProvincia, d.Nazione)), F("Telefono", d.Telefono), F("Cellulare", d.Cellulare),
                F("Email personale", d.Email), F("Email aziendale", d.EmailSecondaria), F("Telefono aziendale", d.TelefonoAz),
                F("Cellulare aziendale", d.CellulareAz), F("Tipo rapporto", d.TipoRapporto), F("Part-time", d.PartTime ? "Sì" : "No"),
                F("Data assunzione", d.DataAssunzione), F("Scadenza prova", d.DataScadenzaProva), F("Data cessazione", d.DataCessazione),
                F("Titolo di studio", d.TitoloDiStudio), F("Reparto", d.Reparto), F("Note", d.NoteBodyHtml),
            ], loadedFoto)),
        };
        // Each optional section below needs both the record's own Show flag and the user's
        // selection.
        if (d.ShowCustomData && Sel(o, "dati-personalizzati")) sections.Add(Custom(cdata.ForPersonale(id, userId, datiP)));
        if (d.ShowReferences && Sel(o, "riferimenti")) sections.Add(References(references.ForOwner(7, id), o));
        // The career section lists the dated career rows first. It then appends one block for each
        // function the person currently holds.
        if (d.ShowCareer && Sel(o, "carriera"))
        {
            var carriera = carriere.ForDipendente(id).Select(x => Block(x.Funzione ?? "Carriera",
                [F("Dal", x.DaData), F("Al", x.AData), F("Contratto", x.Qualifica), F("Note", x.Note)])).ToList();
            carriera.AddRange(carriere.FunzioniRicoperte(id).Select(x => Block("Funzione attualmente ricoperta", [F("Funzione", x.Descr)])));
            sections.Add(new("carriera", "Carriera", carriera));
        }
        // Each characterization becomes its own block titled with its group, or "Ambito" when the
        // group is null.
        if (d.ShowScope && Sel(o, "ambiti")) sections.Add(new("ambiti", "Ambiti",
            [.. personale.Caratterizzazioni(id).Select(x => Block(x.Gruppo ?? "Ambito", [F("Caratterizzazione", x.Descr)]))]));
        if (d.ShowPromemoria && Sel(o, "promemoria")) sections.Add(Reminders(reminders.ForModule(PromemoriaModules.Personale, id, userId, elevated)));
        if (d.ShowDocuments && Sel(o, "documenti")) sections.Add(Documents(o, documents.ForModule(DocumentiModules.Personale, id, userId, true), linked.ForModule(CollegatiModules.Personale, id)));
        if (d.HasCollegamenti && Sel(o, "collegamenti")) sections.Add(Links(links.ForPersonale(id, userId)));
        // The title joins surname and name as "Cognome · Nome". When both are blank, Join returns
        // null and the title becomes "Scheda personale".
        return Render(o, new(Join(d.Cognome, d.Nome) ?? "Scheda personale", d.Tipo, company.GetInfo().Name, o.IncludeLogo ? company.GetPrintLogo() : null, sections));
    }

    /// <summary>
    /// Prints an item record, with an "anagrafica" block carrying the item photo and a fixed
    /// technical-data block.
    /// </summary>
    public GeneratedPrint Articolo(int id, RecordPrintOptions requested, int userId, bool elevated, bool datiP)
    {
        var o = requested.Normalize();
        var d = articoli.FindById(id) ?? throw ApiException.NotFound("Articolo non trovato.");
        var loadedFoto = articoliWrite.LoadFoto(id);
        // Units of measure join the code and the description. Dimensions are interpolated
        // directly, so that field is never null and a missing measure leaves an empty slot between
        // the × signs.
        var sections = new List<RegistryPrintSection>
        {
            Section("anagrafica", "Anagrafica", Block("",
            [
                F("Codice", d.Cod), F("Descrizione", d.Descr), F("Stato", d.Stato), F("Tipo", d.Tipo), F("Categoria", d.Categoria),
                F("Famiglia", d.Famiglia), F("Marca", d.Marca), F("Produttore", d.Produttore), F("Origine", d.InternalExternalDescr),
                F("Articolo di acquisto", d.ArtAcquisto ? "Sì" : "No"), F("Articolo di vendita", d.ArtVendita ? "Sì" : "No"),
                F("Note", d.NoteBodyHtml),
            ], loadedFoto)),
            Section("dati-tecnici", "Dati tecnici", Block("",
            [
                F("U.M. gestione", Join(d.CodUmGestione, d.UmGestione)), F("U.M. acquisto", Join(d.CodUmAcquisto, d.UmAcquisto)), F("U.M. vendita", Join(d.CodUmVendita, d.UmVendita)),
                F("Peso gestione", PrintValue.Number(d.PesoGestione)), F("Peso acquisto", PrintValue.Number(d.PesoAcquisto)), F("Peso vendita", PrintValue.Number(d.PesoVendita)),
                F("Dimensioni", $"{d.LunghezzaGest} × {d.LarghezzaGest} × {d.AltezzaGest}"), F("Prezzo acquisto", PrintValue.Number(d.PzzoAcquisto)), F("Prezzo vendita", PrintValue.Number(d.PzzoVendita)),
            ])),
        };
        // As with staff, each optional section needs the item's Show flag as well as the
        // selection.
        if (d.ShowCustomData && Sel(o, "dati-personalizzati")) sections.Add(Custom(cdata.ForArticolo(id, userId, datiP)));
        if (d.ShowReferences && Sel(o, "riferimenti")) sections.Add(References(references.ForOwner(4, id), o));
        if (d.ShowPromemoria && Sel(o, "promemoria")) sections.Add(Reminders(reminders.ForModule(PromemoriaModules.Articoli, id, userId, elevated)));
        if (d.ShowDocumenti && Sel(o, "documenti")) sections.Add(Documents(o, documents.ForModule(DocumentiModules.Articoli, id, userId, true), linked.ForModule(CollegatiModules.Articoli, id)));
        if (d.HasCollegamenti && Sel(o, "collegamenti")) sections.Add(Links(links.ForArticolo(id, userId)));
        // The title is the description, else the code, else "Scheda articolo".
        return Render(o, new(d.Descr ?? d.Cod ?? "Scheda articolo", d.Tipo, company.GetInfo().Name, o.IncludeLogo ? company.GetPrintLogo() : null, sections));
    }

    /// <summary>
    /// Prints a function record. Apart from links, its optional sections depend only on the user's
    /// selection, with no record-level flag.
    /// </summary>
    public GeneratedPrint Funzione(int id, RecordPrintOptions requested, int userId, bool elevated, bool datiP)
    {
        var o = requested.Normalize();
        var d = funzioni.FindById(id) ?? throw ApiException.NotFound("Funzione non trovata.");
        var sections = new List<RegistryPrintSection>
        {
            Section("anagrafica", "Funzione", Block("", [F("Codice", d.Cod), F("Descrizione", d.Descr), F("Stato", d.Attiva ? "Attiva" : "Non attiva"), F("Visualizza membri", d.VisualizzaMembri ? "Sì" : "No"), F("Note", d.Note)
            ])),
        };
        // Each member becomes a block titled with the employee name, or "Membro" when it is null.
        if (Sel(o, "membri")) sections.Add(new("membri", "Membri", [.. membri.ForFunzione(id).Select(m => Block(m.Dipendente ?? "Membro",
            [F("Tipo personale", m.TipoPersonale), F("Stato", m.Stato), F("Membro prioritario", m.PriorityMember ? "Sì" : "No")]))]));
        if (Sel(o, "dati-personalizzati")) sections.Add(Custom(cdata.ForFunzione(id, userId, datiP)));
        if (Sel(o, "riferimenti")) sections.Add(References(references.ForOwner(6, id), o));
        if (Sel(o, "promemoria")) sections.Add(Reminders(reminders.ForModule(PromemoriaModules.Funzioni, id, userId, elevated)));
        if (Sel(o, "documenti")) sections.Add(Documents(o, documents.ForModule(DocumentiModules.Funzioni, id, userId, true), linked.ForModule(CollegatiModules.Funzioni, id)));
        if (d.HasCollegamenti && Sel(o, "collegamenti")) sections.Add(Links(links.ForFunzione(id, userId)));
        // The code appears both as the title fallback and as the subtitle.
        return Render(o, new(d.Descr ?? d.Cod ?? "Scheda funzione", d.Cod, company.GetInfo().Name, o.IncludeLogo ? company.GetPrintLogo() : null, sections));
    }

    /// <summary>
    /// Prints a private-person record. This kind has no references section.
    /// </summary>
    public GeneratedPrint Privato(int id, RecordPrintOptions requested, int userId, bool elevated, bool datiP)
    {
        var o = requested.Normalize();
        var d = privati.FindById(id) ?? throw ApiException.NotFound("Privato non trovato.");
        var sections = new List<RegistryPrintSection>
        {
            Section("anagrafica", "Anagrafica", Block("",
            [
                F("Tipo", d.Tipo), F("Codice", d.Codice), F("Stato", d.Stato), F("Cognome", d.Cognome), F("Nome", d.Nome),
                F("Codice fiscale", d.CodiceFiscale), F("Sesso", d.Sesso), F("Stato civile", d.StatoCivile), F("Data di nascita", d.DataNascita),
                F("Luogo di nascita", d.LuogoNascita), F("Indirizzo", Join(d.Indirizzo, d.Cap, d.Comune, d.CodProvincia, d.Nazione)),
                F("Telefono", d.Telefono), F("Cellulare", d.Cellulare), F("Email", d.Email), F("Titolo di studio", d.TitoloDiStudio), F("Note", d.NoteBodyHtml),
            ])),
        };
        if (d.ShowCustomData && Sel(o, "dati-personalizzati")) sections.Add(Custom(cdata.ForPrivato(id, userId, datiP)));
        if (d.ShowPromemoria && Sel(o, "promemoria")) sections.Add(Reminders(reminders.ForModule(PromemoriaModules.Privati, id, userId, elevated)));
        if (d.ShowDocuments && Sel(o, "documenti")) sections.Add(Documents(o, documents.ForModule(DocumentiModules.Privati, id, userId, true), linked.ForModule(CollegatiModules.Privati, id)));
        if (d.HasCollegamenti && Sel(o, "collegamenti")) sections.Add(Links(links.ForPrivato(id, userId)));
        // As with staff, a record with no surname and no name is titled "Scheda privato".
        return Render(o, new(Join(d.Cognome, d.Nome) ?? "Scheda privato", d.Tipo, company.GetInfo().Name, o.IncludeLogo ? company.GetPrintLogo() : null, sections));
    }

    /// <summary>
    /// Prints an "other registry" record. Each optional section is allowed when its key appears in
    /// the record's VisibleTabs and the user selected that same key.
    /// </summary>
    public GeneratedPrint AltraAnagrafica(int id, RecordPrintOptions requested, int userId, bool elevated, bool datiP)
    {
        var o = requested.Normalize();
        // The photo is loaded by its own query and attached to the header block.
        var d = altre.Detail(id) ?? throw ApiException.NotFound("Altra anagrafica non trovata.");
        var sections = new List<RegistryPrintSection>
        {
            Section("anagrafica", "Anagrafica", Block("",
            [
                F("Codice", d.Cod), F("Descrizione", d.Descr), F("Tipo", d.Tipo), F("Stato", d.Stato), F("Referente", d.Referente), F("Responsabile", d.Responsabile),
                F("Ubicazione", d.Ubicazione), F("Fornitore", d.Fornitore), F("Proprietà", d.Proprieta), F("Identificativo", d.Identificativo),
                F("Data acquisto", d.DataAcquisto), F("Entrata in funzione", d.DataEntrataFunzione), F("Scadenza garanzia", d.DataScadenzaGaranzia), F("Dismissione", d.DataDismissione),
                F("Marca", d.Marca), F("Modello", d.Modello), F("Costruttore", d.Costruttore), F("Matricola", d.MatricolaCostruttore),
                F("Anno costruzione", d.AnnoCostruzione?.ToString()), F("Campo di misura", d.CampoMisura), F("Criteri di accettabilità", d.CriteriAccettabilita),
                F("Risoluzione", d.Risoluzione), F("Bene usato", d.BeneUsato ? "Sì" : "No"), F("Immateriale", d.Immateriale ? "Sì" : "No"),
                F("Marcatura CE", d.MarcaturaCe ? "Sì" : "No"), F("Note", d.NoteBodyHtml),
            ], altre.LoadFoto(id))),
        };
        if (d.VisibleTabs.Contains("dati-personalizzati") && Sel(o, "dati-personalizzati")) sections.Add(Custom(cdata.ForAltraAnagrafica(id, userId, datiP)));
        if (d.VisibleTabs.Contains("riferimenti") && Sel(o, "riferimenti")) sections.Add(References(references.ForOwner(22, id), o));
        if (d.VisibleTabs.Contains("promemoria") && Sel(o, "promemoria")) sections.Add(Reminders(reminders.ForModule(PromemoriaModules.AltreAnagrafiche, id, userId, elevated)));
        if (d.VisibleTabs.Contains("documenti") && Sel(o, "documenti")) sections.Add(Documents(o, documents.ForModule(DocumentiModules.AltreAnagrafiche, id, userId, true), linked.ForModule(CollegatiModules.AltreAnagrafiche, id)));
        // Scheduled maintenance entries and executed ones share one section. Scheduled entries
        // come first, then the register rows are appended.
        if (d.VisibleTabs.Contains("interventi") && Sel(o, "interventi"))
        {
            var view = altre.Interventi(id);
            // Frequency joins the number and the unit. For example, Frequenza 6 with UnitaMisura
            // "mesi" prints "6 · mesi", and a null frequency prints just the unit.
            var rows = view.Programma.Select(x => Block(x.Titolo ?? x.Tipo ?? "Intervento programmato", [
                F("Tipo", x.Tipo), F("Descrizione proposta", x.Note), F("Sequenza", x.Sequenza.ToString()), F("Ultima esecuzione", x.LastDataExec),
                F("Ultima chiusura", x.DataUltima), F("Prossima esecuzione", x.DataScadenza),
                F("Responsabile", x.Responsabile), F("Esecutore", x.Esecutore), F("Fornitore", x.Fornitore), F("Ripetizione", x.Ripetizione ? "Sì" : "No"),
                F("Frequenza", Join(x.Frequenza?.ToString(), x.UnitaMisura)), F("Continua", x.RipetizioneContinua ? "Sì" : "No"), F("Fine ripetizione", x.RipetiFinoA),
                F("Ore previste", PrintValue.Number(x.OreLavoroPreviste)), F("Giorni previsti", x.GiorniInterventoPrevisti?.ToString()), F("Costo fisso", PrintValue.Number(x.CostoFisso)),
                F("Notifica", x.NotificaScadenza ? "Sì" : "No"), F("Sospeso", x.Sospeso ? "Sì" : "No"),
            ])).ToList();
            // Executed jobs fall back to the title "Intervento eseguito", which keeps them apart
            // from scheduled ones in the shared list.
            rows.AddRange(view.Registro.Select(x => Block(x.Titolo ?? x.Tipo ?? "Intervento eseguito", [
                F("Stato", x.Stato), F("Tipo", x.Tipo), F("Data prevista", x.DataPrevista), F("Data esecuzione", x.DataExec),
                F("Responsabile", x.Responsabile), F("Esito", x.Esito), F("Costo", PrintValue.Number(x.CostoTotale)), F("Note chiusura", x.NoteChiusura),
            ])));
            sections.Add(new("interventi", "Interventi", rows));
        }
        if (d.VisibleTabs.Contains("collegamenti") && Sel(o, "collegamenti")) sections.Add(Links(links.ForAltraAnagrafica(id, userId)));
        return Render(o, new(d.Descr ?? d.Cod ?? "Altra anagrafica", d.Tipo, company.GetInfo().Name, o.IncludeLogo ? company.GetPrintLogo() : null, sections));
    }

    /// <summary>
    /// Prints the upcoming scheduled maintenance for an other-registry record as a single section,
    /// skipping entries flagged IsFather. The section list ignores the selection.
    /// </summary>
    public GeneratedPrint ProgrammaInterventi(int id, RecordPrintOptions requested)
    {
        var o = requested.Normalize();
        // The record is loaded only to check that it exists and to build the subtitle from its
        // code and description.
        var d = altre.Detail(id) ?? throw ApiException.NotFound("Altra anagrafica non trovata.");
        // When IsAdvance is set, the recurrence uses the advanced frequency and its type;
        // otherwise it uses the plain ones. For example, Frequenza 3 with IdTipoFrequenza 2 prints
        // "3 · mesi". An unknown type id drops the unit.
        var blocks = altre.Interventi(id).Programma.Where(x => !x.IsFather).Select(x => Block(x.Titolo ?? x.Tipo ?? "Intervento programmato", [
            F("Sequenza", x.Sequenza.ToString()), F("Tipo", x.Tipo), F("Prossima esecuzione", x.DataScadenza), F("Ultima esecuzione", x.LastDataExec),
            F("Responsabile", x.Responsabile), F("Esecutore", x.Esecutore), F("Fornitore", x.Fornitore),
            F("Ricorrenza", x.IsAdvance ? Join(x.AdvFrequenza?.ToString(), Frequency(x.IdTipoAdvFrequenza)) : Join(x.Frequenza?.ToString(), Frequency(x.IdTipoFrequenza))),
            F("Unità di misura", x.UnitaMisura), F("Valore", PrintValue.Number(x.Valore)), F("Ultimo valore", PrintValue.Number(x.LastValue)),
            F("Ore previste", PrintValue.Number(x.OreLavoroPreviste)), F("Giorni previsti", x.GiorniInterventoPrevisti?.ToString()),
            F("Costo fisso", PrintValue.Number(x.CostoFisso)), F("Sospeso", x.Sospeso ? "Sì" : "No"), F("Note", x.Note),
        ])).ToArray();
        // The title is fixed and the subtitle is "code · description", so the file name is the
        // same for every record.
        return Render(o, new($"Prossimi interventi programmati", Join(d.Cod, d.Descr), company.GetInfo().Name, o.IncludeLogo ? company.GetPrintLogo() : null,
            [new RegistryPrintSection("programma", "Programma interventi", blocks)]));
    }

    /// <summary>
    /// Prints a project. costiTutte is forwarded to the cost query. canViewRicavi both blanks the
    /// revenue field on phases and hides the revenue section.
    /// </summary>
    public GeneratedPrint Progetto(int id, RecordPrintOptions requested, int userId, bool elevated, bool datiP, bool costiTutte, bool canViewRicavi)
    {
        var o = requested.Normalize();
        var d = progetti.Detail(id) ?? throw ApiException.NotFound("Progetto non trovato.");
        // Customer and item print as null, which leaves them empty, when the project hides them.
        // The note falls back to plain text when there is no HTML body.
        var sections = new List<RegistryPrintSection>
        {
            Section("anagrafica", "Definizione", Block("",
            [
                F("Codice", d.Cod), F("Descrizione", d.Descr), F("Tipo", d.DescrTipoProgetto), F("Priorità", d.DescrPriorita), F("Responsabile", d.DescrResponsabile),
                F("Cliente", d.ShowCliente ? d.DescrCliente : null), F("Articolo", d.ShowArticolo ? d.DescrArticolo : null), F("Inizio previsto", d.DataInizioPrev),
                F("Fine prevista", d.DataFinePrev), F("Data inizio", d.DataInizio), F("Data fine", d.DataFine), F("Cartella documenti", d.DescrCartella),
                F("Cartella esterna", d.CartellaEsterna), F("Note", d.NoteBodyHtml ?? d.NoteTxt),
            ])),
        };
        if (d.ShowReferences && Sel(o, "riferimenti")) sections.Add(References(references.ForOwner(38, id), o));
        if (d.ShowCustomData && Sel(o, "dati-personalizzati")) sections.Add(Custom(cdata.ForProgetto(id, userId, datiP)));
        // Interfaces are titled by name, else the interface type, else "Interfaccia".
        if (d.VisInterfacce && Sel(o, "interfacce")) sections.Add(new("interfacce", "Interfacce", [.. progetti.Interfacce(id).Select(x => Block(x.Interfaccia ?? x.DescrTipoInterf ?? "Interfaccia",
            [F("Tipo", x.DescrTipoInterf), F("Descrizione", x.DescrInterf), F("Azienda", x.RagioneSociale), F("Contatto", x.Contatto), F("Funzione", x.Funzione),
             F("Dipendente", x.Dipendente), F("Costo previsto", PrintValue.Number(x.CostoPrevisto)), F("Amministratore", x.Admin ? "Sì" : "No")]))]));
        // Each phase is titled with its label. The planned revenue is nulled unless canViewRicavi
        // is set.
        if (d.VisFasi && Sel(o, "fasi")) sections.Add(new("fasi", "Fasi", [.. progetti.Fasi(id).Select(x => Block(x.Label,
            [F("Responsabile", x.Responsabile), F("Avanzamento", x.PercAvanzamento + "%"), F("Inizio previsto", x.DataInizioPrev),
             F("Fine prevista", x.DataFinePrev), F("Data inizio", x.DataInizio), F("Data fine", x.DataFine), F("Ore previste", PrintValue.Number(x.OrePrevTot)),
             F("Costi previsti", PrintValue.Number(x.CostiTot)), F("Ricavi previsti", canViewRicavi ? PrintValue.Number(x.RicaviPrevisti) : null)]))]));
        // Queries the phases again and skips those whose Riesame is "N". For each remaining phase
        // it loads the review checklist and prints one block per question, titled with the phase
        // label.
        if (d.VisFasi && Sel(o, "checklist-fasi"))
        {
            var blocks = new List<RegistryPrintBlock>();
            foreach (var fase in progetti.Fasi(id).Where(x => x.Riesame != "N"))
            {
                var doc = riesami.Load(id, fase.IdFase);
                // Outcome ids map to descriptions. ToDictionary throws if Esiti holds the same id
                // twice, and an id missing from the map prints a null outcome.
                var esiti = doc.Esiti.ToDictionary(x => x.Id, x => x.Descr);
                blocks.AddRange(doc.Rows.Select(x => Block(fase.Label,
                    [F("N.ro", x.NroRiga.ToString()), F("Riferimenti", x.Riferimenti), F("Domanda", x.DescrDomanda),
                     F("Esito", x.IdTipoEsito is int esito && esiti.TryGetValue(esito, out var descr) ? descr : null), F("Note", x.Note)])));
            }
            sections.Add(new RegistryPrintSection("checklist-fasi", "Checklist fasi", blocks));
        }
        // Reminders for a project depend on the VisEventi flag rather than on a dedicated reminder
        // flag.
        if (d.VisEventi && Sel(o, "promemoria")) sections.Add(Reminders(reminders.ForModule(PromemoriaModules.Progetti, id, userId, elevated)));
        if (d.VisAttivita && Sel(o, "attivita")) sections.Add(new("attivita", "Attività", [.. progetti.Attivita(id).Select(x => Block(x.DescrAttivita ?? x.DescrTipoAttivita ?? "Attività",
            [F("Tipo", x.DescrTipoAttivita), F("Data", x.DataAttivita), F("Dipendente", x.DescrDipendente), F("Fase", x.FaseLabel), F("Ore", PrintValue.Number(x.Ore)), F("Importo", PrintValue.Number(x.Importo))]))]));
        // Costs are filtered by the user and by costiTutte inside the repository. Each row falls
        // back to the cost type, then to "Costo", for its title.
        if (d.VisCosti && Sel(o, "costi")) sections.Add(new("costi", "Costi", [.. progetti.Costi(id, userId, costiTutte).Select(x => Block(x.DescrCosto ?? x.DescrTipoCosto ?? "Costo",
            [F("Tipo", x.DescrTipoCosto), F("Data", x.Data), F("Fase", x.FaseLabel), F("Articolo", x.DescrArticolo), F("Dipendente", x.DescrDipendente),
             F("Quantità", PrintValue.Number(x.Qta)), F("Prezzo", PrintValue.Number(x.Prezzo)), F("Importo", PrintValue.Number(x.Importo))]))]));
        // Revenue needs the cost flag, the revenue permission and the selection all together.
        if (d.VisCosti && canViewRicavi && Sel(o, "ricavi")) sections.Add(new("ricavi", "Ricavi", [.. progetti.Ricavi(id).Select(x => Block(x.DescrRicavo ?? x.DescrTipoRicavo ?? "Ricavo",
            [F("Tipo", x.DescrTipoRicavo), F("Data", x.Data), F("Fase", x.FaseLabel), F("Articolo", x.DescrArticolo), F("Dipendente", x.DescrDipendente),
             F("Quantità", PrintValue.Number(x.Qta)), F("Prezzo", PrintValue.Number(x.Prezzo)), F("Importo", PrintValue.Number(x.Importo))]))]));
        if (d.VisDocumenti && Sel(o, "documenti")) sections.Add(Documents(o, documents.ForModule(DocumentiModules.Progetti, id, userId, true), linked.ForModule(CollegatiModules.Progetti, id)));
        if (d.ShowCollegamenti && Sel(o, "collegamenti")) sections.Add(Links(links.ForProgetto(id, userId)));
        // The title is the description, else the code, else "Progetto", with the project type as
        // subtitle.
        return Render(o, new(d.Descr ?? d.Cod ?? "Progetto", d.DescrTipoProgetto, company.GetInfo().Name, o.IncludeLogo ? company.GetPrintLogo() : null, sections));
    }

    /// <summary>
    /// Prints an event. It loads the event with a second argument of 0 and throws not-found when
    /// there is none.
    /// </summary>
    public GeneratedPrint Evento(int id, RecordPrintOptions requested, int userId, bool elevated, bool datiP)
    {
        var o = requested.Normalize();
        var d = eventi.FindEvento(id, 0) ?? throw ApiException.NotFound("Evento non trovato.");
        // The header block is built directly rather than through Block so it can pass extra flags.
        // Title and description are marked with true. The description is nulled when
        // ShowDefinizione is false. The block image is the first base64 data image found in the
        // description HTML, and is left out with it.
        var sections = new List<RegistryPrintSection>
        {
            Section("anagrafica", "Evento", new RegistryPrintBlock("", [
                new RegistryPrintField("Titolo", d.Titolo, true), F("Numero", d.Nro), F("Stato", d.Stato), F("Data evento", PrintValue.Date(d.DataEvento)),
                F("Data chiusura", PrintValue.Date(d.DataChiusura)), F("Classe", d.DescrClasse), F("Tipologia", d.DescrTipologia), F("Modello", d.Modello), F("Gravità", d.Gravita),
                F("Ambito", d.DescrAmbito), F("Responsabile", d.Responsabile), F("Proposto da", d.PropostoDa), new RegistryPrintField("Descrizione", d.ShowDefinizione ? d.DescrEventoHtml : null, true)],
                DataImage(d.ShowDefinizione ? d.DescrEventoHtml : null), false, false, true)),
        };
        if (d.ShowRiferimenti && Sel(o, "riferimenti")) sections.Add(References(references.ForOwner(14, id), o));
        if (d.ShowDatiPersonalizzati && Sel(o, "dati-personalizzati")) sections.Add(Custom(cdata.ForEvento(id, userId, datiP)));
        if (d.ShowPromemoria && Sel(o, "promemoria")) sections.Add(Reminders(reminders.ForModule(PromemoriaModules.Eventi, id, userId, elevated)));
        // Each disposition adds its own block, followed right away by the blocks of its checklist
        // questions. This costs one checklist query per disposition.
        if (d.ShowDisposizioni && Sel(o, "disposizioni"))
        {
            var blocks = new List<RegistryPrintBlock>();
            foreach (var x in eventi.FindDisposizioni(id))
            {
                blocks.Add(DispositionBlock(x));
                var ckl = eventi.FindDomande(id, x.Id);
                // Outcome options are keyed by id. GetValueOrDefault then prints null for any
                // IdResultType that has no option.
                var esiti = ckl.Options.ToDictionary(e => e.Id, e => e.Descr);
                // Question blocks are titled "Checklist · " plus the disposition description, else
                // its type, else its row number written with the invariant culture.
                blocks.AddRange(ckl.Domande.Select(q => Block("Checklist · " + (x.Descr ?? x.Tipo ?? x.NroRiga.ToString(CultureInfo.InvariantCulture)),
                    [F("N.ro", q.NroRiga.ToString(CultureInfo.InvariantCulture)), F("Riferimenti", q.Riferimenti), F("Domanda", q.Descr), F("Esito", esiti.GetValueOrDefault(q.IdResultType)), F("Obbligatoria", q.Mandatory ? "Sì" : "No"), F("Note", q.Note), F("Evento collegato", q.ChildNro)])));
            }
            sections.Add(new("disposizioni", "Disposizioni", blocks));
        }
        // Costs are titled by note, else type, else "Costo". The item joins code and description,
        // as in "C1 · Vite".
        if (d.ShowCosti && Sel(o, "costi")) sections.Add(new("costi", "Costi", [.. eventi.FindCosti(id).Select(x => Block(x.Note ?? x.TipoCosto ?? "Costo", [F("Tipo", x.TipoCosto),
            F("Data", PrintValue.Date(x.Data)), F("Dipendente", x.Dipendente), F("Articolo", Join(x.CodArticolo, x.DescrArticolo)),
            F("Ore", PrintValue.Number(x.Ore)), F("Prezzo", PrintValue.Number(x.Prezzo)), F("Importo", PrintValue.Number(x.Importo))]))]));
        if (d.ShowDocumenti && Sel(o, "documenti")) sections.Add(Documents(o, documents.ForModule(DocumentiModules.Eventi, id, userId, true), linked.ForModule(CollegatiModules.Eventi, id)));
        if (d.HasCollegamenti && Sel(o, "collegamenti")) sections.Add(Links(links.ForEvento(id, userId)));
        // The instructions section is added last, after the links, so it prints at the end of the
        // sheet.
        if (d.ShowIstruzioni && Sel(o, "istruzioni")) sections.Add(Section("istruzioni", "Istruzioni", Block("", [F("Istruzioni", d.InstructionsHtml)])));
        // The title joins the event number and title. When both are blank it is simply "Evento".
        return Render(o, new(Join(d.Nro, d.Titolo) ?? "Evento", d.DescrClasse, company.GetInfo().Name, o.IncludeLogo ? company.GetPrintLogo() : null, sections));
    }
    /// <summary>
    /// Turns each custom-data section into one block. A null section name becomes an empty title, a
    /// null field name becomes "Dato", and values are formatted by PrintValue.Cdata.
    /// </summary>
    private static RegistryPrintSection Custom(IReadOnlyList<CdataSection> source) => new("dati-personalizzati", "Dati personalizzati",
        [.. source.Select(s => Block(s.Name ?? "", [.. s.Fields.Select(f => F(f.Name ?? "Dato", PrintValue.Cdata(f)))]))]);
    /// <summary>
    /// Delegates all reference formatting to ReferencePrint.Section, which produces the section
    /// from the view alone.
    /// </summary>
    private static RegistryPrintSection References(RiferimentiView source, RecordPrintOptions o) => ReferencePrint.Section(source);
    /// <summary>
    /// One block per reminder titled "#Numero Tipo". The date is joined with the start time, for
    /// example "01/02 · 09:00", or prints alone when the time is blank.
    /// </summary>
    private static RegistryPrintSection Reminders(IReadOnlyList<Promemoria.Promemoria> source) => new("promemoria", "Lista promemoria",
        [.. source.Select(p => Block($"#{p.Numero} {p.Tipo}", [F("Data", Join(p.Data, p.OrarioInizio)), F("Descrizione", p.Descrizione), F("Stato", p.Stato), F("Esecutore", p.Esecutore)]))]);
    /// <summary>
    /// Returns the "documenti" section even when both lists are excluded or empty, in which case it
    /// has no blocks. Linked documents always come before communication documents.
    /// </summary>
    private static RegistryPrintSection Documents(RecordPrintOptions o, IReadOnlyList<Documento> communication, IReadOnlyList<DocCollegatoRow> linked)
    {
        var rows = new List<RegistryPrintBlock>();
        if (o.IncludeLinkedDocuments) rows.AddRange(linked.Select(d => Block("Documento collegato", [F("Codice", d.Cod), F("Descrizione", d.Descr), F("Tipo", d.TipoDocumento),
            F("Revisione", d.NroRevisione.ToString()), F("Ubicazione", d.Ubicazione)])));
        if (o.IncludeCommunicationDocuments) rows.AddRange(communication.Select(d => Block("Documento comunicazione", [F("Descrizione", d.Descrizione), F("Estensione", d.Ext),
            F("Gruppo", d.Gruppo), F("Data", d.DataCreazione)])));
        return new RegistryPrintSection("documenti", "Documenti", rows);
    }
    /// <summary>
    /// Flattens every link group into blocks: one block per row, titled with the group's type name.
    /// The fields follow the group's column order, and each value is looked up by the column's
    /// field name. A missing key prints null.
    /// </summary>
    private static RegistryPrintSection Links(CollegamentiView source) => new("collegamenti", "Collegamenti",
        [.. source.Gruppi.SelectMany(g => g.Rows.Select(r => Block(g.RefTypeName, [.. g.Columns.Select(c => F(c.Caption, LinkValue(r.Values.GetValueOrDefault(c.Field), c.DataType)))])))]);
    /// <summary>
    /// These helpers only shorten the section, block and field constructors used throughout the
    /// class.
    /// </summary>
    private static RegistryPrintSection Section(string key, string title, params RegistryPrintBlock[] blocks) => new(key, title, blocks);
    private static RegistryPrintBlock Block(string title, IReadOnlyList<RegistryPrintField> fields) => new(title, fields);
    private static RegistryPrintBlock Block(string title, IReadOnlyList<RegistryPrintField> fields, byte[]? image) => new(title, fields, image);
    private static RegistryPrintField F(string label, string? value) => new(label, value);
    /// <summary>
    /// Membership is case-insensitive, so a requested "Documenti" matches the key "documenti".
    /// </summary>
    private static bool Sel(RecordPrintOptions o, string key) => o.Sections.Contains(key, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Drops null and whitespace parts and joins the rest with " · ". For example, ("Via A", null,
    /// " ", "X") gives "Via A · X". It returns null rather than "" when nothing is left, so the
    /// field prints as absent.
    /// </summary>
    private static string? Join(params string?[] values)
    {
        var joined = string.Join(" · ", values.Where(v => !string.IsNullOrWhiteSpace(v)));
        return joined.Length == 0 ? null : joined;
    }

    /// <summary>
    /// Maps frequency type ids 1 to 4 to the plural unit words. Any other id, or null, gives null,
    /// which Join then drops.
    /// </summary>
    private static string? Frequency(int? id) => id switch { 1 => "anni", 2 => "mesi", 3 => "settimane", 4 => "giorni", _ => null };
    /// <summary>
    /// Formats a link cell. Null and DBNull give null. DateTime, decimal, double and float are
    /// formatted by their runtime type, and float is widened to double first. Anything else becomes
    /// an invariant-culture string and is then formatted by the column's declared data type,
    /// compared case-insensitively. For example, "1" with dataType "Boolean" goes through
    /// PrintValue.Flag. Blank text gives null.
    /// </summary>
    public static string? LinkValue(object? value, string? dataType) => value switch
    {
        null or DBNull => null,
        DateTime d => PrintValue.Date(d),
        decimal n => PrintValue.Number(n),
        double n => PrintValue.Number(n),
        float n => PrintValue.Number((double)n),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture) is not { } text || string.IsNullOrWhiteSpace(text) ? null
            : string.Equals(dataType, "boolean", StringComparison.OrdinalIgnoreCase) ? PrintValue.Flag(text)
            : string.Equals(dataType, "number", StringComparison.OrdinalIgnoreCase) ? PrintValue.Number(text)
            : string.Equals(dataType, "date", StringComparison.OrdinalIgnoreCase) ? PrintValue.Date(text)
            : text,
    };

    /// <summary>
    /// Trims and upper-cases the code before matching, so " y " gives "Positivo". An unmatched code
    /// returns the original value untouched, including its spaces. Null stays null.
    /// </summary>
    internal static string? DisposizioneOutcome(string? value) => value?.Trim().ToUpperInvariant() switch
    {
        "Y" => "Positivo",
        "N" => "Negativo",
        "M" => "Attuata",
        _ => value,
    };

    /// <summary>
    /// Builds a disposition block in a fixed order: type, executor and planned date; then outcome
    /// on a new row; then the time fields; then checklist state, actual date and closing notes.
    /// </summary>
    internal static RegistryPrintBlock DispositionBlock(EventoDisposizione x)
    {
        RegistryPrintField[] schedule =
        [
            F("Dalle", PrintValue.Time(x.OraPrevista)),
            F("Alle", PrintValue.Time(x.OrarioFine)),
            F("Ore", PrintValue.Number(x.Ore)),
        ];
        // Only the first non-empty time field starts a new row. For example, with no start time
        // but an end of "17:00", index 1 ("Alle") gets NewRow. When all three are empty the index
        // is -1 and no field is flagged.
        var scheduleStart = Array.FindIndex(schedule, f => !string.IsNullOrWhiteSpace(f.Value));
        if (scheduleStart >= 0) schedule[scheduleStart] = schedule[scheduleStart] with { NewRow = true };
        var fields = new List<RegistryPrintField>
        {
            F("Tipo", x.Tipo),
            F("Esecutore", x.Esecutore),
            F("Data prevista", PrintValue.Date(x.DataPrevista)),
            new("Esito", DisposizioneOutcome(x.Esito), NewRow: true),
        };
        fields.AddRange(schedule);
        fields.AddRange([
            F("Checklist", ChecklistState(x.StatoCkl)),
            F("Data effettiva", PrintValue.Date(x.DataEffettiva)),
            new("Note chiusura", x.NoteChiusura, true),
        ]);
        // The title falls back to the type, then to "Disposizione {NroRiga}". The block has no
        // image and passes the same trailing flags as the event header block.
        return new(x.Descr ?? x.Tipo ?? $"Disposizione {x.NroRiga}", fields, null, false, false, true);
    }

    /// <summary>
    /// Trims and upper-cases the code. "1" and "2" both mean in progress. Null, or any code not
    /// listed, prints "Non presente" rather than null.
    /// </summary>
    public static string? ChecklistState(string? code) => code?.Trim().ToUpperInvariant() switch
    {
        "C" => "Compilata",
        "A" => "Da compilare",
        "1" or "2" => "In compilazione",
        _ => "Non presente",
    };

    /// <summary>
    /// Pulls the first inline base64 image out of an HTML fragment. Blank HTML, no match, or
    /// undecodable base64 all return null instead of throwing.
    /// </summary>
    private static byte[]? DataImage(string? html)
    {
        if (string.IsNullOrWhiteSpace(html)) return null;
        // The capture stops at the closing quote of the src attribute and only the first img tag
        // is used. Only data URIs with a base64 marker match, and the matching ignores case.
        var match = Regex.Match(html, """<img[^>]+src\s*=\s*['\"]data:image/[^;]+;base64,(?<data>[^'\"]+)""", RegexOptions.IgnoreCase);
        if (!match.Success) return null;
        // The captured text is HTML-decoded before base64 decoding, in case the attribute value
        // carries entities. A FormatException from bad base64 is swallowed into null.
        try { return Convert.FromBase64String(System.Net.WebUtility.HtmlDecode(match.Groups["data"].Value)); }
        catch (FormatException) { return null; }
    }
    /// <summary>
    /// Builds the download file name from the title, replacing every character that is invalid in
    /// file names with '_', so "A/B" becomes "A_B". A format equal to "docx" produces Word with the
    /// Office Open XML MIME type; any other value produces a PDF.
    /// </summary>
    private static GeneratedPrint Render(RecordPrintOptions o, RegistryPrintData data)
    {
        var file = string.Concat(data.Title.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        return o.Format == "docx"
            ? new(RegistryPrintRenderer.Docx(o, data), file + ".docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document")
            : new(RegistryPrintRenderer.Pdf(o, data), file + ".pdf", "application/pdf");
    }
}
