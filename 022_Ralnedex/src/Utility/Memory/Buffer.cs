namespace Ralnedex.Utility.Memory
{
    /// <summary>
    /// Wraps a ushort array that belongs to the allocator passed in. Only an explicit Dispose hands
    /// the array back to that allocator.
    /// </summary>
    public class Buffer : System.IDisposable
    {
        private readonly IAllocator _allocator;
        private bool _disposed;

        public Buffer(IAllocator allocator, int size)
        {
            _allocator = allocator;
            Data = new ushort[size];
        }

        public ushort[] Data { get; set; }

        /// <summary>
        /// Finalizer
        /// </summary>
        ~Buffer()
        {
            Dispose(false);
        }

        /// <summary>
        /// There are two ways this is called:
        /// 1. Explicitly in the code, such as in a using statement block
        /// 2. Garbage Collector
        ///    When disposing is false, indicating that the garbage collector is doing the dispose,
        ///    all that should be done is essential object cleanup
        /// </summary>
        /// <param name="disposing">
        /// True when called explicitly, false when called by the garbage collector
        /// </param>
        public void Dispose(bool disposing)
        {
            // Once disposed, later Dispose calls do nothing. A buffer is returned to its allocator
            // at most once.
            if (!_disposed)
            {
                // The finalizer path returns nothing to the allocator, so a buffer that is never
                // disposed is simply collected.
                if (disposing)
                {
                    _allocator.Free(this);
                    _disposed = true;
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Nothing is left for the finalizer to do after an explicit dispose, so it is skipped.
            System.GC.SuppressFinalize(this);
        }
    }
}
