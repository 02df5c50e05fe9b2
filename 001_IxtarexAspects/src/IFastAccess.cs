namespace Ixtarex.Aspects
{
    /// <summary>
    /// The client interface for fast access
    /// </summary>
    public interface IFastAccess
    {
        /// <summary>
        /// Sets the value to the specified member
        /// </summary>
        /// <param name="token">The fast access token</param>
        /// <param name="level">The level byte to use</param>
        /// <param name="value">The value to set the member to</param>
        void SetFastValue(int token, int level, object value);

        /// <summary>
        /// Gets the value of the specified member
        /// </summary>
        /// <param name="token">The fast access token</param>
        /// <param name="level">The level byte to use</param>
        /// <returns>The value</returns>
        object GetFastValue(int token, int level);
    }
}
