/*
 * An exception that carries an ExceptionTypes category next to its message, so a catch block can
 * read the kind of database failure from ExceptionType.
 */
using System;

namespace Dot.StreamObject
{
    public class StreamException : Exception
    {
        public StreamException(string message, ExceptionTypes type) : base(message)
        {
            this.ExceptionType = type;
        }

        public ExceptionTypes ExceptionType { get; }
    }
}
