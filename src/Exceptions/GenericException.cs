/*
 * Internal Exception subclass whose only constructor takes a message for the base.
 */
using System;

namespace Tallenia.Exceptions
{
    class GenericException : Exception
    {
        public GenericException(string message) : base(message)
        {

        }
    }
}
