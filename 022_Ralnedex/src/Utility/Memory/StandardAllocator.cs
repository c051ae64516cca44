/*
 * Allocates a new Buffer on every request. Both Free overloads do nothing, so no buffer is ever
 * reused.
 */
namespace Ralnedex.Utility.Memory
{
    public class StandardAllocator : IAllocator
    {
        public Buffer Allocate(int size)
        {
            return new Buffer(this, size);
        }

        public void Free(Buffer buffer)
        {
        }

        public void Free()
        {
        }
    }
}
