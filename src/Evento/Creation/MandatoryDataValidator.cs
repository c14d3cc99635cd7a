/*
 * Collects the errors that block creating an event. Each required reference type is checked for
 * repeated destinations, for too few rows and for each row's field values. Then each mandatory
 * custom data field that is neither read-only nor computed is checked for a blank value. An empty
 * result means the input passed.
 */
using Syrilio.Cdata;
using Syrilio.Riferimenti;
using Syrilio.Riferimenti.Domain;

namespace Syrilio.Evento.Creation;

/// <summary>
/// Valida riferimenti e dati obbligatori rispetto alla configurazione del template.
/// </summary>
public static class MandatoryDataValidator
{
    public static List<CreationError> Validate(
        IReadOnlyList<AvailableType> refReqs,
        IReadOnlyList<CdataSection> cdataSections,
        EventoCreationInput input)
    {
        var errors = new List<CreationError>();
        // Skips an error whose field and message are already listed, so a message raised by
        // several rows of one type appears once.
        void add(string field, string msg)
        {
            if (!errors.Any(e => e.Field == field && e.Message == msg))
                errors.Add(new CreationError(field, msg));
        }

        foreach (var req in refReqs)
        {
            // Rows with a DestinationId of zero or less are ignored, so they count neither as
            // duplicates nor toward MandatoryRows.
            var refs = (input.MandatoryRefs ?? new List<MandatoryRefIn>())
                .Where(r => r.TypeId == req.TypeId && r.DestinationId > 0).ToList();
            // Example: destinations 5, 5, 7 give 2 distinct values against 3 rows, so a duplicate
            // is reported.
            if (refs.Select(r => r.DestinationId).Distinct().Count() < refs.Count)
                add("mandatoryRefs", req.Name + ": lo stesso riferimento è indicato più volte");
            if (refs.Count < req.MandatoryRows)
                add("mandatoryRefs", req.Name + ": " + RefMandatoryValidator.DestMessage(req.DestKord));

            var defs = req.Fields.Select(f => new RefFieldDef(
                f.FieldId, f.TypeCode, f.Mandatory, f.ReadOnly, f.Min, f.Max, f.Name)).ToList();
            foreach (var r in refs)
            {
                // When a row repeats a field id, the last value is kept.
                var dict = (r.Values ?? new List<RefValueIn>())
                    .GroupBy(v => v.FieldId)
                    .ToDictionary(g => g.Key, g => g.Last().Value);
                var err = RefValidator.Validate(defs, dict);
                if (err != null) add("mandatoryRefs", req.Name + ": " + err);
            }
        }

        var iValues = (input.Cdata ?? new List<CdataValueIn>())
            .GroupBy(v => v.FieldId).ToDictionary(g => g.Key, g => g.Last().Value);
        foreach (var f in cdataSections.SelectMany(s => s.Fields)
                     .Where(f => f.Mandatory && !f.ReadOnly && !f.Computed))
        {
            // A missing entry leaves v null, which IsNullOrWhiteSpace treats as blank.
            iValues.TryGetValue(f.Id, out var v);
            if (string.IsNullOrWhiteSpace(v))
                add(f.Id.ToString(), "Il dato personalizzato \"" + (f.Name ?? "").Trim() + "\" è obbligatorio");
        }

        return errors;
    }
}
