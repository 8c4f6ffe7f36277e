using System;

namespace Tallenia.Exceptions
{
    /// <summary>
    /// Raised when the account service rejects the session.
    /// </summary>
    public class AccessDeniedException : Exception
    {
        public AccessDeniedException() : base()
        {

        }

        public AccessDeniedException(string message) : base(message)
        {

        }
    }
}
