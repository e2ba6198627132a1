/*
 * Exception type carrying a message, optionally wrapping the exception that caused it as
 * InnerException.
 */
using System;

namespace PineCone.Model
{
    public class PineConeException : Exception
    {
        public PineConeException(string message) : base(message) { }

        public PineConeException(string message, Exception innerException) : base(message, innerException) { }

    }
}
