/*
 * Declares an internal exception type that carries no custom message or inner exception.
 */
using System;

namespace RallaRen.Search.WebApp.Controllers
{
    class UserNotMappedToSourceSystemException : Exception
    {
        /// <summary>
        /// This is the only constructor, so the message is always Exception's default text.
        /// </summary>
        public UserNotMappedToSourceSystemException()
        {
        }
    }
}
