namespace Syrilio.Messaggi;

/// <summary>How an obsolete main document may be opened: as usual, with a warning, or not at all.</summary>
public enum ObsoleteDocumentOpen
{
    Open,
    Warn,
    Refuse,
}
