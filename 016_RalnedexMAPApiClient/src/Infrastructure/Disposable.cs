namespace Ralnedex.MAP.Api.Client.Infrastructure
{
    using System;

    /// <summary>
    ///     Boiler plate pattern for managing instance disposal: subclasses release their resources
    ///     in DisposeCore, which runs at most once and only on an explicit Dispose.
    /// </summary>
    public abstract class Disposable : IDisposable
    {
        private bool isDisposed;

        ~Disposable()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        ///     Core disposal logic.
        /// </summary>
        protected virtual void DisposeCore()
        {
        }

        private void Dispose(bool disposing)
        {
            if (!this.isDisposed && disposing)
            {
                this.DisposeCore();
            }

            this.isDisposed = true;
        }
    }
}
