/*
 * Plain Exception subclass whose two constructors, one with a message and one without, pass
 * straight to Exception.
 */
using System;

namespace Tallenia.Exceptions
{
    public class AuthenticateException : Exception
    {
        public AuthenticateException() : base()
        {

        }

        public AuthenticateException(string message) : base(message)
        {

        }
    }
}
