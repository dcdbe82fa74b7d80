/*
 * Holds one door's settings: item picks keyed by item name, a leaf size that defaults to 36 by 84,
 * an opening angle and a pair flag.
 */
using System.Collections.Generic;
namespace VALMEVO.Visualizer
{
    public class DoorConfig
    {
        public Dictionary<string, string> Picks = new Dictionary<string, string>();
        public double LeafWidth = 36.0;
        public double Height = 84.0;
        public double OpenDegrees;
        public bool Pair;

        /// <summary>
        /// Returns null when the item has no pick.
        /// </summary>
        public string Get(string item) { string f; return Picks.TryGetValue(item, out f) ? f : null; }
        public bool Has(string item) { return Picks.ContainsKey(item); }
    }
}
