using System;

namespace Dorvilor.Baserow
{
    /// <summary>Baserow ответил не 2xx; <see cref="StatusCode"/> — код ответа.</summary>
    public sealed class BaserowException : Exception
    {
        public BaserowException(int statusCode, string message) : base(message) => StatusCode = statusCode;

        public int StatusCode { get; }
    }
}
