/*
 * Serves the configurable search of one module, chosen by the route segment: its metadata, the
 * custom fields of its reference types, the user's saved filters (list, load, save, rename,
 * delete) and the searches themselves. Most actions first resolve an optional pick preset, then
 * pass through GateFor, which checks rights and returns the privilege record whose DatiP flag is
 * passed on to the metadata, filter and query services. RefCdata and Search skip the preset step
 * and call Gate directly. DescriptorFor turns the module name into a static descriptor whose Kord
 * keys every repository and query call. The sub-module scope comes from ScopeFor, which validates
 * it only for altre-anagrafiche and eventi and drops it in reference context.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.AltreAnagrafiche;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Privilegi;
using Syrilio.Riferimenti;
using Syrilio.User;
using Syrilio.Articoli;
using Syrilio.Progetti;

namespace Syrilio.Consultazioni;

/// <summary>
/// Ricerca configurabile nei moduli di ricerca generica.
/// </summary>
[ApiController]
[Route("api/consultazioni")]
public sealed class ConsultazioniController(
    ConsultazioneQueryService query,
    ConsultazioneMetadataRepository meta,
    ConsultazioneFilterRepository filters,
    CurrentUser current) : ControllerBase
{
    /// <summary>
    /// Names are lowercased, so "Articoli" and "articoli" match; a null module falls to the default
    /// arm and gets the same validation error as an unknown name. "interventi" is accepted by
    /// ModulePrivs but has no arm here, so a route module of that name fails once its descriptor is
    /// needed.
    /// </summary>
    private static ConsultazioneDescriptor DescriptorFor(string module) => module?.ToLowerInvariant() switch
    {
        "articoli" => ArticoliConsultazione.Descriptor,
        "clienti" => CliforConsultazione.Descriptor,
        "personale" => PersonaleConsultazione.Descriptor,
        "privati" => PrivatiConsultazione.Descriptor,
        "funzioni" => FunzioniConsultazione.Descriptor,
        "eventi" => EventiConsultazione.Descriptor,
        "progetti" => ProgettiConsultazione.Descriptor,
        "altre-anagrafiche" => AltreAnagraficheConsultazione.Descriptor,
        "documenti" => DocumentiConsultazione.Descriptor,
        _ => throw ApiException.Validation("module", "Modulo non riconosciuto: " + module),
    };

    /// <summary>Il diritto di apertura della scheda: il componente di stesso nome del modulo.</summary>
    private Privilegi.Privilegi Gate(string module) => Require(ModulePrivs(module));

    /// <summary>
    /// Reads the current user's privilege record for the module. Gate and GateFor use it, and
    /// GateFor also uses it directly to intersect DatiP.
    /// </summary>
    private Privilegi.Privilegi ModulePrivs(string module) => module?.ToLowerInvariant() switch
    {
        "articoli" => current.ArticoliPrivs(),
        "clienti" => current.CliforPrivs(),
        "personale" => current.PersonalePrivs(),
        "privati" => current.PrivatiPrivs(),
        "funzioni" => current.FunzioniPrivs(),
        "eventi" => current.EventiPrivs(),
        "progetti" => current.ProgettiPrivs(),
        "altre-anagrafiche" => current.AltreAnagrafichePrivs(),
        "documenti" => current.DocArchivioPrivs(),
        "interventi" => current.InterventiPrivs(),
        _ => throw ApiException.Validation("module", "Modulo non riconosciuto: " + module),
    };

    /// <summary>
    /// Checks the Execute right through CurrentUser.Require and returns the same record, so a
    /// caller can check the gate and read its flags in one expression.
    /// </summary>
    private static Privilegi.Privilegi Require(Privilegi.Privilegi privs)
    {
        CurrentUser.Require(privs, Perm.Execute);
        return privs;
    }

    /// <summary>
    /// Il tipo di riferimento della cassetta Altre Anagrafiche e la classe della cassetta Eventi
    /// sono filtri server-side; non si accettano forme libere del client.
    /// </summary>
    private static int? FilterSubModuleId(string module, int? subModuleId) => module?.ToLowerInvariant() switch
    {
        "altre-anagrafiche" when subModuleId is int type && !AltreAnagrafichePolicy.IsSingleTipoCespite(type) =>
            throw ApiException.Validation("subModuleId", "Sottomodulo Altre Anagrafiche non valido"),
        "eventi" when subModuleId is int eventClass && eventClass <= 0 =>
            throw ApiException.Validation("subModuleId", "Classe evento non valida"),
        "altre-anagrafiche" or "eventi" => subModuleId,
        _ => null,
    };

    /// <summary>
    /// In reference context the client's sub-module is ignored and nothing is validated. Otherwise
    /// the module's rules apply: e.g. module "eventi" with subModuleId 0 and no preset throws,
    /// "clienti" with 5 yields null.
    /// </summary>
    private static int? ScopeFor(string module, ConsultazionePickPreset? preset, int? subModuleId) =>
        preset?.ReferenceContext == true ? null : FilterSubModuleId(module, subModuleId);

    /// <summary>
    /// A null, empty or blank pick means no preset; any other value must name a preset of this
    /// module.
    /// </summary>
    private ConsultazionePickPreset? PickPreset(string module, string? pick) =>
        string.IsNullOrWhiteSpace(pick) ? null : ConsultazionePickPresets.Require(module, pick);

    /// <summary>
    /// The branches run in order: reference context, preset without a gate module, no preset, then
    /// preset gated on another module.
    /// </summary>
    private Privilegi.Privilegi GateFor(
        string module, ConsultazionePickPreset? preset, int? ownerKord = null, int? typeId = null)
    {
        if (preset?.ReferenceContext == true)
        {
            // Both the owner and the reference type must be supplied; either missing fails with
            // the same message.
            var owner = ownerKord ?? throw ApiException.Validation("pick", "Contesto del riferimento mancante");
            var type = typeId ?? throw ApiException.Validation("pick", "Contesto del riferimento mancante");
            // In this branch the right is checked on the owning record's references, not on the
            // searched module.
            RiferimentiGate.Require(current, owner, Perm.Execute);
            var expectedKord = DescriptorFor(module).Kord;
            // The reference type must belong to the searched module's Kord, so a type from another
            // module cannot be used to search this one.
            if (meta.ReferenceTypeKord(type) != expectedKord)
                throw ApiException.Validation("typeId", "Tipo di riferimento non coerente con la ricerca");
            // Returns a fixed record with only its first flag set, in place of the module's own
            // rights.
            return new Privilegi.Privilegi(true, false, false, false, false);
        }
        if (preset is not null && string.IsNullOrEmpty(preset.GateModule))
        {
            // A preset without a gate module requires only a signed-in user.
            current.RequireUser();
            return new Privilegi.Privilegi(true, false, false, false, false);
        }
        if (preset is null) return Gate(module);

        // The preset's module is the one gated. When it differs from the route module, DatiP stays
        // true only if the route module grants it as well. For example, progetti DatiP true and
        // clienti DatiP false gives false. The route module's Execute right is not required here.
        var target = Gate(preset.GateModule);
        return string.Equals(preset.GateModule, module, StringComparison.OrdinalIgnoreCase)
            ? target : target with { DatiP = target.DatiP && ModulePrivs(module).DatiP };
    }

    /// <summary>Metadati della ricerca nel diritto del richiedente. Solo lettura.</summary>
    [HttpGet("{module}/metadata")]
    public ConsultazioneMetadata Metadata(
        string module,
        [FromQuery] int? subModuleId,
        [FromQuery] string pick = null,
        [FromQuery] int? ownerKord = null,
        [FromQuery] int? typeId = null)
    {
        // Gate before the descriptor, so an unknown pick or an unauthorized caller fails before
        // any metadata is read.
        var preset = PickPreset(module, pick);
        var privs = GateFor(module, preset, ownerKord, typeId);
        var descriptor = DescriptorFor(module);
        if (preset is not null)
        {
            // A preset narrows the descriptor to its one tab and removes the criteria it locks, so
            // the client neither sees nor sets locked values. A tab id the descriptor lacks fails
            // validation.
            var tab = descriptor.FindTab(preset.TabId)
                ?? throw ApiException.Validation("pick", "Scheda non riconosciuta: " + preset.TabId);
            descriptor = descriptor with
            {
                Tabs = [tab with { Criteria = [.. tab.Criteria.Where(c => !preset.Locked.ContainsKey(c.Name))] }],
            };
        }
        var userId = current.RequireUser().Id;
        var scope = ScopeFor(module, preset, subModuleId);
        // Module fields are read with the sub-module scope; extra sources further down are read
        // without one.
        var fields = meta.CdataFields(descriptor.Kord, userId, privs.DatiP, scope);
        // Extra sources from all tabs are deduplicated by key with ordinal comparison; the first
        // one met wins.
        var additionalSources = descriptor.Tabs
            .SelectMany(tab => tab.AdditionalCdataSources ?? Array.Empty<ConsultazioneCdataSource>())
            .GroupBy(source => source.Key, StringComparer.Ordinal)
            .Select(group => group.First())
            .ToList();
        // The module's own source always comes first, under the key "module".
        var cdataSources = new List<CdataSourceInfo>
        {
            new("module", descriptor.Title ?? descriptor.Module, fields),
        };
        cdataSources.AddRange(additionalSources.Select(source => new CdataSourceInfo(
            source.Key, source.Label, meta.CdataFields(source.Kord, userId, privs.DatiP, null))));
        // The record id column is taken from the preset, then the descriptor, then "ID". Option
        // sets are listed only for the TriStateSet, OptionSetAny and PairFlag kinds. A ResultMode
        // criterion with options defaults to its first option key, and every other criterion to
        // its resolved date. Each tab's source keys start with "module" when it supports custom
        // data. Lookups get only the non-empty lookup keys.
        return new ConsultazioneMetadata(
            descriptor.Module,
            descriptor.Kord,
            descriptor.Title ?? descriptor.Module,
            preset?.RecordIdColumn ?? descriptor.RecordIdColumn ?? "ID",
            descriptor.SupportsReferences,
            descriptor.Tabs.Select(t => new TabInfo(
                t.Id,
                t.Label,
                t.Criteria.Select(c => c.Name).ToList(),
                t.SupportsCdata,
                t.SupportsRefCdata,
                t.Criteria.Where(c => c.DefaultOn).Select(c => c.Name).ToList(),
                t.Criteria
                    .Where(c => c.Kind is CriterionKind.TriStateSet or CriterionKind.OptionSetAny or CriterionKind.PairFlag)
                    .Select(c => new OptionSetInfo(c.Name, c.Options.Select(o => o.Key).ToList()))
                    .ToList(),
                t.Criteria.Select(c => new CriterionInfo(
                    c.Name,
                    c.Kind.ToString(),
                    c.DefaultOn,
                    c.Options.Select(o => o.Key).ToList(),
                    c.Kind == CriterionKind.ResultMode && c.Options.Count > 0
                        ? c.Options[0].Key
                        : ResolveDefaultValue(c.DefaultValue),
                    c.LookupKey,
                    Label: c.Label,
                    c.DefaultOptions)).ToList(),
                (t.SupportsCdata ? new[] { "module" } : Array.Empty<string>())
                .Concat(t.AdditionalCdataSources?.Select(source => source.Key) ?? Array.Empty<string>())
                .ToList(),
                t.HeadKeyCol,
                t.DeferUntilPressed)).ToList(),
            fields,
            cdataSources,
            meta.TipiRiferimento(descriptor.Kord),
            meta.Lookups(descriptor.Tabs.SelectMany(t => t.Criteria).Select(c => c.LookupKey)
                .Where(key => !string.IsNullOrEmpty(key)).Select(key => key!), descriptor.SafePromemoriaModuleFlag));
    }

    /// <summary>
    /// Default temporale del periodo personalizzato, risolto all'apertura (giorno corrente).
    /// </summary>
    private static string? ResolveDefaultValue(CriterionDefaultValue value)
    {
        // The server's local date; e.g. a value that resolves to today gives "2024-05-31" in the
        // yyyy-MM-dd form, and an unresolved value gives null.
        var today = DateTime.Today;
        return value.Resolve(today)?.ToString("yyyy-MM-dd");
    }

    /// <summary>Campi custom riferibili per Tipo Riferimento.</summary>
    [HttpGet("{module}/riferimenti/{tipoId:int}/cdata")]
    public IReadOnlyList<RefCdataFieldMeta> RefCdata(string module, int tipoId)
    {
        // The module's open right is checked, and tipoId must be one of the module's own reference
        // types (those the metadata lists for it).
        Gate(module);
        // All is true on an empty list, so a module with no reference types rejects every tipoId.
        if (meta.TipiRiferimento(DescriptorFor(module).Kord).All(t => t.Id != tipoId))
            throw ApiException.Validation("tipoId", "Tipo di riferimento non coerente con la ricerca");
        return meta.RefCdataFields(tipoId);
    }

    /// <summary>Filtri salvati dell'utente su questo modulo.</summary>
    [HttpGet("{module}/filtri")]
    public IReadOnlyList<SavedFilter> Filtri(
        string module,
        [FromQuery] int? subModuleId,
        [FromQuery] string pick = null,
        [FromQuery] int? ownerKord = null,
        [FromQuery] int? typeId = null)
    {
        // The gate result is not needed here; the call only has to pass. The last argument tells
        // the repository whether the request came through a pick preset.
        var preset = PickPreset(module, pick);
        GateFor(module, preset, ownerKord, typeId);
        return filters.List(current.RequireUser().Id, DescriptorFor(module).Kord, ScopeFor(module, preset, subModuleId), preset is not null);
    }

    /// <summary>Carica un filtro salvato.</summary>
    [HttpGet("{module}/filtri/{id:int}")]
    public IActionResult Filtro(
        string module,
        int id,
        [FromQuery] int? subModuleId,
        [FromQuery] string pick = null,
        [FromQuery] int? ownerKord = null,
        [FromQuery] int? typeId = null)
    {
        var preset = PickPreset(module, pick);
        GateFor(module, preset, ownerKord, typeId);
        // Lookup by id within the same user, Kord, scope and preset flag; a filter outside them
        // loads as null and the action answers 404.
        var content = filters.Load(current.RequireUser().Id, DescriptorFor(module).Kord, id, ScopeFor(module, preset, subModuleId), preset is not null);
        return content is null ? NotFound() : Ok(content);
    }

    /// <summary>Salvataggio di un filtro: personale, o aziendale per l'amministratore.</summary>
    [HttpPost("{module}/filtri")]
    public object SalvaFiltro(
        string module,
        [FromBody] SavedFilterWrite write,
        [FromQuery] int? subModuleId,
        [FromQuery] string pick = null,
        [FromQuery] int? ownerKord = null,
        [FromQuery] int? typeId = null)
    {
        var preset = PickPreset(module, pick);
        GateFor(module, preset, ownerKord, typeId);
        // Only an administrator may save a shared filter, and this is checked only after the gate.
        if (write.Shared && !current.IsAdministrator())
            throw ApiException.Validation("condiviso", "Solo un amministratore può salvare un filtro aziendale. Salvalo come filtro personale.");
        // Returns the new filter id wrapped in an object, serialized as {"id": ...}.
        var id = filters.Save(current.RequireUser().Id, DescriptorFor(module).Kord, write, ScopeFor(module, preset, subModuleId), preset is not null);
        return new { id };
    }

    /// <summary>Rinomina un filtro esistente dell'utente su questo modulo.</summary>
    [HttpPut("{module}/filtri/{id:int}/nome")]
    public IActionResult RinominaFiltro(
        string module,
        int id,
        [FromBody] RenameFilterWrite write,
        [FromQuery] int? subModuleId,
        [FromQuery] string pick = null,
        [FromQuery] int? ownerKord = null,
        [FromQuery] int? typeId = null)
    {
        var preset = PickPreset(module, pick);
        GateFor(module, preset, ownerKord, typeId);
        // Renaming uses the same keys as loading, so it acts only within the caller's user,
        // module, scope and preset flag.
        filters.Rename(current.RequireUser().Id, DescriptorFor(module).Kord, id, write.Name, ScopeFor(module, preset, subModuleId), preset is not null);
        return NoContent();
    }

    /// <summary>Elimina un filtro esistente dell'utente su questo modulo.</summary>
    [HttpDelete("{module}/filtri/{id:int}")]
    public IActionResult EliminaFiltro(
        string module,
        int id,
        [FromQuery] int? subModuleId,
        [FromQuery] string pick = null,
        [FromQuery] int? ownerKord = null,
        [FromQuery] int? typeId = null)
    {
        var preset = PickPreset(module, pick);
        GateFor(module, preset, ownerKord, typeId);
        // Deletion answers 204 with no body whatever the repository found.
        filters.Delete(current.RequireUser().Id, DescriptorFor(module).Kord, id, ScopeFor(module, preset, subModuleId), preset is not null);
        return NoContent();
    }

    /// <summary>Ricerca per selezione di riferimento.</summary>
    [HttpPost("{module}/pick/{key}/search")]
    public ConsultazioneResult PickSearch(
        string module,
        string key,
        [FromBody] ConsultazioneRequest request,
        [FromQuery] int? ownerKord = null,
        [FromQuery] int? typeId = null)
    {
        // The preset key is required here, unlike the optional pick of the other actions; an
        // unknown key fails.
        var preset = ConsultazionePickPresets.Require(module, key);
        var privs = GateFor(module, preset, ownerKord, typeId);
        var user = current.RequireUser();
        // The record is copied with the scoped sub-module and reference type, so the incoming
        // request is not the one changed.
        // RefTypeId is only forwarded in reference context; any other preset clears it.
        var scopedRequest = request with
        {
            SubModuleId = ScopeFor(module, preset, request.SubModuleId),
            RefTypeId = preset.ReferenceContext ? typeId : null,
        };
        // Apply runs on the already scoped copy, and the preset is also handed to the query
        // service along with DatiP and the user's elevated flag.
        return query.Run(DescriptorFor(module), preset.Apply(scopedRequest), user.Id, privs.DatiP, user.IsElevated, preset);
    }

    /// <summary>Esegue la ricerca di consultazione.</summary>
    [HttpPost("{module}/search")]
    public ConsultazioneResult Search(string module, [FromBody] ConsultazioneRequest request)
    {
        // Without a preset the module's own gate applies. Only the sub-module is validated, and
        // every other request field, RefTypeId included, reaches the query as the client sent it.
        var privs = Gate(module);
        var user = current.RequireUser();
        var scopedRequest = request with { SubModuleId = FilterSubModuleId(module, request.SubModuleId) };
        return query.Run(DescriptorFor(module), scopedRequest, user.Id, privs.DatiP, user.IsElevated);
    }
}
