using System;
using xCommons.Exceptions;
using xExceptions.Constants;
using xExceptions.Models;

namespace xCommons.Extensions
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// Throws the exception of the code; args fill the {0} placeholders of its text.
        /// </summary>
        public static void Throw(this XException code, params object[] args)
        {
            throw code.ToException(args);
        }

        /// <summary>
        /// Plain static form, for callers that import this class with using static.
        /// </summary>
        public static void Throw(XException code)
        {
            throw code.ToException();
        }

        public static Exception ToException(this XException code, params object[] args)
        {
            return code.ToXError(args).ToException();
        }

        public static Exception ToException(this XError error)
        {
            return new XErrorException(error);
        }

        public static XError ToXError(this XException code, params object[] args)
        {
            var message = code.GetStringValue();
            if (args.HasChild())
            {
                message = string.Format(message, args);
            }
            return new XError { Id = (int)code, Message = message };
        }

        /// <summary>
        /// Reads a response body as an XError; null when the body is not one.
        /// </summary>
        public static XError ToXError(this string content)
        {
            try
            {
                var error = content.FromJSON<XError>();
                return error.IsNull() || error.Id == 0 ? null : error;
            }
            catch
            {
                return null;
            }
        }
    }
}
