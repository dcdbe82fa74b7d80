namespace VALMEVO.Core
{
    /// <summary>The default catalog.</summary>
    internal static class CatalogData
    {
        /// <summary>Each category: its sections, and options per section.</summary>
        public static readonly (string cat,
            (string section, string[] opts)[] sections)[] Defaults =
        {
            ("Hang", new (string,string[])[] {
                ("Hinges", new[]{
                    "Butt hinges, standard weight",
                    "Butt hinges, heavy weight",
                    "Butt hinges, NRP (non-removable pin)",
                    "Continuous hinge, geared",
                    "Continuous hinge, pin & barrel",
                    "Spring hinges",
                    "Pivots, offset",
                    "Pivots, center hung"}),
                ("Power transfer", new[]{
                    "Electric hinge",
                    "Concealed power transfer",
                    "Door cord / loop"})}),
            ("Secure", new (string,string[])[] {
                ("Lock / latch function", new[]{
                    "Passage","Privacy","Office / Entry","Classroom",
                    "Classroom security (intruder)","Storeroom",
                    "Corridor / Apartment","Entrance (exterior)","Dummy trim"}),
                ("Lock type", new[]{"Cylindrical lever","Mortise lever","Interconnected lock"}),
                ("Exit device", new[]{
                    "Rim","Mortise","Surface vertical rod","Concealed vertical rod",
                    "Rim with removable mullion"}),
                ("Exit device trim", new[]{
                    "Lever trim (night latch)","Lever trim (classroom)",
                    "Pull trim (dummy)","Exit only (no trim)"}),
                ("Flush bolts", new[]{
                    "Manual flush bolts","Automatic flush bolts",
                    "Self-latching flush bolts","Dust-proof strike"}),
                ("Cylinder / core", new[]{
                    "Standard cylinder","Interchangeable core (IC)",
                    "Removable core","Mortise cylinder","Rim cylinder"}),
                ("Electrified locking", new[]{
                    "Electric strike","Electrified lockset",
                    "Electrified exit device","Delayed egress",
                    "Electromagnetic lock (maglock)"}),
                ("Access control", new[]{"Card reader","Card reader with keypad","Keypad"}),
                ("Push / pull", new[]{"Push plate & pull","Pull handle","Push / pull bar"})}),
            ("Control", new (string,string[])[] {
                ("Closer", new[]{
                    "Surface, regular arm","Surface, parallel arm","Surface, parallel arm with stop",
                    "Surface, hold-open arm","Concealed overhead","Floor closer",
                    "Closer-holder (fire alarm release)"}),
                ("Stop / holder", new[]{
                    "Wall stop","Floor stop","Overhead stop","Overhead stop / holder",
                    "Magnetic hold-open (fire alarm release)"}),
                ("Coordinator", new[]{"Bar coordinator","Concealed coordinator"}),
                ("Automatic operator", new[]{
                    "Low-energy operator with actuators","Full-power operator"})}),
            ("Protect", new (string,string[])[] {
                ("Protective plates", new[]{
                    "Kick plate","Kick plate + mop plate",
                    "Armor plate","Edge guards"}),
                ("Astragal", new[]{
                    "Overlapping astragal","Split astragal",
                    "Fire-rated astragal","Meeting stile seals"}),
                ("Seals / gasketing", new[]{
                    "Smoke gasketing","Intumescent seals",
                    "Weatherstripping","Acoustic seals","Light seals"}),
                ("Door bottom", new[]{"Door sweep","Automatic door bottom","Rain drip"}),
                ("Threshold", new[]{
                    "Saddle threshold","Low-profile accessible threshold",
                    "Thermally broken threshold","Threshold with gasket"}),
                ("Silencers", new[]{"Silencers"})}),
        };
    }
}
