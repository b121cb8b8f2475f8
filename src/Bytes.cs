/*
 * Finds the first place a byte pattern occurs in a file without reading the file whole, and After
 * returns the bytes that follow it. After runs the search first and then reopens the file to read
 * from just past the match, so the file is opened twice.
 */
using System;
using System.IO;

namespace JalsaNex
{
    internal static class Bytes
    {
        private const int BlockSize = 64 * 1024;

        // Where a byte string sits in a file, read a block at a time so an engine sized executable
        // is not loaded whole, which on a 32 bit process it could refuse.
        public static long IndexOf(string path, byte[] needle)
        {
            if (needle == null || needle.Length == 0) return 0;
            // The block has room for a full read plus the tail carried over from the last round,
            // which is at most needle.Length - 1 bytes.
            var block = new byte[BlockSize + needle.Length];
            int carried = 0;
            long consumed = 0;
            using (var stream = File.OpenRead(path))
            {
                for (; ; )
                {
                    int read = stream.Read(block, carried, BlockSize);
                    if (read <= 0) return -1;
                    int filled = carried + read;
                    int at = IndexOf(block, filled, needle);
                    if (at >= 0) return consumed + at;
                    // Keeping the last needle.Length - 1 bytes lets a match that straddles two
                    // reads still be found. With a 4 byte needle and a full first read, 3 bytes
                    // move to the front and consumed becomes 65533, so a match at block position 1
                    // in the next round is reported as 65534.
                    carried = Math.Min(needle.Length - 1, filled);
                    Buffer.BlockCopy(block, filled - carried, block, 0, carried);
                    consumed += filled - carried;
                }
            }
        }

        public static byte[] After(string path, byte[] needle, int max)
        {
            long at = IndexOf(path, needle);
            if (at < 0) return null;
            using (var stream = File.OpenRead(path))
            {
                stream.Position = at + needle.Length;
                var data = new byte[max];
                int filled = 0;
                int read;
                while (filled < max && (read = stream.Read(data, filled, max - filled)) > 0) filled += read;
                // Near the end of the file fewer than max bytes may follow the match, and the
                // array is trimmed to what was read.
                if (filled < data.Length) Array.Resize(ref data, filled);
                return data;
            }
        }

        private static int IndexOf(byte[] data, int length, byte[] needle)
        {
            for (int at = 0; at + needle.Length <= length; at++)
            {
                int i = 0;
                while (i < needle.Length && data[at + i] == needle[i]) i++;
                if (i == needle.Length) return at;
            }
            return -1;
        }
    }
}
