/*
 * Maps hardware option names to the sentences that describe how a door operates with that option.
 * Lock and latch functions get one or two sentences each, while exit device trim, electrified
 * locking and flush bolts get one. Keys are the same lowercase strings used as option keys in the
 * matching HwInfoData categories. All four tables are built once, on first use of the class.
 */
namespace VALMEVO.Core
{
    internal static class OperationData
    {
        /// <summary>
        /// Arrays hold the sentences in order. Where there are two, the free-egress sentence comes
        /// first, and passage and dummy trim have only one. Keys are exact and case-sensitive, so a
        /// function name not listed here throws through the indexer.
        /// </summary>
        public static readonly System.Collections.Generic.Dictionary<string, string[]> Function = new System.Collections.Generic.Dictionary<string, string[]>
        {
            ["passage"] = new[] { "Free ingress and egress at all times." },
            ["privacy"] = new[] { "Free egress at all times.", "Occupant locks with the inside button or turn; emergency release from outside." },
            ["office / entry"] = new[] { "Free egress at all times.", "Outside lever locked by the inside push button or by key; key retracts the latch from outside." },
            ["classroom"] = new[] { "Free egress at all times.", "Outside lever locked and unlocked by key from the outside." },
            ["classroom security (intruder)"] = new[] { "Free egress at all times.", "Outside lever locked and unlocked by key from either side; can be locked from inside the room." },
            ["storeroom"] = new[] { "Free egress at all times.", "Outside lever always locked; entry by key." },
            ["corridor / apartment"] = new[] { "Free egress at all times; the inside lever retracts latch and deadbolt together.", "Deadbolt thrown by key outside or turn inside." },
            ["entrance (exterior)"] = new[] { "Free egress at all times.", "Outside lever locked by key or turn button; key retracts the latch from outside." },
            ["dummy trim"] = new[] { "Non-latching; door is pushed or pulled open." },
        };

        /// <summary>
        /// One sentence per key, and the keys are the five exit device trim names from HwInfoData.
        /// </summary>
        public static readonly System.Collections.Generic.Dictionary<string, string> Trim = new System.Collections.Generic.Dictionary<string, string>
        {
            ["lever trim (night latch)"] = "Outside lever always locked; entry by key.",
            ["lever trim (classroom)"] = "Outside lever locked or unlocked by key and stays as set.",
            ["lever trim (passage / re-entry)"] = "Outside lever always free; free ingress at all times.",
            ["pull trim (dummy)"] = "Outside pull only; entry when the device is dogged.",
            ["exit only (no trim)"] = "Exit only; no entry from outside.",
        };

        /// <summary>
        /// The maglock sentence names a motion sensor and a push-to-exit button, so it reads
        /// correctly only when those parts are part of the opening.
        /// </summary>
        public static readonly System.Collections.Generic.Dictionary<string, string> Electric = new System.Collections.Generic.Dictionary<string, string>
        {
            ["electric strike"] = "A valid credential releases the electric strike for entry; mechanical egress is unaffected.",
            ["electrified lockset"] = "A valid credential unlocks the outside lever for entry; the door relocks when closed.",
            ["electrified exit device"] = "A valid credential retracts the latch for entry.",
            ["delayed egress"] = "Egress is delayed with a local alarm as permitted by code; releases on fire alarm or power loss.",
            ["electromagnetic lock (maglock)"] = "Electromagnetic lock holds the door closed; a valid credential, the motion sensor or the push-to-exit button releases it, and it releases on fire alarm and power loss.",
        };

        /// <summary>
        /// There is no entry for the dust-proof strike, so lookups with that name need TryGetValue.
        /// </summary>
        public static readonly System.Collections.Generic.Dictionary<string, string> Bolts = new System.Collections.Generic.Dictionary<string, string>
        {
            ["manual flush bolts"] = "Inactive leaf held closed by manual flush bolts; opened only as needed.",
            ["automatic flush bolts"] = "Inactive leaf latches automatically when the active leaf closes.",
            ["self-latching flush bolts"] = "Inactive leaf latches automatically when closed.",
        };
    }
}
