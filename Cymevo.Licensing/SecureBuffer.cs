/*
 * Zeroes every byte of a buffer in place; a null buffer is ignored.
 */
using System;

namespace Cymevo.Licensing
{
    public static class SecureBuffer
    {
        public static void Clear(byte[] buffer)
        {
            if (buffer != null)
            {
                Array.Clear(buffer, 0, buffer.Length);
            }
        }
    }
}
