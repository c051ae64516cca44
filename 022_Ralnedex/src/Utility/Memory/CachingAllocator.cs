/*
 * Reuses freed Buffers. Free zeroes a buffer's data and puts it in a pool, and disposing a Buffer
 * calls Free on its allocator. Allocate hands back a pooled buffer whose length matches the
 * request exactly, or creates a new one. The parameterless Free drops the whole pool.
 */
using System.Collections.Generic;

namespace Ralnedex.Utility.Memory
{
    public class CachingAllocator : IAllocator
    {
        private readonly object _bufferLock = new object();

        private List<Buffer> _buffers = new List<Buffer>();

        public Buffer Allocate(int size)
        {
            // Waits for pending finalizers and then forces a collection on every allocation,
            // before the pool is searched.
            System.GC.WaitForPendingFinalizers();
            System.GC.Collect();
            lock (_bufferLock)
            {
                foreach (Buffer buf in _buffers)
                {
                    if (buf.Data.Length.Equals(size))
                    {
                        // Removing an item while inside the foreach is followed at once by return,
                        // so the enumeration never continues past the change.
                        _buffers.Remove(buf);
                        return buf;
                    }
                }
                return new Buffer(this, size);
            }
        }

        public void Free(Buffer buffer)
        {
            // Zeroes the data outside the lock, so a reused buffer always comes back zero-filled.
            System.Array.Clear(buffer.Data, 0, buffer.Data.Length);
            lock (_bufferLock)
            {
                _buffers.Add(buffer);
            }
        }

        public void Free()
        {
            _buffers = new List<Buffer>();
        }
    }
}
