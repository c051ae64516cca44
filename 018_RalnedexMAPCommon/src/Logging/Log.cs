using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using Ralnedex.MAP.Common.Extensions;
using Ralnedex.MAP.Common.Utility;
using Ralnedex.MAP.Interfaces;

namespace Ralnedex.MAP.Common.Logging
{
    /// <summary>
    ///     This class is used to allow us to abstract the actual logging implementation that we are
    ///     using.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Until SetLogFactory runs, every calling type gets a new DumbLogger. The factory receives
        /// the type whose method called into Log, not Log itself.
        /// </summary>
        private static Func<Type, ILogger> logFactory = t => new DumbLogger();

        #region Debug
        /// <summary>
        ///     Writes an Debug message to the log.
        /// </summary>
        /// <param name="referenceId">
        ///     The reference Id of the item being logged.
        /// </param>
        /// <param name="message">
        ///     The message to write to the log.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [DebuggerStepThrough]
        public static void Debug(Guid referenceId, string message)
        {
            // Unlike the other overloads, this one drops a null, empty or whitespace message
            // silently instead of passing it to Check.Argument.
            if (!string.IsNullOrWhiteSpace(message))
            {
                GetLog().Debug(referenceId, message);
            }
        }
        /// <summary>
        ///     Writes an Debug message to the log.
        /// </summary>
        /// <param name="referenceId">
        ///     The reference Id of the item being logged.
        /// </param>
        /// <param name="format">
        ///     The format string for the Debug message to be logged.
        /// </param>
        /// <param name="args">
        ///     The arguments to be used in message formatting.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [DebuggerStepThrough]
        public static void Debug(Guid referenceId, string format, params object[] args)
        {
            // Only the format is checked, and args may be empty. GetLog is evaluated before Format
            // runs, so the logger is chosen before the message is built.
            Check.Argument.IsNotEmpty(format, "format");

            GetLog().Debug(referenceId, Format(format, args));
        }
        #endregion

        #region Event

        /// <summary>
        ///     Writes an Event message to the log.
        /// </summary>
        /// <param name="referenceId">
        ///     The reference Id of the item being logged.
        /// </param>
        /// <param name="type">
        ///     The type of log event to write.
        /// </param>
        /// <param name="message">
        ///     The message to write to the log.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [DebuggerStepThrough]
        public static void Event(Guid referenceId, LoggingEventType type, string message)
        {
            Check.Argument.IsNotEmpty(message, "message");

            GetLog().Event(referenceId, type, message);
        }



        /// <summary>
        ///     Writes an Event message to the log.
        /// </summary>
        /// <param name="referenceId">
        ///     The reference Id of the item being logged.
        /// </param>
        /// <param name="type">
        ///     The type of log event to write.
        /// </param>
        /// <param name="format">
        ///     The format string for the event message to be logged.
        /// </param>
        /// <param name="args">
        ///     The arguments to be used in message formatting.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [DebuggerStepThrough]
        public static void Event(Guid referenceId, LoggingEventType type, string format, params object[] args)
        {
            // A call with a reference id, a type and two strings binds here, not to the
            // message-and-detail overload, because that overload takes the message before the
            // type. The second string then becomes a format argument.
            Check.Argument.IsNotEmpty(format, "format");

            GetLog().Event(referenceId, type, Format(format, args));
        }

        /// <summary>
        ///     Writes an Event message to the log.
        /// </summary>
        /// <param name="referenceId">
        ///     The reference Id of the item being logged.
        /// </param>
        /// <param name="message">
        ///     The message to write to the log.
        /// </param>
        /// <param name="type">
        ///     The type of log event to write.
        /// </param>
        /// <param name="detail">
        ///     The detail of the event to write to the log.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [DebuggerStepThrough]
        public static void Event(Guid referenceId, string message, LoggingEventType type, string detail)
        {
            // Both message and detail must pass the check. An event without detail needs the
            // three-argument overload.
            Check.Argument.IsNotEmpty(message, "message");
            Check.Argument.IsNotEmpty(detail, "detail");

            GetLog().Event(referenceId, type, message, detail);
        }

