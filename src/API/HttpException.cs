using System;

namespace Norvinix.API
{
    /// <summary>
    /// Http Exception. Is thrown when a http request fails
    /// </summary>
    public class HttpException : Exception
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="msg">Message of the exception</param>
        /// <param name="nested">nested inner exception. see <see cref="Exception.InnerException"/></param>
        public HttpException(string msg, Exception nested) : base(msg, nested)
        {
        }
    }
}
