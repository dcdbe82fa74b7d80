using VALMEVO.Revit;

namespace VALMEVO.Core
{
    public static class Units
    {
        // Inches to feet-inches text, to the nearest 1/8", e.g. 36 -> 3'-0", 42 -> 3'-6",
        // 18.5 -> 1'-6 1/2".
        public static string FtIn(double inches)
        {
            if (inches == 0) return "?";   // zero means unreadable, never a measurement (a door is at least 6")
            // Counted in eighths with banker's rounding: 18.0625 gives 144.5, rounds to 144, and
            // prints 1'-6".
            int total = (int)System.Math.Round(inches * 8, System.MidpointRounding.ToEven);
            int feet = total / 96, rem = total % 96;
            int i = rem / 8, f = rem % 8;
            string s = feet + "'-" + i;
            if (f != 0)
            {
                // Reduces the fraction: 4/8 becomes 1/2, 2/8 and 6/8 become 1/4 and 3/4, and odd
                // eighths stay as they are.
                int g = f % 4 == 0 ? 4 : (f % 2 == 0 ? 2 : 1);
                s += $" {f / g}/{8 / g}";
            }
            return s + "\"";
        }

        public static string SizeText(DoorData d)
        {
            return FtIn(d.Width) + " x " + FtIn(d.Height);
        }
    }
}
