/*
 * Gives subclasses logging tagged with their runtime type name. The constructor builds the tag and
 * an ILogger from GetType(). Both output paths reject null or empty text, then prefix it through
 * GetLogMessage.
 */
using Microsoft.Extensions.Logging;
using xCommons.Extensions;
using xExceptions.Constants;

namespace xModels.Base
{
    public abstract class XBaseClass
    {
        private readonly string LOG_TAG;
        private readonly ILogger logger;
        public XBaseClass(ILoggerFactory loggerFactory)
        {
            LOG_TAG = GetType().Name;
            logger = loggerFactory.CreateLogger(GetType());
        }

        protected virtual string GetLogMessage(string message)
        {
            // Example: in a subclass Foo, "started" becomes "Foo => started".
            message = LOG_TAG + " => " + message;
            return message;
        }

        protected virtual void LogMessage(string message, LogLevel logLevel = LogLevel.Information)
        {
            // Null or empty text throws before anything is written.
            if (message.IsNullOrEmpty())
            {
                throw XException.InvalidArgs.ToException();
            }
            message = GetLogMessage(message);
            logger.Log(logLevel, message);
        }

        protected virtual void ConsoleMessage(string message)
        {
            if (message.IsNullOrEmpty())
            {
                throw XException.InvalidArgs.ToException();
            }
            message = GetLogMessage(message);
            System.Console.WriteLine(message);
        }
    }
}