        /// <summary>
        ///     Writes an Event message to the log.
        /// </summary>
        /// <param name="referenceId">
        ///     The reference Id of the item being logged.
        /// </param>
        /// <param name="type">
        ///     The type of log event to write.
        /// </param>
        /// <param name="message">
        ///     The message to write to the log.
        /// </param>
        /// <param name="totalTime">
        ///     The total time for this activity.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [DebuggerStepThrough]
        public static void Event(Guid referenceId, LoggingEventType type, string message, TimeSpan totalTime)
        {
            Check.Argument.IsNotEmpty(message, "message");

            GetLog().Event(referenceId, type, message, totalTime);
        }

        /// <summary>
        ///     Writes an Event message to the log.
        /// </summary>
        /// <param name="referenceId">
        ///     The reference Id of the item being logged.
        /// </param>
        /// <param name="type">
        ///     The type of log event to write.
        /// </param>
        /// <param name="totalTime">
        ///     The total time for this activity.
        /// </param>
        /// <param name="format">
        ///     The format string for the event message to be logged.
        /// </param>
        /// <param name="args">
        ///     The arguments to be used in message formatting.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [DebuggerStepThrough]
        public static void Event(
            Guid referenceId,
            LoggingEventType type,
            TimeSpan totalTime,
            string format,
            params object[] args)
        {
            // The TimeSpan comes before the format here, but after the message in the non-format
            // overload.
            Check.Argument.IsNotEmpty(format, "format");

            GetLog().Event(referenceId, type, Format(format, args), totalTime);
        }

        /// <summary>
        ///     Writes an Event message to the log.
        /// </summary>
        /// <param name="referenceId">
        ///     The reference Id of the item being logged.
        /// </param>
        /// <param name="message">
        ///     The message to write to the log.
        /// </param>
        /// <param name="type">
        ///     The type of log event to write.
        /// </param>
        /// <param name="detail">
        ///     The detail of the event to write to the log.
        /// </param>
        /// <param name="totalTime">
        ///     The total time for this activity.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [DebuggerStepThrough]
        public static void Event(
            Guid referenceId,
            LoggingEventType type,
            string message,
            string detail,
            TimeSpan totalTime)
        {
            // Both strings are required. Message comes before detail in the parameter list,
            // although detail is checked first.
            Check.Argument.IsNotEmpty(detail, "detail");
            Check.Argument.IsNotEmpty(message, "message");

            GetLog().Event(referenceId, type, message, detail, totalTime);
        }

        /// <summary>
        ///     Writes an Event message to the log.
        /// </summary>
        /// <param name="referenceId">
        ///     The reference Id of the item being logged.
        /// </param>
        /// <param name="type">
        ///     The type of log event to write.
        /// </param>
        /// <param name="format">
        ///     The format string for the event message to be logged.
        /// </param>
        /// <param name="detail">
        ///     The detail of the event to write to the log.
        /// </param>
        /// <param name="totalTime">
        ///     The total time for this activity.
        /// </param>
        /// <param name="args">
        ///     The arguments to be used in message formatting.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [DebuggerStepThrough]
        public static void Event(
            Guid referenceId,
            LoggingEventType type,
            string detail,
            string format,
            TimeSpan totalTime,
            params object[] args)
        {
            // Here detail precedes format, the reverse of the message-and-detail overloads.
            // Swapping them still compiles because both are strings.
            Check.Argument.IsNotEmpty(format, "format");
            Check.Argument.IsNotEmpty(detail, "detail");

            GetLog().Event(referenceId, type, Format(format, args), detail, totalTime);
        }

        #endregion

        #region Exception

        /// <summary>
        ///     Writes a Exception message to the log.
        /// </summary>
        /// <param name="referenceId">
        ///     The reference Id of the item being logged.
        /// </param>
        /// <param name="exception">
        ///     The exception to write in the log.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [DebuggerStepThrough]
        public static void Exception(Guid referenceId, Exception exception)
        {
            Check.Argument.IsNotNull(exception, "exception");

            GetLog().Exception(referenceId, exception);
        }

        /// <summary>
        ///     Writes a Exception message to the log.
        /// </summary>
        /// <param name="referenceId">
        ///     The reference Id of the item being logged.
        /// </param>
        /// <param name="message">
        ///     The message to log before the exception.
        /// </param>
        /// <param name="exception">
        ///     The exception to write in the log.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [DebuggerStepThrough]
        public static void Exception(Guid referenceId, string message, Exception exception)
        {
            // Only null is rejected. An empty message is accepted here, unlike in the Event
            // overloads.
            Check.Argument.IsNotNull(message, "message");
            Check.Argument.IsNotNull(exception, "exception");

            GetLog().Exception(referenceId, message, exception);
        }

