/*
 * Extends SynchronizedCollection<byte> with bulk-add helpers and TakeRange, which copies a span of
 * bytes out and then removes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ISerialPorts
{
    public class ThreadSafeBuffer : SynchronizedCollection<byte>
    {
        public ThreadSafeBuffer() : base()
        {
        }

        public void AddRange(byte[] b)
        {
            for (int i = 0; i < b.Length; i++)
            {
                this.Add(b[i]);
            }
                
        }
        public void Add(byte[] src, int start, int count)
        {
            // Clamps count at the array end, so length 10, start 8 and count 5 adds 2 bytes.
            int c = (start + count < src.Length ? count : src.Length - start);
            for (int i = 0; i < c; i++)
            {
                this.Add(src[start + i]);
            }
        }
        public byte[] TakeRange(int start, int count)
        {
            List<byte> found = new List<byte>();

            if (start >= base.Count)
                return found.ToArray();
            // Clamps count the same way. Removing at start shifts the next byte into that index,
            // so start 2 and count 5 on 4 items takes 2 bytes.
            int c = (start + count < base.Count ? count : base.Count - start);
            for (int i = 0; i < c; i++)
            {
                found.Add(base[start]);
                base.RemoveAt(start);
            }
            return found.ToArray();
        }
    }
}
