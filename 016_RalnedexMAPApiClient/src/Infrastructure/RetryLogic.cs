namespace Ralnedex.MAP.Api.Client.Infrastructure
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    /// Runs a call up to retryCount times, waiting retryInterval between attempts. When every
    /// attempt fails, all their exceptions are thrown together, first attempt first, in an
    /// AggregateException.
    /// </summary>
    public static class RetryLogic
    {
        public static void Do(Action action, TimeSpan retryInterval, int retryCount = 3)
        {
            Do<object>(() =>
            {
                action();
                return null;
            }, retryInterval, retryCount);
        }

        public static T Do<T>(Func<T> action, TimeSpan retryInterval, int retryCount = 3)
        {
            var exceptions = new List<Exception>();
            for (var attempt = 0; attempt < retryCount; attempt++)
            {
                if (attempt > 0)
                {
                    Thread.Sleep(retryInterval);
                }

                try
                {
                    return action();
                }
                catch (Exception ex)
                {
                    exceptions.Add(ex);
                }
            }

            throw new AggregateException(exceptions);
        }
    }
}