        /// <summary>
        ///     Writes a <see cref="Log.Exception" /> message to the log.
        /// </summary>
        /// <param name="referenceId">
        ///     The reference Id of the item being logged.
        /// </param>
        /// <param name="exception">
        ///     The exception to write in the log.
        /// </param>
        /// <param name="format">
        ///     The format string for the event message to be logged.
        /// </param>
        /// <param name="args">
        ///     The arguments to be used in message formatting.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [DebuggerStepThrough]
        public static void Exception(Guid referenceId, Exception exception, string format, params object[] args)
        {
            Check.Argument.IsNotEmpty(format, "format");
            Check.Argument.IsNotNull(exception, "exception");

            GetLog().Exception(referenceId, Format(format, args), exception);
        }

        #endregion

        #region Debug
        /// <summary>
        ///     Writes an Debug message to the log.
        /// </summary>
        /// <param name="message">
        ///     The message to write to the log.
        /// </param>        
        [MethodImpl(MethodImplOptions.NoInlining)]
        [DebuggerStepThrough]
        public static void Debug(string message)
        {
            // This overload rejects blank messages through Check.Argument, whereas Debug(Guid,
            // string) skips them without error.
            Check.Argument.IsNotEmpty(message, "message");

            // Overloads without a reference id use a fresh Guid per call, so separate entries
            // cannot be tied together by id.
            GetLog().Debug(Guid.NewGuid(), message);
        }
        #endregion

        #region Event

        /// <summary>
        ///     Writes an Event message to the log.
        /// </summary>
        /// <param name="type">
        ///     The type of log event to write.
        /// </param>
        /// <param name="message">
        ///     The message to write to the log.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [DebuggerStepThrough]
        public static void Event(LoggingEventType type, string message)
        {
            Check.Argument.IsNotEmpty(message, "message");

            GetLog().Event(Guid.NewGuid(), type, message);
        }

        /// <summary>
        ///     Writes an Event message to the log.
        /// </summary>
        /// <param name="message">
        ///     The message to write to the log.
        /// </param>
        /// <param name="detail">
        ///     The detail of the event to write to the log.
        /// </param>
        /// <param name="type">
        ///     The type of log event to write.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [DebuggerStepThrough]
        public static void Event(string message, string detail, LoggingEventType type)
        {
            Check.Argument.IsNotEmpty(message, "message");
            Check.Argument.IsNotEmpty(detail, "detail");

            GetLog().Event(Guid.NewGuid(), type, message, detail);
        }

        /// <summary>
        ///     Writes an Event message to the log.
        /// </summary>
        /// <param name="type">
        ///     The type of log event to write.
        /// </param>
        /// <param name="message">
        ///     The message to write to the log.
        /// </param>
        /// <param name="totalTime">
        ///     The total time for this activity.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [DebuggerStepThrough]
        public static void Event(LoggingEventType type, string message, TimeSpan totalTime)
        {
            Check.Argument.IsNotEmpty(message, "message");

            GetLog().Event(Guid.NewGuid(), type, message, totalTime);
        }

        /// <summary>
        ///     Writes an Event message to the log.
        /// </summary>
        /// <param name="type">
        ///     The type of log event to write.
        /// </param>
        /// <param name="totalTime">
        ///     The total time for this activity.
        /// </param>
        /// <param name="format">
        ///     The format string for the event message to be logged.
        /// </param>
        /// <param name="args">
        ///     The arguments to be used in message formatting.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [DebuggerStepThrough]
        public static void Event(LoggingEventType type, TimeSpan totalTime, string format, params object[] args)
        {
            Check.Argument.IsNotEmpty(format, "format");

            GetLog().Event(Guid.NewGuid(), type, Format(format, args), totalTime);
        }

        /// <summary>
        ///     Writes an Event message to the log.
        /// </summary>
        /// <param name="type">
        ///     The type of log event to write.
        /// </param>
        /// <param name="message">
        ///     The message to write to the log.
        /// </param>
        /// <param name="detail">
        ///     The detail of the event to write to the log.
        /// </param>
        /// <param name="totalTime">
        ///     The total time for this activity.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [DebuggerStepThrough]
        public static void Event(LoggingEventType type, string message, string detail, TimeSpan totalTime)
        {
            Check.Argument.IsNotEmpty(detail, "detail");
            Check.Argument.IsNotEmpty(message, "message");

            GetLog().Event(Guid.NewGuid(), type, message, detail, totalTime);
        }

