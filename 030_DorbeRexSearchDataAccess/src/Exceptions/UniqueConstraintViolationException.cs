/*
 * Exception that carries the names of the columns whose unique constraint was violated, along with
 * the message and the underlying cause.
 */
using System;

namespace DorbeRex.Search.DataAccess.Exceptions
{
    public class UniqueConstraintViolationException : Exception
    {
        public UniqueConstraintViolationException(
            string message,
            string[] columns,
            Exception innerException) : base(message, innerException)
        {
            this.Columns = columns;
        }
        public string[] Columns { get; set; }
    }
}
