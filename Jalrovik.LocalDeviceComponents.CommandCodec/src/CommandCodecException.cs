using System;

namespace Jalrovik.LocalDeviceComponents.CommandCodec
{
    /// <summary>
    /// Base class for all exceptions that could be thrown from code 
    /// CommandCodec module.
    /// </summary>
    public class CommandCodecException : Exception
    {
        /// <summary>
        /// The name of model that caused exception
        /// </summary>
        public string ModelName { get; protected set; }

        /// <summary>
        /// CommandCodecException constructor.
        /// </summary>
        /// <param name="message">Error message.</param>
        public CommandCodecException(string message) : 
            base(message) 
        {
        }

        /// <summary>
        /// CommandCodecException constructor.
        /// </summary>
        /// <param name="message">Error message.</param>
        public CommandCodecException(string message, string modelName) :
            base(message)
        {
            // Only the two- and three-argument constructors set ModelName. The one-argument
            // constructor leaves it null, and ToString then prints "[] ".
            ModelName = modelName;
        }

        /// <summary>
        /// CommandCodecException constructor.
        /// </summary>
        /// <param name="message">Error message.</param>
        /// <param name="innerException">Inner exception.</param>
        public CommandCodecException(string message, Exception innerException, string modelName) :
            base(message, innerException)
        {
            ModelName = modelName;
        }

        /// <summary>
        /// Returns formatted error message.
        /// </summary>
        /// <returns>Error message.</returns>
        public override string ToString()
        {
            // The model name is put before the standard text so that logs show which model failed.
            return "[" + ModelName + "] " + base.ToString();
        }
    }

    /// <summary>
    /// The exception class that is generated when user traying
    /// to comunicate with model that is not supported.
    /// </summary>
    public class ModelNotSupportedException : CommandCodecException
    {
        /// <summary>
        /// ModelNotSupportedException constructor.
        /// </summary>
        /// <param name="modelName">The model name that caused an exception.</param>
        public ModelNotSupportedException(string modelName)
            : base("Model is not supported.")
        {
            // Set after the base call because the base constructor used here does not take a model
            // name.
            ModelName = modelName;
        }
    }

    /// <summary>
    /// The exception class that is generated when user traying
    /// to comunicate with property that is not supported.
    /// </summary>
    public class PropertyNotSupportedException : CommandCodecException
    {
        /// <summary>
        /// PropertyNotSupportedException constructor.
        /// </summary>
        /// <param name="propertyId">The property that is not supported.</param>
        /// <param name="modelName">The model name that caused an exception.</param>
        public PropertyNotSupportedException(int propertyId, string modelName)
            : base("Property is not supported: " + propertyId, modelName)
        {
            PropertyId = propertyId;
        }

        /// <summary>
        /// The property that is not supported.
        /// </summary>
        public int PropertyId { get; protected set; }
    }

    /// <summary>
    /// The exception class that generated when command response is not in proper format
    /// </summary>
    public class UnexpectedResponseException : CommandCodecException
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="response">Response string.</param>
        public UnexpectedResponseException(string response)
            : base("Unexpected response: " + response)
        {
        }
    }
}
