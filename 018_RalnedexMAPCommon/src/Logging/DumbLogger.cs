namespace Ralnedex.MAP.Common.Logging
{
    #region

    using System;
    using System.Diagnostics;

    using Ralnedex.MAP.Interfaces;

    #endregion

    /// <summary>
    ///     A logger abstraction for <see cref="Debugger" />
    /// </summary>
    public class DumbLogger : ILogger
    {
        #region Public Methods and Operators

        /// <summary>
        ///     Writes a debug entry.
        /// </summary>
        /// <param name="id">An identifier for tracing.</param>
        /// <param name="message">The text to printout.</param>
        public void Debug(Guid id, string message)
        {
            // Output goes to an attached debugger only, at level 1, with the category passed as
            // the second argument. The trace id is ignored in every overload of this class.
            Debugger.Log(1, "Debug", message);
        }

        /// <summary>
        ///     Writes a debug message.
        /// </summary>
        /// <param name="message">The text to printout.</param>
        public void Debug(string message)
        {
            Debugger.Log(1, "Debug", message);
        }

        /// <summary>
        ///     Writes a debug message.
        /// </summary>
        /// <param name="message">The function to provide a string which should be printed out.</param>
        public void Debug(Func<string> message)
        {
            // The delegate is always invoked, even when no debugger is attached, so any cost or
            // exception inside it still happens.
            Debugger.Log(1, "Debug", message());
        }

        /// <summary>
        ///     Writes a debug message.
        /// </summary>
        /// <param name="id">An identifier for tracing.</param>
        /// <param name="message">The function to provide a string which should be printed out.</param>
        public void Debug(Guid id, Func<string> message)
        {
            Debugger.Log(1, "Debug", message());
        }

        /// <summary>
        ///     Writes a logging event entry.
        /// </summary>
        /// <param name="id">An identifier for tracing.</param>
        /// <param name="type">The functional area.</param>
        /// <param name="message">The message to log.</param>
        public void Event(Guid id, LoggingEventType type, string message)
        {
            // The entry is the type, then the literal " ms: ", then the message, even when no time
            // is supplied. For example, a type of Startup with message "ok" logs "Startup ms: ok".
            Debugger.Log(1, "Event", type + " ms: " + message);
        }

        /// <summary>
        ///     Writes a logging event entry.
        /// </summary>
        /// <param name="id">An identifier for tracing.</param>
        /// <param name="type">The functional area.</param>
        /// <param name="message">The message to log.</param>
        /// <param name="detail">Additional detail elaborating on the message.</param>
        public void Event(Guid id, LoggingEventType type, string message, string detail)
        {
            Debugger.Log(1, "Event", type + " ms: " + message + detail);
        }

        /// <summary>
        ///     Writes a logging event entry.
        /// </summary>
        /// <param name="id">An identifier for tracing.</param>
        /// <param name="type">The functional area.</param>
        /// <param name="message">The message to log.</param>
        /// <param name="timeSpan">The elapsed time for a given operation.</param>
        public void Event(Guid id, LoggingEventType type, string message, TimeSpan timeSpan)
        {
            // The total milliseconds and the message are joined with no separator. For example,
            // 12.5 ms with message "done" gives "... ms: 12.5done".
            Debugger.Log(1, "Event", type + " ms: " + timeSpan.TotalMilliseconds + @message);
        }

        /// <summary>
        ///     Writes a logging event entry.
        /// </summary>
        /// <param name="id">An identifier for tracing.</param>
        /// <param name="type">The functional area.</param>
        /// <param name="message">The message to log.</param>
        /// <param name="detail">Additional detail elaborating on the message.</param>
        /// <param name="timeSpan">The elapsed time for a given operation.</param>
        public void Event(Guid id, LoggingEventType type, string message, string detail, TimeSpan timeSpan)
        {
            Debugger.Log(1, "Event", type + " ms: " + timeSpan.TotalMilliseconds + @message + detail);
        }

        /// <summary>
        ///     Writes a logging event entry.
        /// </summary>
        /// <param name="id">An identifier for tracing.</param>
        /// <param name="type">The functional area.</param>
        /// <param name="message">The message to log.</param>
        /// <param name="detail">Additional detail elaborating on the message.</param>
        /// <param name="timeSpan">The elapsed time for a given operation.</param>
        public void Event(Guid id, LoggingEventType type, Func<string> message, string detail, TimeSpan timeSpan)
        {
            // Only the message is written here; the type, detail and time span are not included in
            // the output.
            Debugger.Log(1, "Debug", message());
        }

        /// <summary>
        ///     Writes a logging event entry.
        /// </summary>
        /// <param name="type">The functional area.</param>
        /// <param name="message">The message to log.</param>
        /// <param name="detail">Additional detail elaborating on the message.</param>
        /// <param name="timeSpan">The elapsed time for a given operation.</param>
        public void Event(LoggingEventType type, Func<string> message, string detail, TimeSpan timeSpan)
        {
            Debugger.Log(1, "Debug", message() + detail);
        }

        /// <summary>
        ///     Writes a logging event entry.
        /// </summary>
        /// <param name="type">The functional area.</param>
        /// <param name="message">The message to log.</param>
        public void Event(LoggingEventType type, Func<string> message)
        {
            Debugger.Log(1, "Debug", message());
        }

        /// <summary>
        ///     Writes a logging event entry.
        /// </summary>
        /// <param name="id">An identifier for tracing.</param>
        /// <param name="message">The message to log.</param>
        /// <param name="exception">The exception to log.</param>
        public void Exception(Guid id, string message, Exception exception)
        {
            // A null exception makes this throw a NullReferenceException, and the message is
            // joined directly to the exception text.
            Debugger.Log(1, "Exception", message + exception.Message);
        }

        /// <summary>
        ///     Writes a logging event entry.
        /// </summary>
        /// <param name="id">An identifier for tracing.</param>
        /// <param name="message">The function to provide a string which should be printed out.</param>
        /// <param name="exception">The exception to log.</param>
        public void Exception(Guid id, Func<string> message, Exception exception)
        {
            Debugger.Log(1, "Debug", message());
        }

        /// <summary>
        ///     Writes a logging event entry.
        /// </summary>
        /// <param name="id">An identifier for tracing.</param>
        /// <param name="exception">The exception to log.</param>
        public void Exception(Guid id, Exception exception)
        {
            // Only the exception message reaches the output; the stack trace and inner exceptions
            // are not written.
            Debugger.Log(1, "Debug", exception.Message);
        }

        /// <summary>
        ///     Writes a logging event entry. No identifier, message or timespan to associate.
        /// </summary>
        /// <param name="exception">The exception to log.</param>
        public void Exception(Exception exception)
        {
            Debugger.Log(1, "Debug", exception.Message);
        }

        /// <summary>
        ///     Writes a logging event entry.
        /// </summary>
        /// <param name="message">The function to provide a string which should be printed out.</param>
        /// <param name="exception">The exception to log.</param>
        public void Exception(Func<string> message, Exception exception)
        {
            Debugger.Log(1, "Debug", message() + exception.Message);
        }

        #endregion
    }
}
