using System.Collections.Generic;

namespace JalsaNex
{
    // One row of the Mods page's list; Item is the mod or plugin it shows.
    public sealed class ModRow
    {
        public string Group { get; set; }
        public string Name { get; set; }
        public string Sub { get; set; }
        public string Right { get; set; }
        public string Icon { get; set; }
        public bool On { get; set; }
        /// <summary>
        /// Typed as object so one list can hold mods and plugins alike.
        /// </summary>
        public object Item { get; set; }
        // The kinds a mod's files make up, for the filter chips.
        public List<string> Kinds { get; set; }
    }
}
