namespace Ixtarex.Engine
{
    /// <summary>
    /// How localized text is formatted: Smart detects numbers and money and formats them for the
    /// language; None leaves the text as it is.
    /// </summary>
    public enum LocFormattingType
    {
        Smart,
        None
    }

    public enum SetLanguageResult
    {
        SameLanguage,
        Success
    }
}
