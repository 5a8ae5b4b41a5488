/*
 * Exception that carries a Code: the two shorter constructors chain to the full one, defaulting
 * the code to ServiceUnknowError and the inner exception to null, and Code cannot change once set.
 */
using System;
using GALREVAN.Framework.Common.Responses;

namespace GALREVAN.APIGateway.Exceptions
{
    public class CoreExceptionModel : Exception
    {
        public CoreExceptionModel(string message) : this(message, Code.ServiceUnknowError, null)
        {
        }

        public CoreExceptionModel(string message, Code code) : this(message, code, null)
        {
        }

        public CoreExceptionModel(string message, Code code, Exception innerException) : base(message, innerException)
        {
            Code = code;
        }

        public Code Code { get; }
    }
}
