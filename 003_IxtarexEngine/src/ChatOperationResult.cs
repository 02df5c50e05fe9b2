/*
 * Outcome of a chat operation: Success, Failed or IgnoringLanguageChanges.
 */
namespace Ixtarex.Engine
{
    public enum ChatOperationResult
    {
        Success,
        Failed,
        IgnoringLanguageChanges
    }
}
