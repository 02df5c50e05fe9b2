namespace Ixtarex.Engine
{
    /// <summary>
    /// Status the native store returns; negative values are errors, Success (0) and above are not.
    /// </summary>
    public enum IapError
    {
        Success = 0
    }
}
