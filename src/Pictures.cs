using System;
using System.IO;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JalsaNex
{
    // Pictures decode through WPF's own image code into a frozen Pbgra32 WriteableBitmap, at the
    // given width where one is given. Every twelfth picture forces a full collection with a
    // compaction of the large object heap, so the decoders' memory is handed back.
    internal static class Pictures
    {
        private const int Batch = 12;
        private static int sinceCollect;

        public static BitmapSource From(byte[] data, int width)
        {
            BitmapImage image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = new MemoryStream(data);
            // Setting only the width keeps the aspect ratio. A width of zero or less decodes at
            // full size.
            if (width > 0) image.DecodePixelWidth = width;
            // OnLoad reads the whole stream during EndInit, so the bitmap no longer depends on it.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            WriteableBitmap decoded = new WriteableBitmap(new FormatConvertedBitmap(image, PixelFormats.Pbgra32, null, 0.0));
            // Once frozen, the bitmap can be made on one thread and drawn on another.
            decoded.Freeze();
            if (Interlocked.Increment(ref sinceCollect) >= Batch)
            {
                // Only the thread whose count reached 12 or more resets it and pays for the
                // collection.
                Interlocked.Exchange(ref sinceCollect, 0);
                // CompactOnce applies to the next blocking full collection only, and then the
                // setting goes back to its default.
                System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
                GC.Collect(2, GCCollectionMode.Forced, true);
            }
            return decoded;
        }
    }
}
