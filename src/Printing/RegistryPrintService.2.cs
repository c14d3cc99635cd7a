/*
 * Turns single registry records (org charts, work orders, staff, items, functions, private
 * persons, other records, projects and events) into a downloadable PDF or DOCX print. Each public
 * method normalizes the requested options, loads the record or throws a not-found error, and
 * builds an ordered list of sections made of titled blocks of label/value fields. Optional
 * sections are added only when the caller selected their key and, for most records, when the
 * record's own visibility flag allows it. The shared static helpers format values and build
 * sections, and Render picks the output format and file name.
 */
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using Syrilio.Cdata;
using Syrilio.Clifor;
using Syrilio.Collegamenti;
using Syrilio.Collegati;
using Syrilio.Company;
using Syrilio.Documenti;
using Syrilio.Evento;
using Syrilio.Funzioni;
using Syrilio.Promemoria;
using Syrilio.Qualificazione;
using Syrilio.Articoli;
using Syrilio.AltreAnagrafiche;
using Syrilio.Common;
using Syrilio.Interventi;
using Syrilio.Organigrammi;
using Syrilio.Personale;
using Syrilio.Privati;
using Syrilio.Progetti;
using Syrilio.Riferimenti;

namespace Syrilio.Printing;

/// <summary>
/// Holds only the repositories and services passed to its primary constructor, with no other
/// fields. Each public method is independent and takes everything else through its arguments.
/// </summary>
public sealed class RegistryPrintService(
    PersonaleRepository personale,ArticoloRepository articoli,CompanyRepository company,CdataRepository cdata,
    RiferimentiRepository references,PromemoriaRepository reminders,DocumentiRepository documents,
    CollegatiRepository linked,CollegamentiRepository links,FunzioneRepository funzioni,MembriRepository membri,
    PrivatoRepository privati,AltreAnagraficheRepository altre,ProgettiRepository progetti,EventiRepository eventi,
    CarrieraRepository carriere,PersonaleWriteRepository personaleWrite,ArticoloWriteRepository articoliWrite,
    RiesamiWriteService riesami,InterventiRepository interventi,OrganigrammaRepository organigrammi)
{
    /// <summary>
    /// Prints an org chart: the chart as image pages, then reminders and notes.
    /// </summary>
    public GeneratedPrint Organigramma(int id,RecordPrintOptions requested,int userId,bool elevated)
    {
        // The options are normalized before any Sel check, so every later section test reads the
        // normalized list.
        var o=requested.Normalize(); var h=organigrammi.Header(id)??throw ApiException.NotFound("Organigramma non trovato.");
        var s=new List<RegistryPrintSection>();
        if(Sel(o,"grafico")){
            // The chart comes back as one image per page, split according to the style and page
            // setting in the options.
            var pages=OrganigrammaPrintChart.RenderPages(organigrammi.Grafico(id),o.Style,o.ChartPages);
            // One untitled block per page image with no fields. The fifth argument is true for
            // every page after the first (index>0), so only the first page block has it false.
            s.Add(new("grafico","Organigramma",pages.Select((image,index)=>new RegistryPrintBlock("",[],image,true,index>0,false)).ToArray()));
        }
        if(Sel(o,"promemoria")) s.Add(Reminders(reminders.ForModule(PromemoriaModules.Organigrammi,id,userId,elevated)));
        // Notes are skipped when blank even if the "note" key is selected, so no empty notes
        // section appears.
        if(Sel(o,"note") && !string.IsNullOrWhiteSpace(h.Note)) s.Add(Section("note","Note",Block("",[F("Note",h.Note)])));
        // The header title falls back to "Organigramma {id}" when the description is null. The
        // logo is fetched only when IncludeLogo is set.
        return Render(o,new(h.Descr??$"Organigramma {id}",h.Attivo?"Attivo":"Non attivo",company.GetInfo().Name,o.IncludeLogo?company.GetPrintLogo():null,s));
    }

    /// <summary>
    /// Loads the work order with a fixed capabilities object and hands the detail to
    /// RenderIntervento. A missing record throws a not-found error before any printing work starts.
    /// </summary>
    public GeneratedPrint Intervento(int id,RecordPrintOptions requested,int userId,bool elevated,bool datiP)
    {
        var d=interventi.Detail(id,new InterventoCapabilities(false,false,false,false,true,null))??throw ApiException.NotFound("Intervento non trovato.");
        return RenderIntervento(d,requested,userId,datiP);
    }

    /// <summary>
    /// The "intervento" and "bene" sections are always printed. Every other section depends on its
    /// selected key, and some also on a flag of the detail.
    /// </summary>
    private GeneratedPrint RenderIntervento(InterventoDetail d,RecordPrintOptions requested,int userId,bool datiP)
    {
        var o=requested.Normalize();
        var id=d.Id; var f=d.Form;
        var sections=new List<RegistryPrintSection>{
            Section("intervento","Intervento",Block("",[F("Numero",d.Id.ToString()),F("Stato",d.Stato),F("Tipo operazione",d.TipoOperazione),F("Titolo",f.Titolo),F("Richiesta del",f.Data),F("Ora richiesta",f.OraRichiesta),F("Data prevista",f.DataPrevista),F("Fine prevista",f.DataFinePrevista),F("Inizio effettivo",f.DataInizioEffettivo),F("Data esecuzione",f.DataEsecuzione),F("Ora esecuzione",f.OraEsecuzione),F("Richiedente",d.Richiedente),F("Responsabile",d.Responsabile),F("Esecutore",d.Esecutore),F("Fornitore",d.Fornitore),F("Attuazione",d.Attuazione),F("Esito",d.Esito),F("Descrizione",f.DescrizioneHtml),F("Note chiusura",d.NoteChiusura),F("Costo fisso",Dec(f.CostoFisso)),F("Costo totale",Dec(d.CostoTotale)),F("Ore previste",Dec(f.OrePreviste)),F("Ore effettive",Dec(f.OreEffettive))])),
            Section("bene","Infrastruttura e/o strumento",Block("",[F("Tipo",d.TipoCespite),F("Cespite",d.Cespite),F("Identificativo",d.NumeroIdentificazione),F("Ubicazione",d.Ubicazione),F("Responsabile",d.ResponsabileBene),F("Referente",d.ReferenteBene),F("Proprietario",d.Proprietario)]))
        };
        if(d.ShowCustomData && Sel(o,"dati-personalizzati")) sections.Add(Custom(cdata.ForIntervento(id,userId,datiP)));
        // The numeric owner code is passed to the references lookup as is, together with the work
        // order id.
        if(d.ShowRiferimenti && Sel(o,"riferimenti")) sections.Add(References(references.ForOwner(23,id,null),o));
        // Each cost row becomes one block titled by article, then cost type, then "Costo". Amounts
        // go through Dec, so 12.5 prints as "12.5".
        if(Sel(o,"costi")) sections.Add(new("costi","Costi",d.Costi.Select(x=>Block(x.Articolo??x.TipoCosto??"Costo",[F("Data",x.Data),F("Codice",x.CodArticolo),F("Tipo",x.TipoCosto),F("Descrizione",x.Descrizione),F("Dipendente",x.Dipendente),F("Quantità",Dec(x.Quantita)),F("U.M.",x.CodUm),F("Prezzo",Dec(x.Prezzo)),F("Importo",Dec(x.Importo))])).ToArray()));
        // The outcome label is looked up by matching ResultTypeId against the Id of the
        // ChecklistResults entries. It is null when the row has no id or no entry matches, and F
        // then carries a null value.
        if(Sel(o,"checklist")) sections.Add(new("checklist","Checklist",d.Checklist.Select(x=>Block($"{x.NroRiga}. {x.Riferimenti}",[F("Domanda",x.Descrizione),F("Esito",x.ResultTypeId is {} eid?d.ChecklistResults.FirstOrDefault(v=>v.Id==eid)?.Descr:null),F("Note/Osservazioni",x.Note),F("Dato personalizzato",x.CdataDescrizione)])).ToArray()));
        if(Sel(o,"materiali")) sections.Add(new("materiali","Materiali checklist",d.MaterialChecklist.Select(x=>Block(x.Descrizione??x.Modulo??"Materiale",[F("Modulo",x.Modulo),F("Obbligatorio",x.Obbligatorio?"Sì":"No"),F("Presa visione",x.PresaVisione?"Sì":"No"),F("Note",x.Note)])).ToArray()));
        // Both document lists are always loaded. Documents then decides from the options which of
        // them are printed.
        if(Sel(o,"documenti")) sections.Add(Documents(o,documents.ForModule(DocumentiModules.Interventi,id,userId,true),linked.ForModule(CollegatiModules.Interventi,id)));
        if(d.HasCollegamenti && Sel(o,"collegamenti")) sections.Add(Links(links.ForIntervento(id,userId)));
        return Render(o,new(f.Titolo??$"Intervento {id}",d.TipoOperazione,company.GetInfo().Name,o.IncludeLogo?company.GetPrintLogo():null,sections));
    }

    /// <summary>
    /// Prints a staff record. The "anagrafica" section is always present and carries the photo, and
    /// each optional section needs both its Show flag and its selected key.
    /// </summary>
    public GeneratedPrint Personale(int id,RecordPrintOptions requested,int userId,bool elevated,bool datiP)
    {
        var o=requested.Normalize(); var p=personale.FindById(id)??throw ApiException.NotFound("Dipendente non trovato.");
        // Join merges place and address parts with " · " and drops blank parts. A record with only
        // a town and a country gives "town · country".
        var sections=new List<RegistryPrintSection>{Section("anagrafica","Anagrafica",Block("",[F("Tipo",p.Tipo),F("Matricola",p.Matricola),F("Stato",p.Stato),F("Cognome",p.Cognome),F("Nome",p.Nome),F("Codice fiscale",p.CodiceFiscale),F("Sesso",p.Sesso),F("Stato civile",p.StatoCivile),F("Data di nascita",p.DataNascita),F("Luogo di nascita",Join(p.LuogoNascita,p.CodProvinciaNascita,p.CodStatoNascita)),F("Indirizzo",Join(p.Indirizzo,p.Cap,p.Comune,p.CodProvincia,p.Nazione)),F("Telefono",p.Telefono),F("Cellulare",p.Cellulare),F("Email personale",p.Email),F("Email aziendale",p.EmailSecondaria),F("Telefono aziendale",p.TelefonoAz),F("Cellulare aziendale",p.CellulareAz),F("Tipo rapporto",p.TipoRapporto),F("Part-time",p.PartTime?"Sì":"No"),F("Data assunzione",p.DataAssunzione),F("Scadenza prova",p.DataScadenzaProva),F("Data cessazione",p.DataCessazione),F("Titolo di studio",p.TitoloDiStudio),F("Reparto",p.Reparto),F("Note",p.NoteBodyHtml)],personaleWrite.LoadFoto(id)))};
        if(p.ShowCustomData && Sel(o,"dati-personalizzati")) sections.Add(Custom(cdata.ForPersonale(id,userId,datiP)));
        if(p.ShowReferences && Sel(o,"riferimenti")) sections.Add(References(references.ForOwner(7,id,null),o));
        // The career section lists the history rows first, followed by one block per currently
        // held function, both merged into one array.
        if(p.ShowCareer && Sel(o,"carriera")) sections.Add(new("carriera","Carriera",[..carriere.ForDipendente(id).Select(x=>Block(x.Funzione??"Carriera",[F("Dal",x.DaData),F("Al",x.AData),F("Contratto",x.Qualifica),F("Note",x.Note)])),..carriere.FunzioniRicoperte(id).Select(x=>Block("Funzione attualmente ricoperta",[F("Funzione",x.Descr)]))]));
        if(p.ShowScope && Sel(o,"ambiti")) sections.Add(new("ambiti","Ambiti",personale.Caratterizzazioni(id).Select(x=>Block(x.Gruppo??"Ambito",[F("Caratterizzazione",x.Descr)])).ToArray()));
        if(p.ShowPromemoria && Sel(o,"promemoria")) sections.Add(Reminders(reminders.ForModule(PromemoriaModules.Personale,id,userId,elevated)));
        if(p.ShowDocuments && Sel(o,"documenti")) sections.Add(Documents(o,documents.ForModule(DocumentiModules.Personale,id,userId,true),linked.ForModule(CollegatiModules.Personale,id)));
        if(p.HasCollegamenti && Sel(o,"collegamenti")) sections.Add(Links(links.ForPersonale(id,userId)));
        // The header title is "Cognome · Nome" through Join, and "Scheda personale" only when both
        // names are blank.
        return Render(o,new(Join(p.Cognome,p.Nome)??"Scheda personale",p.Tipo,company.GetInfo().Name,o.IncludeLogo?company.GetPrintLogo():null,sections));
    }

    /// <summary>
    /// Prints an item: the master data with photo and the technical data are always present, and
    /// the optional sections are gated by the item's flags.
    /// </summary>
    public GeneratedPrint Articolo(int id,RecordPrintOptions requested,int userId,bool elevated,bool datiP)
    {
        var o=requested.Normalize(); var a=articoli.FindById(id)??throw ApiException.NotFound("Articolo non trovato.");
        // Weights and prices are doubles and so go through Num, while units of measure join code
        // and description through Join.
        var sections=new List<RegistryPrintSection>{Section("anagrafica","Anagrafica",Block("",[F("Codice",a.Cod),F("Descrizione",a.Descr),F("Stato",a.Stato),F("Tipo",a.Tipo),F("Categoria",a.Categoria),F("Famiglia",a.Famiglia),F("Marca",a.Marca),F("Produttore",a.Produttore),F("Origine",a.InternalExternalDescr),F("Articolo di acquisto",a.ArtAcquisto?"Sì":"No"),F("Articolo di vendita",a.ArtVendita?"Sì":"No"),F("Note",a.NoteBodyHtml)],articoliWrite.LoadFoto(id))),
            Section("dati-tecnici","Dati tecnici",Block("",[F("U.M. gestione",Join(a.CodUmGestione,a.UmGestione)),F("U.M. acquisto",Join(a.CodUmAcquisto,a.UmAcquisto)),F("U.M. vendita",Join(a.CodUmVendita,a.UmVendita)),F("Peso gestione",Num(a.PesoGestione)),F("Peso acquisto",Num(a.PesoAcquisto)),F("Peso vendita",Num(a.PesoVendita)),F("Dimensioni",$"{a.LunghezzaGest} × {a.LarghezzaGest} × {a.AltezzaGest}"),F("Prezzo acquisto",Num(a.PzzoAcquisto)),F("Prezzo vendita",Num(a.PzzoVendita))]))};
        if(a.ShowCustomData && Sel(o,"dati-personalizzati")) sections.Add(Custom(cdata.ForArticolo(id,userId,datiP)));
        if(a.ShowReferences && Sel(o,"riferimenti")) sections.Add(References(references.ForOwner(4,id,null),o));
        if(a.ShowPromemoria && Sel(o,"promemoria")) sections.Add(Reminders(reminders.ForModule(PromemoriaModules.Articoli,id,userId,elevated)));
        if(a.ShowDocumenti && Sel(o,"documenti")) sections.Add(Documents(o,documents.ForModule(DocumentiModules.Articoli,id,userId,true),linked.ForModule(CollegatiModules.Articoli,id)));
        if(a.HasCollegamenti && Sel(o,"collegamenti")) sections.Add(Links(links.ForArticolo(id,userId)));
        return Render(o,new(a.Descr??a.Cod??"Scheda articolo",a.Tipo,company.GetInfo().Name,o.IncludeLogo?company.GetPrintLogo():null,sections));
    }

    /// <summary>
    /// Prints a function. Unlike the other records, members, custom data, references, reminders and
    /// documents depend only on the selected keys, while links also need HasCollegamenti.
    /// </summary>
    public GeneratedPrint Funzione(int id,RecordPrintOptions requested,int userId,bool elevated,bool datiP)
    {
        var o=requested.Normalize(); var f=funzioni.FindById(id)??throw ApiException.NotFound("Funzione non trovata.");
        var sections=new List<RegistryPrintSection>{Section("anagrafica","Funzione",Block("",[F("Codice",f.Cod),F("Descrizione",f.Descr),F("Stato",f.Attiva?"Attiva":"Non attiva"),F("Visualizza membri",f.VisualizzaMembri?"Sì":"No"),F("Note",f.Note)]))};
        // One block per member, titled by the employee name with "Membro" as the fallback.
        if(Sel(o,"membri")) sections.Add(new("membri","Membri",membri.ForFunzione(id).Select(m=>Block(m.Dipendente??"Membro",[F("Tipo personale",m.TipoPersonale),F("Stato",m.Stato),F("Membro prioritario",m.PriorityMember?"Sì":"No")])).ToArray()));
        if(Sel(o,"dati-personalizzati")) sections.Add(Custom(cdata.ForFunzione(id,userId,datiP)));
        if(Sel(o,"riferimenti")) sections.Add(References(references.ForOwner(6,id,null),o));
        if(Sel(o,"promemoria")) sections.Add(Reminders(reminders.ForModule(PromemoriaModules.Funzioni,id,userId,elevated)));
        if(Sel(o,"documenti")) sections.Add(Documents(o,documents.ForModule(DocumentiModules.Funzioni,id,userId,true),linked.ForModule(CollegatiModules.Funzioni,id)));
        if(f.HasCollegamenti && Sel(o,"collegamenti")) sections.Add(Links(links.ForFunzione(id,userId)));
        return Render(o,new(f.Descr??f.Cod??"Scheda funzione",f.Cod,company.GetInfo().Name,o.IncludeLogo?company.GetPrintLogo():null,sections));
    }

    /// <summary>
    /// Prints a private person, following the same pattern as the staff print with fewer sections
    /// and no photo.
    /// </summary>
    public GeneratedPrint Privato(int id,RecordPrintOptions requested,int userId,bool elevated,bool datiP)
    {
        var o=requested.Normalize(); var p=privati.FindById(id)??throw ApiException.NotFound("Privato non trovato.");
        var sections=new List<RegistryPrintSection>{Section("anagrafica","Anagrafica",Block("",[F("Tipo",p.Tipo),F("Codice",p.Codice),F("Stato",p.Stato),F("Cognome",p.Cognome),F("Nome",p.Nome),F("Codice fiscale",p.CodiceFiscale),F("Sesso",p.Sesso),F("Stato civile",p.StatoCivile),F("Data di nascita",p.DataNascita),F("Luogo di nascita",p.LuogoNascita),F("Indirizzo",Join(p.Indirizzo,p.Cap,p.Comune,p.CodProvincia,p.Nazione)),F("Telefono",p.Telefono),F("Cellulare",p.Cellulare),F("Email",p.Email),F("Titolo di studio",p.TitoloDiStudio),F("Note",p.NoteBodyHtml)]))};
        if(p.ShowCustomData && Sel(o,"dati-personalizzati")) sections.Add(Custom(cdata.ForPrivato(id,userId,datiP)));
        if(p.ShowPromemoria && Sel(o,"promemoria")) sections.Add(Reminders(reminders.ForModule(PromemoriaModules.Privati,id,userId,elevated)));
        if(p.ShowDocuments && Sel(o,"documenti")) sections.Add(Documents(o,documents.ForModule(DocumentiModules.Privati,id,userId,true),linked.ForModule(CollegatiModules.Privati,id)));
        if(p.HasCollegamenti && Sel(o,"collegamenti")) sections.Add(Links(links.ForPrivato(id,userId)));
        return Render(o,new(Join(p.Cognome,p.Nome)??"Scheda privato",p.Tipo,company.GetInfo().Name,o.IncludeLogo?company.GetPrintLogo():null,sections));
    }

    /// <summary>
    /// Prints an "other registry" record. Section visibility comes from the record's VisibleTabs,
    /// checked with the same keys as the selectable sections.
    /// </summary>
    public GeneratedPrint AltraAnagrafica(int id,RecordPrintOptions requested,int userId,bool elevated,bool datiP)
    {
        var o=requested.Normalize(); var a=altre.Detail(id)??throw ApiException.NotFound("Altra anagrafica non trovata.");
        var sections=new List<RegistryPrintSection>{Section("anagrafica","Anagrafica",Block("",[F("Codice",a.Cod),F("Descrizione",a.Descr),F("Tipo",a.Tipo),F("Stato",a.Stato),F("Referente",a.Referente),F("Responsabile",a.Responsabile),F("Ubicazione",a.Ubicazione),F("Fornitore",a.Fornitore),F("Proprietà",a.Proprieta),F("Identificativo",a.Identificativo),F("Data acquisto",a.DataAcquisto),F("Entrata in funzione",a.DataEntrataFunzione),F("Scadenza garanzia",a.DataScadenzaGaranzia),F("Dismissione",a.DataDismissione),F("Marca",a.Marca),F("Modello",a.Modello),F("Costruttore",a.Costruttore),F("Matricola",a.MatricolaCostruttore),F("Anno costruzione",a.AnnoCostruzione?.ToString()),F("Campo di misura",a.CampoMisura),F("Criteri di accettabilità",a.CriteriAccettabilita),F("Risoluzione",a.Risoluzione),F("Bene usato",a.BeneUsato?"Sì":"No"),F("Immateriale",a.Immateriale?"Sì":"No"),F("Marcatura CE",a.MarcaturaCe?"Sì":"No"),F("Note",a.NoteBodyHtml)],altre.LoadFoto(id)))};
        // The tab key and the selection key must both be present, so a selected section is dropped
        // when its tab is hidden.
        if(a.VisibleTabs.Contains("dati-personalizzati") && Sel(o,"dati-personalizzati")) sections.Add(Custom(cdata.ForAltraAnagrafica(id,userId,datiP)));
        if(a.VisibleTabs.Contains("riferimenti") && Sel(o,"riferimenti")) sections.Add(References(references.ForOwner(22,id,null),o));
        if(a.VisibleTabs.Contains("promemoria") && Sel(o,"promemoria")) sections.Add(Reminders(reminders.ForModule(PromemoriaModules.AltreAnagrafiche,id,userId,elevated)));
        if(a.VisibleTabs.Contains("documenti") && Sel(o,"documenti")) sections.Add(Documents(o,documents.ForModule(DocumentiModules.AltreAnagrafiche,id,userId,true),linked.ForModule(CollegatiModules.AltreAnagrafiche,id)));
        // Scheduled and executed work orders share one "interventi" section: all programme blocks
        // first, then all register blocks.
        if(a.VisibleTabs.Contains("interventi") && Sel(o,"interventi")){
            var i=altre.Interventi(id);
            // Frequency joins the number and its unit, so a frequency of 6 in "mesi" prints "6 ·
            // mesi", and either part alone prints on its own.
            var rows=i.Programma.Select(x=>Block(x.Titolo??x.Tipo??"Intervento programmato",[F("Tipo",x.Tipo),F("Descrizione proposta",x.Note),F("Sequenza",x.Sequenza.ToString()),F("Ultima esecuzione",x.LastDataExec),F("Ultima chiusura",x.DataUltima),F("Prossima esecuzione",x.DataScadenza),F("Responsabile",x.Responsabile),F("Esecutore",x.Esecutore),F("Fornitore",x.Fornitore),F("Ripetizione",x.Ripetizione?"Sì":"No"),F("Frequenza",Join(x.Frequenza?.ToString(),x.UnitaMisura)),F("Continua",x.RipetizioneContinua?"Sì":"No"),F("Fine ripetizione",x.RipetiFinoA),F("Ore previste",Dec(x.OreLavoroPreviste)),F("Giorni previsti",x.GiorniInterventoPrevisti?.ToString()),F("Costo fisso",Dec(x.CostoFisso)),F("Notifica",x.NotificaScadenza?"Sì":"No"),F("Sospeso",x.Sospeso?"Sì":"No")])).ToList();
            rows.AddRange(i.Registro.Select(x=>Block(x.Titolo??x.Tipo??"Intervento eseguito",[F("Stato",x.Stato),F("Tipo",x.Tipo),F("Data prevista",x.DataPrevista),F("Data esecuzione",x.DataExec),F("Responsabile",x.Responsabile),F("Esito",x.Esito),F("Costo",Dec(x.CostoTotale)),F("Note chiusura",x.NoteChiusura)])));
            sections.Add(new("interventi","Interventi",rows));
        }
        if(a.VisibleTabs.Contains("collegamenti") && Sel(o,"collegamenti")) sections.Add(Links(links.ForAltraAnagrafica(id,userId)));
        return Render(o,new(a.Descr??a.Cod??"Altra anagrafica",a.Tipo,company.GetInfo().Name,o.IncludeLogo?company.GetPrintLogo():null,sections));
    }

    /// <summary>
    /// Prints the upcoming scheduled work orders of an "other registry" record as a single fixed
    /// section. The selected keys are not consulted, and the detail is loaded only to fail on a
    /// missing record and to build the subtitle.
    /// </summary>
    public GeneratedPrint ProgrammaInterventi(int id,RecordPrintOptions requested)
    {
        var o=requested.Normalize(); var a=altre.Detail(id)??throw ApiException.NotFound("Altra anagrafica non trovata.");
        // Rows with IsFather set are skipped. For advanced rows the recurrence uses AdvFrequenza
        // and IdTipoAdvFrequenza, otherwise Frequenza and IdTipoFrequenza. For example, 2 with
        // type 3 gives "2 · settimane", and an unknown type leaves only the number.
        var rows=altre.Interventi(id).Programma.Where(x=>!x.IsFather).Select(x=>Block(x.Titolo??x.Tipo??"Intervento programmato",[F("Sequenza",x.Sequenza.ToString()),F("Tipo",x.Tipo),F("Prossima esecuzione",x.DataScadenza),F("Ultima esecuzione",x.LastDataExec),F("Responsabile",x.Responsabile),F("Esecutore",x.Esecutore),F("Fornitore",x.Fornitore),F("Ricorrenza",Join(x.IsAdvance?x.AdvFrequenza?.ToString():x.Frequenza?.ToString(),Frequency(x.IsAdvance?x.IdTipoAdvFrequenza:x.IdTipoFrequenza))),F("Unità di misura",x.UnitaMisura),F("Valore",Dec(x.Valore)),F("Ultimo valore",Dec(x.LastValue)),F("Ore previste",Dec(x.OreLavoroPreviste)),F("Giorni previsti",x.GiorniInterventoPrevisti?.ToString()),F("Costo fisso",Dec(x.CostoFisso)),F("Sospeso",x.Sospeso?"Sì":"No"),F("Note",x.Note)])).ToArray();
        return Render(o,new("Prossimi interventi programmati",Join(a.Cod,a.Descr),company.GetInfo().Name,o.IncludeLogo?company.GetPrintLogo():null,[new("programma","Programma interventi",rows)]));
    }

    /// <summary>
    /// Prints a project. costiTutte is passed straight to the cost query, and canViewRicavi hides
    /// both the planned revenue of each phase and the whole revenue section.
    /// </summary>
    public GeneratedPrint Progetto(int id,RecordPrintOptions requested,int userId,bool elevated,bool datiP,bool costiTutte,bool canViewRicavi)
    {
        var o=requested.Normalize(); var p=progetti.Detail(id)??throw ApiException.NotFound("Progetto non trovato.");
        // Customer and article are set to null when their Show flags are off, so F gets no value
        // for them. Notes prefer the HTML body over the plain text.
        var sections=new List<RegistryPrintSection>{Section("anagrafica","Definizione",Block("",[F("Codice",p.Cod),F("Descrizione",p.Descr),F("Tipo",p.DescrTipoProgetto),F("Priorità",p.DescrPriorita),F("Responsabile",p.DescrResponsabile),F("Cliente",p.ShowCliente?p.DescrCliente:null),F("Articolo",p.ShowArticolo?p.DescrArticolo:null),F("Inizio previsto",p.DataInizioPrev),F("Fine prevista",p.DataFinePrev),F("Data inizio",p.DataInizio),F("Data fine",p.DataFine),F("Cartella documenti",p.DescrCartella),F("Cartella esterna",p.CartellaEsterna),F("Note",p.NoteBodyHtml??p.NoteTxt)]))};
        if(p.ShowReferences && Sel(o,"riferimenti")) sections.Add(References(references.ForOwner(38,id,null),o));
        if(p.ShowCustomData && Sel(o,"dati-personalizzati")) sections.Add(Custom(cdata.ForProgetto(id,userId,datiP)));
        if(p.VisInterfacce && Sel(o,"interfacce")) sections.Add(new("interfacce","Interfacce",progetti.Interfacce(id).Select(x=>Block(x.Interfaccia??x.DescrTipoInterf??"Interfaccia",[F("Tipo",x.DescrTipoInterf),F("Descrizione",x.DescrInterf),F("Azienda",x.RagioneSociale),F("Contatto",x.Contatto),F("Funzione",x.Funzione),F("Dipendente",x.Dipendente),F("Costo previsto",Dec(x.CostoPrevisto)),F("Amministratore",x.Admin?"Sì":"No")])).ToArray()));
        // Progress prints as the raw percentage plus "%". Planned revenue is passed as null unless
        // canViewRicavi is true.
        if(p.VisFasi && Sel(o,"fasi")) sections.Add(new("fasi","Fasi",progetti.Fasi(id).Select(x=>Block(x.Label,[F("Responsabile",x.Responsabile),F("Avanzamento",x.PercAvanzamento+"%"),F("Inizio previsto",x.DataInizioPrev),F("Fine prevista",x.DataFinePrev),F("Data inizio",x.DataInizio),F("Data fine",x.DataFine),F("Ore previste",Dec(x.OrePrevTot)),F("Costi previsti",Dec(x.CostiTot)),F("Ricavi previsti",canViewRicavi?Dec(x.RicaviPrevisti):null)])).ToArray()));
        // The phase checklist needs VisFasi and its own key. Phases are queried again here,
        // separately from the "fasi" section.
        if(p.VisFasi && Sel(o,"checklist-fasi")){
            var blocks=new List<RegistryPrintBlock>();
            // Phases whose Riesame is "N" are skipped. Any other value, null included, loads a
            // review.
            foreach(var fase in progetti.Fasi(id).Where(x=>x.Riesame!="N")){
                // ToDictionary throws if two outcome options share an Id. An outcome id that is
                // not in the dictionary prints a null outcome.
                var e=riesami.Load(id,fase.IdFase); var esiti=e.Esiti.ToDictionary(x=>x.Id,x=>x.Descr);
                // Every checklist row becomes a block titled with its phase label, so the rows of
                // one phase stay together in phase order.
                blocks.AddRange(e.Rows.Select(x=>Block(fase.Label,[F("N.ro",x.NroRiga.ToString()),F("Riferimenti",x.Riferimenti),F("Domanda",x.DescrDomanda),F("Esito",x.IdTipoEsito is {} a&&esiti.TryGetValue(a,out var f)?f:null),F("Note",x.Note)])));
            }
            sections.Add(new("checklist-fasi","Checklist fasi",blocks));
        }
        // Project reminders depend on the VisEventi flag, not on a reminders-specific flag.
        if(p.VisEventi && Sel(o,"promemoria")) sections.Add(Reminders(reminders.ForModule(PromemoriaModules.Progetti,id,userId,elevated)));
        if(p.VisAttivita && Sel(o,"attivita")) sections.Add(new("attivita","Attività",progetti.Attivita(id).Select(x=>Block(x.DescrAttivita??x.DescrTipoAttivita??"Attività",[F("Tipo",x.DescrTipoAttivita),F("Data",x.DataAttivita),F("Dipendente",x.DescrDipendente),F("Fase",x.FaseLabel),F("Ore",Dec(x.Ore)),F("Importo",Dec(x.Importo))])).ToArray()));
        if(p.VisCosti && Sel(o,"costi")) sections.Add(new("costi","Costi",progetti.Costi(id,userId,costiTutte).Select(x=>Block(x.DescrCosto??x.DescrTipoCosto??"Costo",[F("Tipo",x.DescrTipoCosto),F("Data",x.Data),F("Fase",x.FaseLabel),F("Articolo",x.DescrArticolo),F("Dipendente",x.DescrDipendente),F("Quantità",Dec(x.Qta)),F("Prezzo",Dec(x.Prezzo)),F("Importo",Dec(x.Importo))])).ToArray()));
        // Revenue needs the costs flag, canViewRicavi and the "ricavi" key all at once.
        if(p.VisCosti && canViewRicavi && Sel(o,"ricavi")) sections.Add(new("ricavi","Ricavi",progetti.Ricavi(id).Select(x=>Block(x.DescrRicavo??x.DescrTipoRicavo??"Ricavo",[F("Tipo",x.DescrTipoRicavo),F("Data",x.Data),F("Fase",x.FaseLabel),F("Articolo",x.DescrArticolo),F("Dipendente",x.DescrDipendente),F("Quantità",Dec(x.Qta)),F("Prezzo",Dec(x.Prezzo)),F("Importo",Dec(x.Importo))])).ToArray()));
        if(p.VisDocumenti && Sel(o,"documenti")) sections.Add(Documents(o,documents.ForModule(DocumentiModules.Progetti,id,userId,true),linked.ForModule(CollegatiModules.Progetti,id)));
        if(p.ShowCollegamenti && Sel(o,"collegamenti")) sections.Add(Links(links.ForProgetto(id,userId)));
        return Render(o,new(p.Descr??p.Cod??"Progetto",p.DescrTipoProgetto,company.GetInfo().Name,o.IncludeLogo?company.GetPrintLogo():null,sections));
    }

    /// <summary>
    /// Prints an event. The main block builds its fields and block directly so it can set flags
    /// that the F and Block helpers always leave false.
    /// </summary>
    public GeneratedPrint Evento(int id,RecordPrintOptions requested,int userId,bool elevated,bool datiP)
    {
        var o=requested.Normalize(); var e=eventi.FindEvento(id,0)??throw ApiException.NotFound("Evento non trovato.");
        // The title and description fields carry true as their third value, and the block gets the
        // first inline base64 image found in the description HTML. The description and its image
        // are both null when ShowDefinizione is off.
        var sections=new List<RegistryPrintSection>{Section("anagrafica","Evento",new RegistryPrintBlock("",[new("Titolo",e.Titolo,true),F("Numero",e.Nro),F("Stato",e.Stato),F("Data evento",DateOnly(e.DataEvento)),F("Data chiusura",DateOnly(e.DataChiusura)),F("Classe",e.DescrClasse),F("Tipologia",e.DescrTipologia),F("Modello",e.Modello),F("Gravità",e.Gravita),F("Ambito",e.DescrAmbito),F("Responsabile",e.Responsabile),F("Proposto da",e.PropostoDa),new("Descrizione",e.ShowDefinizione?e.DescrEventoHtml:null,true)],DataImage(e.ShowDefinizione?e.DescrEventoHtml:null),false,false,true))};
        if(e.ShowRiferimenti && Sel(o,"riferimenti")) sections.Add(References(references.ForOwner(14,id,null),o));
        if(e.ShowDatiPersonalizzati && Sel(o,"dati-personalizzati")) sections.Add(Custom(cdata.ForEvento(id,userId,datiP)));
        if(e.ShowPromemoria && Sel(o,"promemoria")) sections.Add(Reminders(reminders.ForModule(PromemoriaModules.Eventi,id,userId,elevated)));
        // Each disposition adds its own block, immediately followed by one block per checklist
        // question, so a reader sees every disposition next to its questions.
        if(e.ShowDisposizioni && Sel(o,"disposizioni")){
            var blocks=new List<RegistryPrintBlock>();
            foreach(var x in eventi.FindDisposizioni(id)){
                // Outcome "M" prints as "Attuata", and the checklist state code is translated
                // through ChecklistState.
                blocks.Add(new(x.Descr??x.Tipo??$"Disposizione {x.NroRiga}",[F("Tipo",x.Tipo),F("Esecutore",x.Esecutore),F("Data prevista",DateOnly(x.DataPrevista)),F("Data effettiva",DateOnly(x.DataEffettiva)),F("Esito",DisposizioneOutcome(x.Esito)),F("Checklist",ChecklistState(x.StatoCkl)),F("Ore",Num(x.Ore)),new("Note chiusura",x.NoteChiusura,true)],null,false,false,true));
                var c=eventi.FindDomande(id,x.Id);
                // Option ids must be unique, or ToDictionary throws. A question whose result id is
                // not in the dictionary gets a null outcome from GetValueOrDefault.
                var esiti=c.Options.ToDictionary(e=>e.Id,e=>e.Descr);
                // Question block titles reuse the disposition's description, then type, then row
                // number formatted invariantly.
                blocks.AddRange(c.Domande.Select(q=>Block($"Checklist · {x.Descr??x.Tipo??x.NroRiga.ToString(CultureInfo.InvariantCulture)}",[F("N.ro",q.NroRiga.ToString(CultureInfo.InvariantCulture)),F("Riferimenti",q.Riferimenti),F("Domanda",q.Descr),F("Esito",esiti.GetValueOrDefault(q.IdResultType)),F("Obbligatoria",q.Mandatory?"Sì":"No"),F("Note",q.Note),F("Evento collegato",q.ChildNro)])));
            }
            sections.Add(new("disposizioni","Disposizioni",blocks));
        }
        // Event costs are doubles and are formatted with Num. Dates go through DateOnly, which
        // prints day/month/year.
        if(e.ShowCosti && Sel(o,"costi")) sections.Add(new("costi","Costi",eventi.FindCosti(id).Select(x=>Block(x.Note??x.TipoCosto??"Costo",[F("Tipo",x.TipoCosto),F("Data",DateOnly(x.Data)),F("Dipendente",x.Dipendente),F("Articolo",Join(x.CodArticolo,x.DescrArticolo)),F("Ore",Num(x.Ore)),F("Prezzo",Num(x.Prezzo)),F("Importo",Num(x.Importo))])).ToArray()));
        if(e.ShowDocumenti && Sel(o,"documenti")) sections.Add(Documents(o,documents.ForModule(DocumentiModules.Eventi,id,userId,true),linked.ForModule(CollegatiModules.Eventi,id)));
        if(e.HasCollegamenti && Sel(o,"collegamenti")) sections.Add(Links(links.ForEvento(id,userId)));
        // Instructions are added after links, so they come last in the section list passed to the
        // renderer.
        if(e.ShowIstruzioni && Sel(o,"istruzioni")) sections.Add(Section("istruzioni","Istruzioni",Block("",[F("Istruzioni",e.InstructionsHtml)])));
        return Render(o,new(Join(e.Nro,e.Titolo)??"Evento",e.DescrClasse,company.GetInfo().Name,o.IncludeLogo?company.GetPrintLogo():null,sections));
    }

    /// <summary>
    /// One block per custom-data group. A null group name gives an empty title, and a null field
    /// name prints as "Dato".
    /// </summary>
    private static RegistryPrintSection Custom(IReadOnlyList<CdataSection> source) =>
        new("dati-personalizzati","Dati personalizzati",source.Select(s=>Block(s.Name??"",s.Fields.Select(f=>F(f.Name??"Dato",f.Value)).ToArray())).ToArray());

    /// <summary>
    /// Delegates the whole references section to ReferencePrint.Section.
    /// </summary>
    private static RegistryPrintSection References(RiferimentiView source,RecordPrintOptions o) =>
        ReferencePrint.Section(source);

    /// <summary>
    /// Each reminder block is titled "#Numero Tipo", and its date joins the day and the start time
    /// with " · ".
    /// </summary>
    private static RegistryPrintSection Reminders(IReadOnlyList<global::Syrilio.Promemoria.Promemoria> source) =>
        new("promemoria","Lista promemoria",source.Select(p=>Block($"#{p.Numero} {p.Tipo}",[F("Data",Join(p.Data,p.OrarioInizio)),F("Descrizione",p.Descrizione),F("Stato",p.Stato),F("Esecutore",p.Esecutore)])).ToArray());

    /// <summary>
    /// Linked documents come before communication documents. Each list is included only when its
    /// option flag is set, and with both flags off an empty "documenti" section is still returned.
    /// </summary>
    private static RegistryPrintSection Documents(RecordPrintOptions o,IReadOnlyList<Documento> communication,IReadOnlyList<DocCollegatoRow> linked)
    {
        var rows=new List<RegistryPrintBlock>();
        if(o.IncludeLinkedDocuments) rows.AddRange(linked.Select(d=>Block("Documento collegato",[F("Codice",d.Cod),F("Descrizione",d.Descr),F("Tipo",d.TipoDocumento),F("Revisione",d.NroRevisione.ToString()),F("Ubicazione",d.Ubicazione)])));
        if(o.IncludeCommunicationDocuments) rows.AddRange(communication.Select(d=>Block("Documento comunicazione",[F("Descrizione",d.Descrizione),F("Estensione",d.Ext),F("Gruppo",d.Gruppo),F("Data",d.DataCreazione)])));
        return new("documenti","Documenti",rows);
    }

    /// <summary>
    /// Flattens every link group into one block per row, titled by the group's type name. Fields
    /// follow the group's column order, and a column missing from a row's values gives null through
    /// LinkValue.
    /// </summary>
    private static RegistryPrintSection Links(CollegamentiView source) => new("collegamenti","Collegamenti",
        source.Gruppi.SelectMany(g=>g.Rows.Select(r=>Block(g.RefTypeName,g.Columns.Select(c=>F(c.Caption,LinkValue(r.Values.GetValueOrDefault(c.Field),c.DataType))).ToArray()))).ToArray());

    /// <summary>
    /// Wraps one or more blocks into a section under the given key and title.
    /// </summary>
    private static RegistryPrintSection Section(string key,string title,params RegistryPrintBlock[]blocks)=>new(key,title,blocks);
    /// <summary>
    /// Builds a block with no image and all three flags false.
    /// </summary>
    private static RegistryPrintBlock Block(string title,IReadOnlyList<RegistryPrintField>fields)=>new(title,fields,null,false,false,false);
    /// <summary>
    /// Same as the two-argument Block but with an optional image, used for record photos.
    /// </summary>
    private static RegistryPrintBlock Block(string title,IReadOnlyList<RegistryPrintField>fields,byte[]?image)=>new(title,fields,image,false,false,false);
    /// <summary>
    /// Every field built here has its third value false. Only the event print builds fields with
    /// true.
    /// </summary>
    private static RegistryPrintField F(string label,string?value)=>new(label,value,false);
    /// <summary>
    /// Section keys match case-insensitively, so "Note" selects the "note" section.
    /// </summary>
    private static bool Sel(RecordPrintOptions o,string key)=>o.Sections.Contains(key,StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Joins the non-blank values with " · ". For example ("A", null, " ", "B") gives "A · B", and
    /// all-blank input gives null rather than "".
    /// </summary>
    private static string? Join(params string?[]values)=>string.Join(" · ",values.Where(v=>!string.IsNullOrWhiteSpace(v))) is {Length:>0}s?s:null;
    /// <summary>
    /// Up to four decimals, rounded, with an invariant dot and no grouping. 3.14159 prints
    /// "3.1416", 1000 prints "1000", and null stays null.
    /// </summary>
    private static string? Num(double? value)=>value?.ToString("0.####",CultureInfo.InvariantCulture);
    /// <summary>
    /// The same format as Num, for decimal values.
    /// </summary>
    private static string? Dec(decimal? value)=>value?.ToString("0.####",CultureInfo.InvariantCulture);
    /// <summary>
    /// Maps frequency type ids 1 to 4 to unit names. Any other value, null included, gives null,
    /// and Join then drops it.
    /// </summary>
    private static string? Frequency(int? id)=>id switch{1=>"anni",2=>"mesi",3=>"settimane",4=>"giorni",_=>null};

    /// <summary>
    /// Turns one raw link-grid cell into display text according to the column's declared data type.
    /// </summary>
    public static string? LinkValue(object? value,string dataType)
    {
        // Database nulls count as missing, just like C# null.
        if(value is null or DBNull) return null;
        // Real DateTime values are formatted here, so the date-type branch below only sees string
        // values.
        if(value is DateTime date) return DateOnly(date);
        // Values are converted with the invariant culture, so a decimal like 1.5 prints with a
        // dot.
        var text=Convert.ToString(value,CultureInfo.InvariantCulture);
        if(string.IsNullOrWhiteSpace(text)) return null;
        // For boolean columns, only "Y", "y", "1", "true" and "True" print "Sì". Any other
        // non-blank text, such as "N", "0" or "TRUE", prints "No".
        if(string.Equals(dataType,"boolean",StringComparison.OrdinalIgnoreCase))
            return text is "Y"or"y"or"1"or"true"or"True" ? "Sì" : "No";
        // For date columns, text that parses with the invariant culture is reprinted
        // day/month/year. Text that does not parse, and text of any other type, is returned
        // unchanged.
        return string.Equals(dataType,"date",StringComparison.OrdinalIgnoreCase) &&
               DateTime.TryParse(text,CultureInfo.InvariantCulture,DateTimeStyles.None,out var parsed) ? DateOnly(parsed) : text;
    }

    /// <summary>
    /// Code "M" is shown as "Attuata". Any other value, null included, passes through as is.
    /// </summary>
    internal static string? DisposizioneOutcome(string? value)=>value=="M"?"Attuata":value;

    /// <summary>
    /// Formats with a fixed day/month/year pattern in the invariant culture, and returns null for
    /// null.
    /// </summary>
    private static string? DateOnly(DateTime? value)=>value?.ToString("dd/MM/yyyy",CultureInfo.InvariantCulture);

    /// <summary>
    /// The code is trimmed and upper-cased first, so " c" gives "Compilata". Null, empty or unknown
    /// codes all give "Non presente".
    /// </summary>
    public static string? ChecklistState(string? code)=>code?.Trim().ToUpperInvariant() switch
    {"C"=>"Compilata","A"=>"Da compilare","1"or"2"=>"In compilazione",_=>"Non presente"};

    /// <summary>
    /// Pulls the bytes of the first inline base64 image from an HTML fragment, or returns null.
    /// </summary>
    private static byte[]? DataImage(string? html)
    {
        if(string.IsNullOrWhiteSpace(html)) return null;
        // Only an img tag whose quoted src starts with a data:image URI with base64 content
        // matches. The captured data stops at the closing quote.
        var match=Regex.Match(html,"<img[^>]+src\\s*=\\s*['\\\"]data:image/[^;]+;base64,(?<data>[^'\\\"]+)",RegexOptions.IgnoreCase);
        if(!match.Success) return null;
        // HTML entities are decoded before base64 decoding. Malformed base64 returns null instead
        // of failing the whole print.
        try{return Convert.FromBase64String(WebUtility.HtmlDecode(match.Groups["data"].Value));}catch(FormatException){return null;}
    }

    /// <summary>
    /// Produces the final file from the options and the collected header and sections.
    /// </summary>
    private static GeneratedPrint Render(RecordPrintOptions o,RegistryPrintData data)
    {
        // Characters invalid in a file name become '_', so a title like "A/B" gives the file
        // "A_B".
        var filename=new string(data.Title.Select(c=>Path.GetInvalidFileNameChars().Contains(c)?'_':c).ToArray());
        // Only the exact string "docx" selects Word output. Any other format value produces a PDF.
        return o.Format=="docx"
            ? new GeneratedPrint(RegistryPrintRenderer.Docx(o,data),filename+".docx","application/vnd.openxmlformats-officedocument.wordprocessingml.document")
            : new GeneratedPrint(RegistryPrintRenderer.Pdf(o,data),filename+".pdf","application/pdf");
    }
}
