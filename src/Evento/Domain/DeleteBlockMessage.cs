using System.Text.RegularExpressions;

namespace Syrilio.Evento.Domain;

/// <summary>
/// Shared user-facing wording for destructive-delete blocks.
/// </summary>
public static class DeleteBlockMessage
{
    public const string LinksExist =
        "Questo record è collegato ad altri, non è possibile eliminarlo. Verifica le dipendenze nella tab Collegamenti.";

    public static string WithHiddenHint(string baseMessage, bool anyHidden)
    {
        if (!anyHidden)
            return baseMessage;
        var trimmed = baseMessage.TrimEnd();
        // Avoids a doubled stop: "Bloccato." gets " ", "Bloccato" gets ". ".
        var sep = trimmed.EndsWith('.') || trimmed.EndsWith('!') ? " " : ". ";
        return trimmed + sep + "Attenzione: il record è collegato anche ad altri record non visibili.";
    }

    /// <summary>
    /// \z rather than $ so a trailing newline cannot pass the check.
    /// </summary>
    private static readonly Regex Alias = new(@"^[A-Za-z_][A-Za-z0-9_]*\z", RegexOptions.CultureInvariant);
    private static readonly Regex AliasColumn = new(
        @"^[A-Za-z_][A-Za-z0-9_]*\.[A-Za-z_][A-Za-z0-9_]*\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// True when the evento referenced by <paramref name="eventoIdColumn"/>
    /// lives in a class the caller must not see. Used for "collegato ad altri
    /// record non visibili" hints. Missing evento => false.
    /// <para/>
    /// <paramref name="eventoIdColumn"/> is a fixed SQL <c>alias.column</c> like
    /// <c>REF.ID_EVENTO</c> — never user input. Throws <see cref="ArgumentException"/>
    /// when the shape is off so a mistake cannot become injection.
    /// </summary>
    public static string HiddenEvento(string eventoIdColumn)
    {
        // A null column is tested as empty, which fails the pattern and throws rather than
        // throwing NullReferenceException.
        if (!AliasColumn.IsMatch(eventoIdColumn ?? ""))
            throw new ArgumentException(
                "Expected alias.column, got '" + eventoIdColumn + "'.", nameof(eventoIdColumn));
        return "EXISTS (SELECT 1 FROM EVA_TESTATA_EVENTO HID_EVT WHERE HID_EVT.ID_EVENTO = "
               + eventoIdColumn + " AND NOT (" + HiddenClass.RowVisible("HID_EVT") + "))";
    }

    /// <summary>
    /// Hidden-owner probe for EVA_REFERENCE rows whose owner is an evento:
    /// the ref row's type has MODULE_KORD_ID 14 and its ID_EVENTO points
    /// at an evento in a hidden class. <paramref name="refAlias"/> and
    /// <paramref name="typeAlias"/> are fixed SQL aliases — never user input,
    /// the same contract as HiddenEvento.
    /// </summary>
    public static string HiddenReferenceOwner(string refAlias, string typeAlias)
        => "(" + RequireAlias(typeAlias) + ".MODULE_KORD_ID = 14 AND "
               + HiddenEvento(RequireAlias(refAlias) + ".ID_EVENTO") + ")";

    /// <summary>Hidden-owner probe for the module-data (cdata) rows whose
    /// owner is one of the events, shaped the same way as
    /// <see cref="HiddenReferenceOwner"/>: KORD_APP is the owner module and the
    /// pointer is read from the section's value row.</summary>
    public static string HiddenCdataOwner(string valueAlias, string sectionAlias)
        => "(" + RequireAlias(sectionAlias) + ".KORD_APP = 14 AND "
               + HiddenEvento(RequireAlias(valueAlias) + ".ID_MODULE_REC_ID") + ")";

    /// <summary>
    /// The alias is concatenated into SQL; a non-identifier throws before any fragment is built.
    /// </summary>
    private static string RequireAlias(string alias)
    {
        if (!Alias.IsMatch(alias ?? ""))
            throw new ArgumentException(
                "Invalid SQL alias '" + alias + "'.", nameof(alias));
        return alias!;
    }
}
