/*
 * Immutable data shapes for tabular data and paired selection lists: column metadata, versioned
 * rows, a bundle of columns, rows and insert defaults, and two lists of selectable entries that
 * each carry a lock flag. Each type is a sealed record written out by hand, with a constructor
 * that stores its arguments unchanged, init-only properties, and a Deconstruct that returns the
 * values in constructor order. None of the constructors validate their input, so nulls and empty
 * lists pass through to whoever reads them. A `with` expression copies an instance shallowly, so
 * any lists or dictionaries in it are shared with the original.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Syrilio.Opzioni
{
    /// <summary>
    /// Record equality compares each property with its default comparer, so Lookup is compared by
    /// reference: two columns whose lookup lists hold the same items but are separate list objects
    /// are not equal.
    /// </summary>
    public sealed record OpzioniColumn
    {
        /// <summary>
        /// Lookup and DefaultValue default to null and NotBlank to false, so readers must handle a
        /// null Lookup as well as an empty one.
        /// </summary>
        public OpzioniColumn(string Name, string Caption, string SqlType, bool Nullable, bool Key, bool Identity, bool Editable, bool Required, bool HasDefault, int? MaxLength, int? Precision, int? Scale, IReadOnlyList<OpzioniLookup> Lookup = null, object DefaultValue = null, bool NotBlank = false)
        {
            this.Name = Name;
            this.Caption = Caption;
            this.SqlType = SqlType;
            this.Nullable = Nullable;
            this.Key = Key;
            this.Identity = Identity;
            this.Editable = Editable;
            this.Required = Required;
            this.HasDefault = HasDefault;
            this.MaxLength = MaxLength;
            this.Precision = Precision;
            this.Scale = Scale;
            this.Lookup = Lookup;
            this.DefaultValue = DefaultValue;
            this.NotBlank = NotBlank;
        }

        public string Name { get; init; }
        public string Caption { get; init; }
        public string SqlType { get; init; }
        public bool Nullable { get; init; }
        public bool Key { get; init; }
        public bool Identity { get; init; }
        public bool Editable { get; init; }
        public bool Required { get; init; }
        public bool HasDefault { get; init; }
        /// <summary>
        /// MaxLength, Precision and Scale are nullable, so null (not given) is distinct from an
        /// explicit 0.
        /// </summary>
        public int? MaxLength { get; init; }
        public int? Precision { get; init; }
        public int? Scale { get; init; }
        public IReadOnlyList<OpzioniLookup> Lookup { get; init; }
        public object DefaultValue { get; init; }
        public bool NotBlank { get; init; }

        /// <summary>
        /// The out parameters follow the constructor's order exactly; adding a property means
        /// inserting it at the same position in both, or positional deconstruction will bind values
        /// to the wrong variables.
        /// </summary>
        public void Deconstruct(out string Name, out string Caption, out string SqlType, out bool Nullable, out bool Key, out bool Identity, out bool Editable, out bool Required, out bool HasDefault, out int? MaxLength, out int? Precision, out int? Scale, out IReadOnlyList<OpzioniLookup> Lookup, out object DefaultValue, out bool NotBlank)
        {
            Name = this.Name;
            Caption = this.Caption;
            SqlType = this.SqlType;
            Nullable = this.Nullable;
            Key = this.Key;
            Identity = this.Identity;
            Editable = this.Editable;
            Required = this.Required;
            HasDefault = this.HasDefault;
            MaxLength = this.MaxLength;
            Precision = this.Precision;
            Scale = this.Scale;
            Lookup = this.Lookup;
            DefaultValue = this.DefaultValue;
            NotBlank = this.NotBlank;
        }
    }
}
namespace Syrilio.Opzioni
{
    /// <summary>
    /// Values is keyed by string, and Version is stored alongside it as given; equality compares
    /// the Values dictionary by reference, not by content.
    /// </summary>
    public sealed record OpzioniRow
    {
        public OpzioniRow(IReadOnlyDictionary<string, object> Values, string Version)
        {
            this.Values = Values;
            this.Version = Version;
        }

        public IReadOnlyDictionary<string, object> Values { get; init; }
        public string Version { get; init; }

        public void Deconstruct(out IReadOnlyDictionary<string, object> Values, out string Version)
        {
            Values = this.Values;
            Version = this.Version;
        }
    }
}
namespace Syrilio.Opzioni
{
    /// <summary>
    /// InsertDefaults is null when the argument is omitted, which is different from an empty
    /// dictionary, so consumers must check for null before reading it.
    /// </summary>
    public sealed record OpzioniData
    {
        public OpzioniData(IReadOnlyList<OpzioniColumn> Columns, IReadOnlyList<OpzioniRow> Rows, IReadOnlyDictionary<string, object> InsertDefaults = null)
        {
            this.Columns = Columns;
            this.Rows = Rows;
            this.InsertDefaults = InsertDefaults;
        }

        public IReadOnlyList<OpzioniColumn> Columns { get; init; }
        public IReadOnlyList<OpzioniRow> Rows { get; init; }
        public IReadOnlyDictionary<string, object> InsertDefaults { get; init; }

        public void Deconstruct(out IReadOnlyList<OpzioniColumn> Columns, out IReadOnlyList<OpzioniRow> Rows, out IReadOnlyDictionary<string, object> InsertDefaults)
        {
            Columns = this.Columns;
            Rows = this.Rows;
            InsertDefaults = this.InsertDefaults;
        }
    }
}
namespace Syrilio.Opzioni
{
    /// <summary>
    /// Id, Description and the Selected flag are stored exactly as passed; Selected is init-only,
    /// so changing it means making a copy with `with`.
    /// </summary>
    public sealed record OpzioniReferenceSelection
    {
        public OpzioniReferenceSelection(int Id, string Description, bool Selected)
        {
            this.Id = Id;
            this.Description = Description;
            this.Selected = Selected;
        }

        public int Id { get; init; }
        public string Description { get; init; }
        public bool Selected { get; init; }

        public void Deconstruct(out int Id, out string Description, out bool Selected)
        {
            Id = this.Id;
            Description = this.Description;
            Selected = this.Selected;
        }
    }
}
namespace Syrilio.Opzioni
{
    /// <summary>
    /// Each list has its own lock flag, and the flags are stored separately from the list contents;
    /// nothing in this type ties them together or stops a caller from building a locked list with
    /// different selections.
    /// </summary>
    public sealed record OpzioniReferenceSelections
    {
        public OpzioniReferenceSelections(bool OriginsLocked, bool DestinationsLocked, IReadOnlyList<OpzioniReferenceSelection> Origins, IReadOnlyList<OpzioniReferenceSelection> Destinations)
        {
            this.OriginsLocked = OriginsLocked;
            this.DestinationsLocked = DestinationsLocked;
            this.Origins = Origins;
            this.Destinations = Destinations;
        }

        public bool OriginsLocked { get; init; }
        public bool DestinationsLocked { get; init; }
        public IReadOnlyList<OpzioniReferenceSelection> Origins { get; init; }
        public IReadOnlyList<OpzioniReferenceSelection> Destinations { get; init; }

        public void Deconstruct(out bool OriginsLocked, out bool DestinationsLocked, out IReadOnlyList<OpzioniReferenceSelection> Origins, out IReadOnlyList<OpzioniReferenceSelection> Destinations)
        {
            OriginsLocked = this.OriginsLocked;
            DestinationsLocked = this.DestinationsLocked;
            Origins = this.Origins;
            Destinations = this.Destinations;
        }
    }
}
