using System;
using xExceptions.Models;

namespace xCommons.Exceptions
{
    /// <summary>
    /// Carries an XError, so that a controller can answer with the code and message it was thrown
    /// with.
    /// </summary>
    public class XErrorException : Exception
    {
        public XError Error { get; }

        public XErrorException(XError error) : base(error?.Message)
        {
            Error = error;
        }
    }
}
