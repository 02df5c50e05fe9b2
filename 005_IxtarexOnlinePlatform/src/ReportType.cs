/*
 * Enumerates report reasons; None is zero, the default for an unset value.
 */
namespace Ixtarex.OnlinePlatform
{
    public enum ReportType
    {
        None,
        IndecentLanguage,
        Flaming,
        Spamming,
        InappropriateName
    }
}
