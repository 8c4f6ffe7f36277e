/*
 * SystemException subclass with only a parameterless constructor, so it carries the default
 * message.
 */
using System;

namespace Tallenia.Exceptions
{
    public class UntrustCertificateException : SystemException
    {
        public UntrustCertificateException()
        {

        }
    }
}
