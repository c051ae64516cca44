namespace Ralnedex.MAP.Common.Logging
{
    #region

    using System;
    using System.Runtime.CompilerServices;

    using Ralnedex.MAP.Common.Extensions;
    using Ralnedex.MAP.Common.Infrastructure;
    using Ralnedex.MAP.Common.Utility;
    using Ralnedex.MAP.Interfaces;

    using log4net;

    #endregion

    /// <summary>
    ///     Implementation of <see cref="ILogger" /> which leverages log4net.
    /// </summary>
    public class Log4netLogger : ILogger
    {
        #region Fields

        /// <summary>
        ///     Indicates whether the underlying <see cref="logger" /> should be disposed with this type.
        /// </summary>
        private readonly bool autoDispose;

        /// <summary>
        ///     The <see cref="ILog" /> to work with.
        /// </summary>
        private readonly ILog logger;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="Log4netLogger" /> class.
        /// </summary>
        /// <param name="logger">The <see cref="ILog" /> to use.</param>
        /// <param name="autoDispose">Indicates whether or not the associated <see cref="ILog" /> will be disposed with this instance.</param>
        public Log4netLogger(ILog logger, bool autoDispose)
        {
            // A null ILog is rejected here, so every later call can use the logger field without a
            // null check.
            Check.Argument.IsNotNull(logger, "logger");

            this.logger = logger;
            this.autoDispose = autoDispose;
        }

        #endregion

        /// <summary>
        ///     Filters out noisy exceptions.
        /// </summary>
        /// <param name="e">The exception to inspect, including its inner exceptions.</param>
        public static bool FilterException(Exception e)
        {
            // A null exception counts as filtered, returning true, so callers treat it the same as
            // a noisy one.
            if (e == null)
            {
                return true;
            }

            // The match is an ordinal, case-sensitive substring test on this exact text. Different
            // wording or casing is not filtered.
            if (e.Message.Contains("error connecting: Timeout expired"))
            {
                return true;
            }

            // The method recurses down the inner-exception chain and returns true if any level
            // matches. For example, an outer exception wrapping a timeout is filtered, and an
            // exception with no inner exception that doesn't match returns false.
            return e.InnerException != null && FilterException(e.InnerException);
        }

        #region Public Methods and Operators

        /// <summary>
        ///     Writes a debug entry.
        /// </summary>
        /// <param name="referenceId">An identifier for a given operation used for analysis tracing.</param>
        /// <param name="message">The <see cref="string" /> to log.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Debug(Guid referenceId, string message)
        {
            // The reference id is written in the Guid's default "D" format, followed by the
            // message.
            this.logger.Debug("reference: " + referenceId + " message: " + message);
        }

        /// <summary>
        ///     Writes a debug entry.
        /// </summary>
        /// <param name="message">The <see cref="string" /> to log.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Debug(string message)
        {
            this.logger.Debug(message);
        }

        /// <summary>
        ///     Writes a debug entry.
        /// </summary>
        /// <param name="message">The <see cref="string" /> to log.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Debug(Func<string> message)
        {
            // The delegate is evaluated before log4net's level check, so it runs even when debug
            // output is turned off.
            this.Debug(message());
        }

        /// <summary>
        ///     Writes a debug entry.
        /// </summary>
        /// <param name="referenceId">An identifier for a given operation used for analysis tracing.</param>
        /// <param name="message">The <see cref="string" /> to log.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Debug(Guid referenceId, Func<string> message)
        {
            this.Debug(referenceId, message());
        }

        /// <summary>
        ///     Writes a logging event entry.
        /// </summary>
        /// <param name="referenceId">An identifier for a given operation used for analysis tracing.</param>
        /// <param name="type">The functional area.</param>
        /// <param name="message">The message to log.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Event(Guid referenceId, LoggingEventType type, string message)
        {
            // Events are logged at Info level, and exceptions at Error level, so log4net level
            // filters treat the two separately.
            this.logger.Info("reference: " + referenceId + " type: " + type + " message: " + message);
        }

        /// <summary>
        ///     Writes a logging event entry.
        /// </summary>
        /// <param name="referenceId">An identifier for a given operation used for analysis tracing.</param>
        /// <param name="type">The functional area.</param>
        /// <param name="message">The message to log.</param>
        /// <param name="detail">Additional detail elaborating on the message.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Event(Guid referenceId, LoggingEventType type, string message, string detail)
        {
            this.logger.Info("reference: " + referenceId + " type: " + type + " message: " + message + " detail:" + detail);
        }

        /// <summary>
        ///     Writes a logging event entry.
        /// </summary>
        /// <param name="referenceId">An identifier for a given operation used for analysis tracing.</param>
        /// <param name="type">The functional area.</param>
        /// <param name="message">The message to log.</param>
        /// <param name="timeSpan">The elapsed time for a given operation.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Event(Guid referenceId, LoggingEventType type, string message, TimeSpan timeSpan)
        {
            // The total milliseconds are logged. For example, 2.5 seconds logs as "time(ms): 2500".
            this.logger.Info("reference: " + referenceId + " type: " + type + " message: " + message + " time(ms): "
                             + timeSpan.TotalMilliseconds);
        }

        /// <summary>
        ///     Writes a logging event entry.
        /// </summary>
        /// <param name="referenceId">An identifier for a given operation used for analysis tracing.</param>
        /// <param name="type">The functional area.</param>
        /// <param name="message">The message to log.</param>
        /// <param name="detail">Additional detail elaborating on the message.</param>
        /// <param name="timeSpan">The elapsed time for a given operation.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Event(Guid referenceId, LoggingEventType type, string message, string detail, TimeSpan timeSpan)
        {
            this.logger.Info("reference: " + referenceId + " type: " + type + " message: " + message + " time(ms): "
                             + timeSpan.TotalMilliseconds + " detail: " + detail);
        }

        /// <summary>
        ///     Writes a logging event entry.
        /// </summary>
        /// <param name="referenceId">An identifier for a given operation used for analysis tracing.</param>
        /// <param name="type">The functional area.</param>
        /// <param name="message">The message to log.</param>
        /// <param name="detail">Additional detail elaborating on the message.</param>
        /// <param name="timeSpan">The elapsed time for a given operation.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Event(Guid referenceId, LoggingEventType type, Func<string> message, string detail, TimeSpan timeSpan)
        {
            // The message delegate is invoked exactly once while the text is built; the detail
            // label here has no space after the colon.
            this.logger.Info("reference: " + referenceId + " type: " + type + " message: " + message() + " time(ms): "
                             + timeSpan.TotalMilliseconds + " detail:" + detail);
        }

        /// <summary>
        ///     Writes a logging event entry.
        /// </summary>
        /// <param name="type">The functional area.</param>
        /// <param name="message">The message to log.</param>
        /// <param name="detail">Additional detail elaborating on the message.</param>
        /// <param name="timeSpan">The elapsed time for a given operation.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Event(LoggingEventType type, Func<string> message, string detail, TimeSpan timeSpan)
        {
            this.logger.Info("type: " + type + " message: " + message() + " time(ms): " + timeSpan.TotalMilliseconds + " detail: "
                             + detail);
        }

        /// <summary>
        ///     Writes a logging event entry.
        /// </summary>
        /// <param name="type">The functional area.</param>
        /// <param name="message">The message to log.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Event(LoggingEventType type, Func<string> message)
        {
            // The entry has a trailing space after the message.
            this.logger.Info("type: " + type + " message: " + message() + " ");
        }

        /// <summary>
        ///     Writes a logging event entry.
        /// </summary>
        /// <param name="referenceId">An identifier for a given operation used for analysis tracing.</param>
        /// <param name="message">The <see cref="string" /> to log.</param>
        /// <param name="exception">The <see cref="Exception" /> to log.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Exception(Guid referenceId, string message, Exception exception)
        {
            CreateExceptionLog(referenceId, message, exception);
        }

        /// <summary>
        ///     Writes a logging event entry.
        /// </summary>
        /// <param name="referenceId">An identifier for a given operation used for analysis tracing.</param>
        /// <param name="message">The <see cref="string" /> to log.</param>
        /// <param name="exception">The <see cref="Exception" /> to log.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Exception(Guid referenceId, Func<string> message, Exception exception)
        {
            CreateExceptionLog(referenceId, message(), exception);
        }

        /// <summary>
        ///     Writes a logging event entry.
        /// </summary>
        /// <param name="referenceId">An identifier for a given operation used for analysis tracing.</param>
        /// <param name="exception">The <see cref="Exception" /> to log.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Exception(Guid referenceId, Exception exception)
        {
            // A null exception is dropped silently instead of being logged, and the same applies
            // in the overload below.
            if (exception == null)
            {
                return;
            }

            this.CreateExceptionLog(referenceId, exception.Message, exception);
        }

        /// <summary>
        ///     Writes a logging event entry.
        /// </summary>
        /// <param name="exception">The <see cref="Exception" /> to log.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Exception(Exception exception)
        {
            if (exception == null)
            {
                return;
            }

            // No reference id exists here, so null is passed, and CreateExceptionLog does not use
            // it.
            this.CreateExceptionLog(null, exception.Message, exception);
        }

        /// <summary>
        ///     Writes a logging event entry.
        /// </summary>
        /// <param name="message">The <see cref="string" /> to log.</param>
        /// <param name="exception">The <see cref="Exception" /> to log.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Exception(Func<string> message, Exception exception)
        {
            // The exception is not null-checked here, so it is passed to log4net as-is.
            this.CreateExceptionLog(null, message(), exception);
        }

        #endregion

        #region Methods

        /// <summary>
        ///     Constructs the log entry of an exception.
        /// </summary>
        /// <param name="referenceId">An identifier for a given operation used for analysis tracing.</param>
        /// <param name="message">The <see cref="string" /> to log.</param>
        /// <param name="e">The <see cref="Exception" /> to log.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CreateExceptionLog(Guid? referenceId, string message, Exception e)
        {
            // log4net receives the exception object itself, so the configured layout controls how
            // the stack trace and inner exceptions are rendered. The reference id is not included
            // in this entry.
            this.logger.Error(message,e);
        }

        /// <summary>
        ///     Recursively parses the exception's inner exception looking further tracing data points
        /// </summary>
        /// <param name="e">The exception to parse.</param>
        /// <returns>The nested exception text.</returns>
        private static string GetInnerExceptionText(Exception e)
        {
            if (e != null)
            {
                // Each level writes type, message and stack trace, every item on its own line,
                // then appends the next inner exception's text, down to a null which adds nothing.
                return string.Format(
                    "type:{1}{0}{1}message:{1}{2}{1}stacktrace:{1}{3}{1}",
                    e.GetType().FullName,
                    Environment.NewLine,
                    e.Message,
                    e.StackTrace) + GetInnerExceptionText(e.InnerException);
            }

            return string.Empty;
        }
        #endregion
    }
}
