/*
 * Holds a fixed reference table of door-hardware categories. Each lowercase category name maps to
 * a one-line hint about what that hardware does, plus a table of its options. Each option maps to
 * a description of when to choose it and an example opening. The table is built once, when the
 * class is first used, and nothing in this class changes it afterwards. Option names in the lock
 * function, exit device trim and electrified locking categories are the same strings used as keys
 * in OperationData, so both tables can be read with one option name.
 */
namespace VALMEVO.Core
{
    /// <summary>
    /// Internal, so the table can be reached only from within this assembly. The class holds data
    /// and no behavior.
    /// </summary>
    internal static class HwInfoData
    {
        /// <summary>
        /// Both dictionary levels use the default comparer, so lookups are exact and
        /// case-sensitive, and every key is stored lowercase. Reading a missing key through the
        /// indexer throws KeyNotFoundException, so use TryGetValue for names that may not be here.
        /// The tuple element names hint, rows, descr and ex exist only at compile time. Readonly
        /// fixes the reference but not the contents, so the dictionaries themselves stay mutable.
        /// </summary>
        public static readonly System.Collections.Generic.Dictionary<string, (string hint, System.Collections.Generic.Dictionary<string, (string descr, string ex)> rows)> Info = new System.Collections.Generic.Dictionary<string, (string hint, System.Collections.Generic.Dictionary<string, (string descr, string ex)> rows)>
        {
            // Each category entry pairs the hint for the whole category with its option rows.
            // Standard references inside hints are plain text and nothing parses them. Entries go
            // in through index initializers, which call the indexer setter, so a repeated category
            // or option key silently replaces the earlier entry instead of throwing.
            ["hinges"] =
            ("Carry the door's weight and let it swing (BHMA A156.1 butts, A156.26 continuous).", new System.Collections.Generic.Dictionary<string, (string descr, string ex)>
            {
                // Row values are (descr, ex): descr says where the option fits and ex names a
                // sample opening. Inch and foot marks inside these strings are written as
                // backslash-quote escapes; dropping the backslash would end the string literal
                // early.
                ["butt hinges, standard weight"] =
                ("Typical interior doors with normal traffic; the economical default.", "3'-0\" x 7'-0\" office door with no closer."),
                ["butt hinges, heavy weight"] =
                ("High-traffic doors, doors with closers, wide or heavy leaves and exterior doors.", "3'-6\" wide corridor door with a closer in a school."),
                ["butt hinges, nrp (non-removable pin)"] =
                ("Out-swinging exterior or lockable doors: pins can't be pulled to lift the door off.", "Out-swinging exterior exit door with the hinge barrels on the outside."),
                ["continuous hinge, geared"] =
                ("Full-height aluminum gear hinge: spreads load, resists sag; heavy-use and storefront entrances.", "Main aluminum storefront entrance to a school or retail store."),
                ["continuous hinge, pin & barrel"] =
                ("Full-height stainless pin-and-barrel for abusive or high-security openings (check rated listing).", "Gym or locker room door that takes constant abuse."),
                ["spring hinges"] =
                ("Self-closing on light-duty doors where code accepts them instead of a closer.", "Apartment unit entry door off a rated corridor that must self-close."),
                ["pivots, offset"] =
                ("Very tall or heavy doors where butts can't carry the load; floor-mounted bottom pivot.", "4'-0\" x 9'-0\" lead-lined X-ray room door."),
                ["pivots, center hung"] =
                ("Double-acting or minimal entrances, usually with a floor closer; door swings on its center line.", "Double-acting kitchen service door or frameless glass lobby door."),
            }),
            ["power transfer"] =
            ("Carries low-voltage wiring from the frame into the door for electrified locks and exit devices.", new System.Collections.Generic.Dictionary<string, (string descr, string ex)>
            {
                // Rows for carrying wiring into the door, which per the hint feeds electrified
                // locks and exit devices. The three rows run from a wired hinge through a
                // concealed transfer to an exposed loop, trading a hidden install against retrofit
                // ease.
                ["electric hinge"] =
                ("Wires through a butt hinge: simple and common for retrofits; limited wire count.", "Adding card access to an existing hollow-metal door."),
                ["concealed power transfer"] =
                ("Mortised into door edge and frame: hidden, more wires; preferred for new construction.", "New card-access suite entry in new construction."),
                ["door cord / loop"] =
                ("Exposed armored loop: cheapest and easiest retrofit, but visible and vandal-prone.", "Existing aluminum storefront where the frame can't be mortised."),
            }),
            ["lock / latch function"] =
            ("What each lever does: who can lock, unlock and enter (BHMA A156.2 cylindrical / A156.13 mortise).", new System.Collections.Generic.Dictionary<string, (string descr, string ex)>
            {
                // These nine keys match the nine keys of OperationData.Function character for
                // character, including the spaces around slashes and the parenthesized suffixes.
                // Renaming one here without renaming it there makes a lookup by the same name miss
                // in one table. The codes in parentheses are part of the description text only.
                ["passage"] =
                ("No locking; both levers always free (F75). Corridors, open offices, break rooms.", "Door between a corridor and an open break room."),
                ["privacy"] =
                ("Inside button or turn locks; emergency release outside (F76). Single-user toilets, bedrooms.", "Single-user restroom."),
                ["office / entry"] =
                ("Inside button locks the outside lever; key outside (F82). Offices locked on the way out.", "Private office the occupant locks when leaving at night."),
                ["classroom"] =
                ("Key locks/unlocks the outside lever from the corridor; inside always free (F84).", "Meeting room that facilities staff lock after hours."),
                ["classroom security (intruder)"] =
                ("Key locks the outside lever from inside the room (F110) - preferred for lockdown.", "K-12 classroom where teachers must lock without stepping into the corridor."),
                ["storeroom"] =
                ("Outside lever always locked, key to enter, inside free (F86). Storage, mechanical, custodial.", "Janitor or electrical closet that must never be left unlocked."),
                ["corridor / apartment"] =
                ("Latch plus deadbolt; inside lever retracts both. Dwelling units and higher-security rooms.", "Apartment or dorm unit entry door."),
                ["entrance (exterior)"] =
                ("Outside lever locked by key or turn button; building entries needing a lockable lever.", "Side entry of a small building where panic hardware isn't required."),
                ["dummy trim"] =
                ("Non-working lever or pull for looks: inactive leaves and push-only doors.", "Inactive leaf of a closet pair."),
            }),
            ["lock type"] =
            ("How the lock body is built into the door.", new System.Collections.Generic.Dictionary<string, (string descr, string ex)>
            {
                // Lock type describes how the lock body is built. It is kept separate from the
                // function category above, which covers what each lever does. The interconnected
                // row matches the single-motion release that the corridor / apartment function
                // describes.
                ["cylindrical lever"] =
                ("Bored lock (A156.2): economical and quick to install; fine for most interior doors.", "Typical office and classroom doors in a commercial building."),
                ["mortise lever"] =
                ("Lock body in the door edge (A156.13): stronger, longer-lasting, more functions; high-use doors.", "Hospital or university where the owner standard requires Grade 1 mortise locks."),
                ["interconnected lock"] =
                ("Latch and deadbolt linked so one lever turn retracts both; dwelling units needing single-motion egress.", "Apartment entry with a deadbolt that must release in one motion."),
            }),
            ["exit device"] =
            ("Push-bar ('panic') hardware: unlatches by pushing; required on many assembly, educational and high-occupancy exits.", new System.Collections.Generic.Dictionary<string, (string descr, string ex)>
            {
                // Exit device rows cover the latching arrangement; what the outside of the device
                // does is in the exit device trim category that follows. The rows differ on
                // whether they suit single doors or pairs, and the pair rows rely on a mullion,
                // vertical rods or a removable post.
                ["rim"] =
                ("Surface strike on the frame: simplest, most durable, lowest cost; singles, or pairs with a mullion.", "Single exterior exit door from a classroom wing or assembly room."),
                ["mortise"] =
                ("Latch in a mortise lock in the door edge: cleaner and more secure; single doors.", "Single main entrance where a rim strike looks too utilitarian."),
                ["surface vertical rod"] =
                ("Latches at head and floor for pairs without a mullion; exposed rods - use less-bottom-rod where allowed.", "Interior egress pair that needs a clear opening with no center post."),
                ["concealed vertical rod"] =
                ("Rods inside the door: cleaner and less vandal-prone than surface rods, but costlier to service.", "Hospital cross-corridor pair where carts would hit exposed rods."),
                ["rim with removable mullion"] =
                ("Two rim devices against a key-removable post: most secure and weathertight pair; post lifts out for moves.", "Exterior double egress doors at a school or gym."),
            }),
            ["exit device trim"] =
            ("What the outside of an exit device does.", new System.Collections.Generic.Dictionary<string, (string descr, string ex)>
            {
                // These five keys match OperationData.Trim key for key, so one trim name reads
                // both tables. The classroom and passage rows carry a "lever trim (...)" prefix,
                // so their keys stay distinct from the similarly named lock functions.
                ["lever trim (night latch)"] =
                ("Key unlocks the outside lever (storeroom-like); exterior and secure doors.", "Exterior staff door entered by key."),
                ["lever trim (classroom)"] =
                ("Key sets the outside lever locked or free and it stays that way; daytime-open entries.", "Main entrance left unlocked during business hours."),
                ["lever trim (passage / re-entry)"] =
                ("Outside lever always free; stair doors that must allow re-entry.", "Stair door on a floor where code requires stairway re-entry."),
                ["pull trim (dummy)"] =
                ("Pull only; entry by key elsewhere, by dogging, or exit-mostly doors.", "Inactive leaf of a pair, or a door dogged open during the day."),
                ["exit only (no trim)"] =
                ("Nothing outside; egress-only doors.", "Rear exit from a gym or theater never used for entry."),
            }),
            ["flush bolts"] =
            ("Lock the inactive leaf of a pair into the head and floor.", new System.Collections.Generic.Dictionary<string, (string descr, string ex)>
            {
                // There are four rows here, but OperationData.Bolts has only three. The dust-proof
                // strike is a floor strike rather than a bolt and has no operation sentence there,
                // so code reading Bolts with a key from this category must handle a missing entry.
                // The automatic row points to the coordinator category below.
                ["manual flush bolts"] =
                ("Hand-operated and cheapest - not where the inactive leaf is needed for egress or on most rated pairs.", "Non-rated storage closet pair; inactive leaf opens only to move equipment."),
                ["automatic flush bolts"] =
                ("Project automatically when the active leaf closes; rated pairs; needs a coordinator.", "Fire-rated pair to a mechanical room."),
                ["self-latching flush bolts"] =
                ("Bolts latch when the inactive leaf closes and retract by hand; rated pairs.", "Rated pair where the inactive leaf is rarely opened."),
                ["dust-proof strike"] =
                ("Floor strike that springs shut when the bolt is out: keeps debris out and avoids a trip hole.", "Any pair with a bottom flush bolt."),
            }),
            ["cylinder / core"] =
            ("Where the key goes; decides how the owner rekeys.", new System.Collections.Generic.Dictionary<string, (string descr, string ex)>
            {
                // Cylinder rows describe where the key goes and how rekeying works. The last two
                // rows tie to other categories by body type: the mortise cylinder goes with
                // mortise locks and mortise exit devices, and the rim cylinder goes with rim exit
                // devices.
                ["standard cylinder"] =
                ("Fixed cylinder: rekeying means removing it; small projects.", "Small tenant fit-out on a simple key system."),
                ["interchangeable core (ic)"] =
                ("Core swaps with a control key in seconds; campuses and large facilities.", "University or hospital campus with an in-house locksmith."),
                ["removable core"] =
                ("Large-format IC tied to a manufacturer's system; use to match an existing owner system.", "Renovation in a building already on a large-format core system."),
                ["mortise cylinder"] =
                ("Threaded cylinder for mortise locks and mortise exit devices.", "Storeroom-function mortise lock."),
                ["rim cylinder"] =
                ("Cylinder for rim exit devices and night latches.", "Rim exit device with night-latch trim."),
            }),
            ["electrified locking"] =
            ("Locks or releases electrically for card access, remote release or fire alarm.", new System.Collections.Generic.Dictionary<string, (string descr, string ex)>
            {
                // Same five keys as OperationData.Electric. The maglock row's descr is the longest
                // in the table because it lists the companion parts and the release conditions.
                // The Electric sentence for the same key repeats them, so wording changes to
                // either one should be checked against the other.
                ["electric strike"] =
                ("Releases the frame strike so the latch passes; keeps mechanical egress; common card-access retrofit.", "Adding card access to an existing office suite door."),
                ["electrified lockset"] =
                ("Lever locked/unlocked electrically: cleaner and more secure than a strike; fail-safe or fail-secure.", "New card-access IT or records room door."),
                ["electrified exit device"] =
                ("Electric latch retraction or electrified trim on panic hardware; pairs with auto operators.", "Exterior card-access entrance with an automatic operator."),
                ["delayed egress"] =
                ("Holds the door 15-30 s with an alarm before release; only in occupancies where code allows.", "Exit door from a memory-care unit."),
                ["electromagnetic lock (maglock)"] =
                ("Magnet on the frame holds an armature on the door: strong and simple, always fail-safe. Needs a motion sensor and push-to-exit button and must release on fire alarm and power loss (IBC 1010.2.13); keep the door's own latch on rated doors.", "Secure suite entry on a glass storefront door where a strike won't fit."),
            }),
            ["access control"] =
            ("The credential reader that decides who may enter; it signals the electrified lock to release.", new System.Collections.Generic.Dictionary<string, (string descr, string ex)>
            {
                // Each reader row describes a device that only signals. Its text says it needs
                // electrified locking, and the release itself comes from a row in the category
                // above.
                ["card reader"] =
                ("Badge or fob; the usual choice for staff doors. Needs electrified locking to act on.", "Staff entrance to an office suite."),
                ["card reader with keypad"] =
                ("Card plus PIN (two-factor) for higher security.", "Server room or pharmacy."),
                ["keypad"] =
                ("PIN only: no cards to issue, but codes get shared.", "Back-of-house storage with a small, stable staff."),
            }),
            ["push / pull"] =
            ("Non-latching door hardware for doors without a lock or exit device.", new System.Collections.Generic.Dictionary<string, (string descr, string ex)>
            {
                // Rows for doors with no lock or exit device, as the hint states. The dummy trim
                // function above covers a similar non-latching case from the lockset side.
                ["push plate & pull"] =
                ("Plate on the push side, pull on the other; restrooms, kitchens, service doors.", "Multi-stall restroom entry door."),
                ["pull handle"] =
                ("Larger grab handle for entrances and heavier doors.", "Pair of glass lobby doors."),
                ["push / pull bar"] =
                ("Bars across the stile: durable for storefront and heavy traffic.", "Aluminum vestibule doors at a building entrance."),
            }),
            ["closer"] =
            ("Closes and latches the door under control; required on rated doors and most exterior doors.", new System.Collections.Generic.Dictionary<string, (string descr, string ex)>
            {
                // Seven closer rows that vary by mounting position and hold-open behavior. The
                // hold-open arm row is limited to non-rated doors, while the closer-holder row
                // releases on fire alarm. The magnetic hold-open row under stop / holder states
                // the same release rule.
                ["surface, regular arm"] =
                ("Pull side, arm projects out: most efficient power; use where it can face the room.", "Office door swinging into the room, closer on the room side."),
                ["surface, parallel arm"] =
                ("Push side, arm folds along the door: use when the closer must sit on the push side (out-swing, corridor side); size up.", "Out-swinging exterior door - closer stays inside, out of weather and reach."),
                ["surface, parallel arm with stop"] =
                ("Adds a built-in stop where no wall stop works; avoid as the only stop on high-abuse doors.", "Exterior door with no wall behind it to stop the swing."),
                ["surface, hold-open arm"] =
                ("Mechanical hold-open - never on fire-rated doors.", "Non-rated classroom door propped open during the day."),
                ["concealed overhead"] =
                ("Hidden in the head frame: clean look for aluminum entrances; costlier, harder to service.", "Aluminum storefront entrance."),
                ["floor closer"] =
                ("In the floor under a pivot: invisible, for glass or center-hung doors; needs slab depth.", "Frameless glass lobby door."),
                ["closer-holder (fire alarm release)"] =
                ("Closer with a built-in electromagnetic hold-open that releases on fire alarm: the compliant way to hold rated corridor doors open where there's no wall for a magnet.", "Rated cross-corridor pair held open all day, opening onto open space."),
            }),
            ["stop / holder"] =
            ("Limits how far the door opens (and may hold it open) to protect walls, hardware and glass.", new System.Collections.Generic.Dictionary<string, (string descr, string ex)>
            {
                // This category key is the lowercase "stop / holder". The starter-set code passes
                // a capitalized "Stop / holder" as an item name, and the two strings are not equal
                // under the default comparer.
                ["wall stop"] =
                ("Cheapest and most reliable; first choice where a wall is behind the door.", "Office door opening against a stud wall (add blocking)."),
                ["floor stop"] =
                ("When there's no wall; a trip hazard, so keep out of traffic paths.", "Door swinging into the middle of a room with no wall within reach."),
                ["overhead stop"] =
                ("At the head: doors opening onto glass, equipment or open space, and exterior doors in wind.", "Door that would swing into a sidelight or casework."),
                ["overhead stop / holder"] =
                ("Also holds open; not on rated doors unless it releases on alarm.", "Non-rated storage room door held open for deliveries."),
                ["magnetic hold-open (fire alarm release)"] =
                ("Holds fire/smoke doors open and releases on alarm - the compliant way to hold rated doors open.", "Cross-corridor fire doors that stay open all day."),
            }),
            ["coordinator"] =
            ("Makes the inactive leaf of a pair close first so both leaves latch.", new System.Collections.Generic.Dictionary<string, (string descr, string ex)>
            {
                // Coordinator rows are the parts that the automatic flush bolts, overlapping
                // astragal and bar coordinator texts refer to when they say a coordinator is
                // needed.
                ["bar coordinator"] =
                ("Needed with an overlapping astragal or automatic flush bolts; mounts under the head stop.", "Rated pair with an overlapping astragal and automatic flush bolts."),
                ["concealed coordinator"] =
                ("Hidden in the head frame - nothing on the door face; needs a frame deep enough to take it.", "Pair in a clean, visible lobby where a surface bar would look out of place."),
            }),
            ["automatic operator"] =
            ("Powers the door open for accessibility or traffic.", new System.Collections.Generic.Dictionary<string, (string descr, string ex)>
            {
                // Two rows, split by speed and safety sensing. The electrified exit device row
                // above mentions pairing with an automatic operator.
                ["low-energy operator with actuators"] =
                ("Slow, push-button operation (BHMA A156.19); accessible entrances, no motion sensors required.", "Accessible main entrance with push-button actuators."),
                ["full-power operator"] =
                ("Fast operation with safety sensors (A156.10); very high-traffic entrances.", "Hospital emergency department or grocery entrance."),
            }),
            ["protective plates"] =
            ("Metal plates that take the abuse instead of the door face.", new System.Collections.Generic.Dictionary<string, (string descr, string ex)>
            {
                // The plate sizes are given in the text as heights in inches. Nothing parses these
                // numbers, so they only inform the reader.
                ["kick plate"] =
                ("Bottom 8-10\" of the push side; protects from feet and carts. The standard choice.", "Any door with a closer that people push open."),
                ["kick plate + mop plate"] =
                ("Adds a low plate on the pull side where floor cleaning damages the door.", "Restroom or kitchen door that gets wet-mopped."),
                ["armor plate"] =
                ("34-40\" tall for carts and gurneys; on rated doors, plates over 16\" need a labeled plate.", "Corridor door to a storage room or loading dock with cart traffic."),
                ["edge guards"] =
                ("Wrap the door edge in hospitals and back-of-house where edges get hit.", "Hospital patient room door."),
            }),
            ["astragal"] =
            ("Seals or covers the gap where the two leaves of a pair meet.", new System.Collections.Generic.Dictionary<string, (string descr, string ex)>
            {
                // Astragal rows for pairs. The overlapping row needs the coordinator category,
                // while the split row states it works without one, so the two choices differ in
                // which other rows they bring in.
                ["overlapping astragal"] =
                ("Covers the meeting gap; needs a coordinator; required on some rated pairs.", "Fire-rated pair where the door label calls for it."),
                ["split astragal"] =
                ("Half on each leaf: weather and sound seal without a coordinator; exterior pairs.", "Exterior pair without a center mullion."),
                ["fire-rated astragal"] =
                ("Listed astragal where the door label requires it on rated pairs.", "90-minute pair to a stair or mechanical room."),
                ["meeting stile seals"] =
                ("Gasket at the meeting stiles for smoke or sound without a full astragal.", "Smoke-rated cross-corridor pair."),
            }),
            ["seals / gasketing"] =
            ("Perimeter seals at the head and jambs.", new System.Collections.Generic.Dictionary<string, (string descr, string ex)>
            {
                // Perimeter seal rows. The acoustic row also needs a door bottom from the next
                // category, and the silencers row at the end names gasketing as its replacement.
                ["smoke gasketing"] =
                ("Smoke and draft control (UL 1784); corridor and smoke-rated doors.", "Door to a rated corridor that requires smoke and draft control."),
                ["intumescent seals"] =
                ("Expand in a fire; required on positive-pressure rated wood doors when not in the door.", "20-minute wood door whose manufacturer doesn't supply the seal."),
                ["weatherstripping"] =
                ("Air and water seal on exterior doors.", "Any exterior door."),
                ["acoustic seals"] =
                ("Sound rooms (conference, music, exam); needs the full perimeter plus a door bottom.", "Conference room or music practice room."),
                ["light seals"] =
                ("Darkrooms and AV rooms.", "Photo darkroom or projection booth."),
            }),
            ["door bottom"] =
            ("Seals or sheds water at the bottom of the door.", new System.Collections.Generic.Dictionary<string, (string descr, string ex)>
            {
                // Three door-bottom rows. The automatic row serves the sound and smoke rooms that
                // the acoustic and smoke seal rows above describe.
                ["door sweep"] =
                ("Surface brush or vinyl at the bottom; exterior doors with a threshold.", "Exterior hollow-metal door."),
                ["automatic door bottom"] =
                ("Drops only when the door closes: no drag; sound and smoke rooms.", "STC-rated conference room door."),
                ["rain drip"] =
                ("Sheds water off the head or bottom rail of exterior doors.", "Exterior door with no canopy overhead."),
            }),
            ["threshold"] =
            ("The strip at the floor that the door seals against.", new System.Collections.Generic.Dictionary<string, (string descr, string ex)>
            {
                // Threshold rows, which complete the floor seal together with the door bottom
                // category above.
                ["saddle threshold"] =
                ("Basic flat threshold for interior transitions.", "Change of floor finish from carpet to tile at a door."),
                ["low-profile accessible threshold"] =
                ("1/2\" max with beveled edges for accessibility; the usual exterior choice.", "Any exterior door on an accessible route."),
                ["thermally broken threshold"] =
                ("Stops condensation and heat loss at exterior doors of conditioned buildings.", "Exterior door of a heated building in a cold climate."),
                ["threshold with gasket"] =
                ("Built-in seal for weather or sound.", "Exterior door exposed to wind-driven rain."),
            }),
            ["silencers"] =
            ("Rubber bumpers in the frame stop that cushion closing.", new System.Collections.Generic.Dictionary<string, (string descr, string ex)>
            {
                // This is the only category whose single option has the same name as the category
                // itself. Its descr gives silencer counts per single frame and per pair, and says
                // to leave them out where gasketing is used.
                ["silencers"] =
                ("3 per single frame, 2 per pair; omit where gasketing is used (it does the same job).", "Hollow-metal frame with no gasketing."),
            }),
        };
    }
}