        /// <summary>
        ///     Writes an Event message to the log.
        /// </summary>
        /// <param name="type">
        ///     The type of log event to write.
        /// </param>
        /// <param name="message">
        ///     The message to write to the log.
        /// </param>
        /// <param name="detail">
        ///     The detail of the event to write to the log.
        /// </param>        
        [MethodImpl(MethodImplOptions.NoInlining)]
        [DebuggerStepThrough]
        public static void Event(LoggingEventType type, string message, string detail)
        {
            Check.Argument.IsNotEmpty(detail, "detail");
            Check.Argument.IsNotEmpty(message, "message");

            GetLog().Event(Guid.NewGuid(), type, message, detail);
        }

        /// <summary>
        ///     Writes an Event message to the log.
        /// </summary>
        /// <param name="type">
        ///     The type of log event to write.
        /// </param>
        /// <param name="totalTime">
        ///     The total time for this activity.
        /// </param>
        /// <param name="detail">
        ///     The detail of the event to write to the log.
        /// </param>
        /// <param name="format">
        ///     The format string for the event message to be logged.
        /// </param>
        /// <param name="args">
        ///     The arguments to be used in message formatting.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [DebuggerStepThrough]
        public static void Event(
            LoggingEventType type,
            TimeSpan totalTime,
            string detail,
            string format,
            params object[] args)
        {
            // As with the reference-id version, detail precedes format.
            Check.Argument.IsNotEmpty(format, "format");
            Check.Argument.IsNotEmpty(detail, "detail");

            GetLog().Event(Guid.NewGuid(), type, Format(format, args), detail, totalTime);
        }

        #endregion

        #region Exception

        /// <summary>
        ///     Writes a Exception message to the log.
        /// </summary>
        /// <param name="exception">
        ///     The exception to write in the log.
        /// </param>        
        [MethodImpl(MethodImplOptions.NoInlining)]
        [DebuggerStepThrough]
        public static void Exception(Exception exception)
        {
            Check.Argument.IsNotNull(exception, "exception");

            GetLog().Exception(Guid.NewGuid(), exception);
        }

        /// <summary>
        ///     Writes a Exception message to the log.
        /// </summary>
        /// <param name="message">
        ///     The message to log before the exception.
        /// </param>
        /// <param name="exception">
        ///     The exception to write in the log.
        /// </param>        
        [MethodImpl(MethodImplOptions.NoInlining)]
        [DebuggerStepThrough]
        public static void Exception(string message, Exception exception)
        {
            // As with the reference-id version, an empty message passes; only null is rejected.
            Check.Argument.IsNotNull(message, "message");
            Check.Argument.IsNotNull(exception, "exception");

            GetLog().Exception(Guid.NewGuid(), message, exception);
        }
        #endregion

        /// <summary>
        /// Frame 2 must be the code that called a public Log method: frame 0 is GetLog and frame 1
        /// is the Log overload. NoInlining on GetLog and on every overload keeps those frames in
        /// place. Calling GetLog directly from other code yields the type of that code's caller
        /// instead.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ILogger GetLog()
        {
            ILogger log = null;
            try
            {
                StackTrace stackTrace = new StackTrace();
                // With two or fewer frames there is no calling type, so log stays null and the
                // fallback below is used.
                if (stackTrace.FrameCount > 2)
                {
                    Type callingType = stackTrace.GetFrame(2).GetMethod().DeclaringType;
                    // The factory runs on every log call; nothing here caches its result.
                    log = logFactory(callingType);
                }
            }
            catch (Exception ex)
            {
                // Any failure in the stack walk or in the factory, including a null factory, is
                // only traced and never reaches the caller.
                Trace.WriteLine("ILog is not configured: " + ex.Message);
            }
            // A factory that returns null also ends up here.
            if (log == null)
            {
                log = new DumbLogger();
            }

            return log;
        }

        /// <summary>
        /// Replaces the factory for all later calls in this AppDomain. Passing null makes every
        /// call trace an error and fall back to DumbLogger.
        /// </summary>
        public static void SetLogFactory(Func<Type, ILogger> factory)
        {
            logFactory = factory;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string Format(string format, params object[] args)
        {
            Check.Argument.IsNotEmpty(format, "format");

            return format.FormatWith(args);
        }
    }
}
