namespace Ralnedex.Utility.Memory
{
    /// <summary>
    /// Provides an interface for allocation and freeing of memory buffers.
    /// </summary>
    public interface IAllocator
    {
        /// <summary>
        /// Allocates a buffer of the specified size in GB.
        /// </summary>
        /// <param name="size">The size in GB.</param>
        /// <returns>The allocated buffer.</returns>
        Buffer Allocate(int size);

        /// <summary>
        /// Frees the specified buffer.
        /// </summary>
        /// <param name="buffer">The buffer to free.</param>
        void Free(Buffer buffer);

        /// <summary>
        /// Remove all allocations and deallocate the buffer.
        /// </summary>
        void Free();
    }
}
