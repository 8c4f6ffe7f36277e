/*
 * Carries an operation's outcome to callers as a success flag, an optional payload in Data and an
 * optional Exception. All three are fixed at construction, since each property has only a getter.
 */
using System;

namespace Tallenia.Wrappers
{
    public class ResultType
    {
        private bool success;
        private Exception exception;
        private object data;

        public bool Success
        {
            get
            {
                return success;
            }
        }

        public Exception Exception
        {
            get
            {
                return exception;
            }
        }

        public object Data
        {
            get
            {
                return data;
            }
        }

        /// <summary>
        /// A single argument of any type lands in Data with Success true. This includes an
        /// Exception passed alone.
        /// </summary>
        public ResultType(object data)
        {
            this.data = data;
            success = true;
        }

        public ResultType(bool successful, Exception exception)
        {
            success = successful;
            this.exception = exception;
        }

        /// <summary>
        /// Overload choice follows the argument's static type: (bool, Exception) sets Exception,
        /// while (bool, object) sets Data.
        /// </summary>
        public ResultType(bool successful, object data)
        {
            success = successful;
            this.data = data;
        }

        public ResultType(bool successful, object data, Exception exception)
        {
            success = successful;
            this.data = data;
            this.exception = exception;
        }

        public ResultType(bool successful)
        {
            success = successful;
        }

        /// <summary>
        /// Means success with no data. The wrappers use it as a starting value that later
        /// assignments replace.
        /// </summary>
        public ResultType()
        {
            this.success = true;
        }

    }
}
