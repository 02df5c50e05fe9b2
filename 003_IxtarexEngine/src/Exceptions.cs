namespace Ixtarex.Engine
{
    using System;

    /// <summary>
    /// Exception thrown if the game is not installed correctly
    /// </summary>
    public class InvalidInstallationException : Exception
    {
        /// <inheritdoc/>
        public InvalidInstallationException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Exception thrown if we have multiple client/engine connection
    /// </summary>
    public class MultipleConnectionException : Exception
    {
        /// <inheritdoc/>
        public MultipleConnectionException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
