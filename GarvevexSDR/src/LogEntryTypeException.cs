/*
 * Defines an ApplicationException subclass with the three standard constructors, each passing its
 * arguments unchanged to the base class.
 */
using System;

namespace Garvevex.SDR
{
    public class LogEntryTypeException : ApplicationException
    {
        public LogEntryTypeException() : base()
        {
        }

        public LogEntryTypeException(string message) : base(message)
        {
        }

        public LogEntryTypeException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
