/*
 * Declares an exception type with no members of its own; each constructor only forwards its
 * arguments to Exception.
 */
using System;

namespace RallaRen.Search.Common
{
    public class ScriptedException : Exception
    {
        public ScriptedException()
        : base() { }

        public ScriptedException(string message)
            : base(message) { }

        public ScriptedException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
