using System;

namespace Ixtarex.Aspects
{
    /// <summary>
    /// The exception that is thrown when an error is encountered in Aspects.
    /// </summary>
    [Serializable]
    public class AspectException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AspectException"/> class.
        /// </summary>
        public AspectException()
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="AspectException"/> class.
        /// </summary>
        /// <param name="message">The message that explains this exception instance.</param>
        public AspectException(string message)
            : base(message)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="AspectException"/> class.
        /// </summary>
        /// <param name="message">The message that explains this exception instance.</param>
        /// <param name="inner">The exception that is the cause of this exception instance.</param>
        public AspectException(string message, Exception inner)
            : base(message, inner)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="AspectException"/> class.
        /// </summary>
        /// <param name="info">The System.Runtime.Serialization.SerializationInfo that holds the serialized object data about this exception instance.</param>
        /// <param name="context">The System.Runtime.Serialization.StreamingContext that contains the serialized object data about this exception instance.</param>
        protected AspectException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }
    }

    /// <summary>
    /// The exception that is thrown when a fast access member is not found.
    /// </summary>
    [Serializable]
    public class FastAccessException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FastAccessException"/> class.
        /// </summary>
        /// <param name="token">The fast access token.</param>
        public FastAccessException(int token)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="FastAccessException"/> class.
        /// </summary>
        /// <param name="message">The message that explains this exception instance.</param>
        /// <param name="token">The fast access token.</param>
        public FastAccessException(string message, int token)
            : base(message)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="FastAccessException"/> class.
        /// </summary>
        /// <param name="message">The message that explains this exception instance.</param>
        /// <param name="token">The fast access token.</param>
        /// <param name="inner">The exception that is the cause of this exception instance.</param>
        public FastAccessException(string message, int token, Exception inner)
            : base(message, inner)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="FastAccessException"/> class.
        /// </summary>
        /// <param name="info">The System.Runtime.Serialization.SerializationInfo that holds the serialized object data about this exception instance.</param>
        /// <param name="context">The System.Runtime.Serialization.StreamingContext that contains the serialized object data about this exception instance.</param>
        protected FastAccessException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }
    }
}
