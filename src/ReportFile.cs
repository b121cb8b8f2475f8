/*
 * Holds one file's name, source, note, size and inclusion flag.
 */
using System.Drawing;
using System.IO.Compression;

namespace JalsaNex {
    public sealed class ReportFile{
        public bool Include=true;
        public string Name="",Source="",Note="";public long Size;
    }
}
