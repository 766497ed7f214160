/*
 * Pre-allocates numberOfBuffers separate arrays of bufferSize bytes and hands them out and back
 * under a lock on the stack, so threads can share one pool.
 */
using System;
using System.Collections.Generic;

namespace Netty.Buffers
{
    public class BufferSlicePool
    {
        private readonly Stack<BufferSlice> pool = new Stack<BufferSlice>();

        public BufferSlicePool(int bufferSize, int numberOfBuffers)
        {
            for (int i = 0; i < numberOfBuffers; i++)
            {
                pool.Push(new BufferSlice(new byte[bufferSize], 0, bufferSize));
            }
        }

        public BufferSlice Pop()
        {
            BufferSlice pop = null;
            lock (pool)
            {
                if (pool.Count > 0)
                {
                    pop = pool.Pop();
                }
            }

            if (pop == null)
            {
                // An empty pool throws instead of returning null; the check runs outside the lock
                // on the value taken inside it.
                throw new Exception("缓存已经超过限制.");
            }
            return pop;
        }

        public void Push(BufferSlice item)
        {
            lock (pool)
            {
                pool.Push(item);
            }
        }
    }
}
