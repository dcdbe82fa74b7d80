using System;
using System.Collections.Generic;

namespace VALMEVO.Core
{
    /// <summary>The per-part detail shown in the info panel when an item is picked.</summary>
    public static class HwInfo
    {
        public static (string info, Dictionary<string, (string body, string tip)> opts) ItemInfo(CatalogItem item)
        {
            string whole = (item.Name ?? "").Trim().ToLowerInvariant();
            // Names match trimmed and lowercased. An unknown item gets an empty hint and no option
            // notes.
            if (!HwInfoData.Info.TryGetValue(whole, out var d)) d = ("", NoOptions);
            // The item's own Info, when set, replaces the built-in hint.
            return (!string.IsNullOrEmpty(item.Info) ? item.Info : d.hint, d.rows);
        }
        static readonly Dictionary<string, (string body, string tip)> NoOptions = new Dictionary<string, (string, string)>();
    }
}
