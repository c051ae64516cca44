namespace Ralnedex.MAP.Common.Infrastructure
{
    using System;
    using System.Diagnostics;

    /// <summary>
    ///     Boiler plate pattern for managing instance disposal.
    /// </summary>
    public abstract class Disposable : IDisposable
    {
        /// <summary>
        ///     Indicates whether the resources have been disposed yet.
        /// </summary>
        private bool isDisposed;

        /// <summary>
        ///     Finalizes an instance of the <see cref="Disposable" /> class.
        /// </summary>
        [DebuggerStepThrough]
        ~Disposable()
        {
            // When called from the finalizer, DisposeCore is skipped, because managed fields may
            // already have been finalized.
            this.Dispose(false);
        }

        /// <summary>
        ///     Explicitly disposes of the underlying resources.
        /// </summary>
        [DebuggerStepThrough]
        public void Dispose()
        {
            this.Dispose(true);
            // Suppressing finalization after an explicit dispose stops the finalizer from running
            // Dispose(false) later.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        ///     Core disposal logic.
        /// </summary>
        [DebuggerStepThrough]
        protected virtual void DisposeCore()
        {
        }

        /// <summary>
        ///     Triggers a clean up of resources if the instance has not already been disposed yet.
        /// </summary>
        /// <param name="disposing">Indicates whether the call comes from an explicit dispose rather than the finalizer.</param>
        [DebuggerStepThrough]
        private void Dispose(bool disposing)
        {
            // This guard makes repeated Dispose calls run DisposeCore at most once.
            if (!this.isDisposed)
            {
                if (disposing)
                {
                    this.DisposeCore();
                }
            }

            // The flag is also set on the finalizer path, so DisposeCore never runs for an
            // instance that was only finalized.
            this.isDisposed = true;
        }
    }
}
