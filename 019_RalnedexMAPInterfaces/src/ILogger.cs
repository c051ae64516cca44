/*
 * Defines a logging contract with three families of calls: debug messages, typed events tagged
 * with a LoggingEventType, and exceptions. Most overloads come in pairs with and without a Guid
 * reference id, which lets related entries be tied together. Event overloads can also carry a
 * detail string and a TimeSpan.
 */
using System;

namespace Ralnedex.MAP.Interfaces
{
    /// <summary>
    /// Logging Event Types
    /// </summary>
    public enum LoggingEventType
    {
        Debug,
        Warn,
        Performance,
        Authentication,
        Administrative
    }

    public interface ILogger
    {
        #region Debug

        void Debug(Guid referenceId, string message);
        void Debug(string message);
        /// <summary>
        /// The Func&lt;string&gt; overloads hand construction of the message text to the
        /// implementation instead of building the string at the call site.
        /// </summary>
        void Debug(Func<string> message);
        void Debug(Guid referenceId, Func<string> message);

        #endregion

        #region Event

        void Event(Guid referenceId, LoggingEventType type, string message);
        void Event(Guid referenceId, LoggingEventType type, string message, string detail);
        void Event(Guid referenceId, LoggingEventType type, string message, TimeSpan timeSpan);
        void Event(Guid referenceId, LoggingEventType type, string message, string detail, TimeSpan timeSpan);
        void Event(Guid referenceId, LoggingEventType type, Func<string> message, string detail, TimeSpan timeSpan);
        void Event(LoggingEventType type, Func<string> message, string detail, TimeSpan timeSpan);
        void Event(LoggingEventType type, Func<string> message);

        #endregion

        #region Exception

        void Exception(Guid referenceId, string message, Exception exception);
        void Exception(Guid referenceId, Func<string> message, Exception exception);
        void Exception(Guid referenceId, Exception exception);
        /// <summary>
        /// The overloads without a message leave the exception itself as the whole entry.
        /// </summary>
        void Exception(Exception exception);
        void Exception(Func<string> message, Exception exception);

        #endregion
    }
}
