using System;
using System.Collections.Generic;
using System.IO;

namespace JalsaNex
{
    // A mod offered by the marketplace: its description, where it is
    // downloaded from, its checksum and size, and the mods it conflicts with.
    public sealed class MarketMod
    {
        /// <summary>
        /// Text fields start empty, so the Length checks below work on a mod that lacks them.
        /// </summary>
        public string Id = "";
        public string Name = "";
        public string Author = "";
        public string Version = "";
        public string Category = "";
        public string Summary = "";
        public string Description = "";
        public string Image = "";
        public string Page = "";
        public string Download = "";
        public string Sha256 = "";
        public string RequiresSeltavo = "";
        public string NexusFile = "";            // the Nexus file id, when known
        public long Size;
        public int NexusMod;                     // > 0: the mod has a Nexus page
        /// <summary>
        /// Starts as an empty list, so a mod without conflicts needs no null check.
        /// </summary>
        public List<string> Conflicts = new List<string>();

        // Whether the mod is a known file of a Nexus page.
        public bool FromDownloads { get { return NexusMod > 0 && NexusFile.Length > 0; } }

        // Whether there is a download to install the mod from.
        public bool CanInstall { get { return Download.Length > 0; } }
    }

    // One downloaded zip: where it is, its size, time and version.
    public sealed class LocalDownload
    {
        /// <summary>
        /// Fields start empty or zero until the download is read.
        /// </summary>
        public string Path = "";
        public long Size;
        public DateTime Time;
        public string Version = "";
    }

    // A failure inside this file whose message shows as it is.
    public sealed class MarketException : Exception
    {
        /// <summary>
        /// The message is shown to the player as written.
        /// </summary>
        public MarketException(string message) : base(message) { }
    }
}
