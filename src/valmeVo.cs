/*
 * Registers a Revit external application whose startup creates the ribbon tab, then a panel inside
 * it, then two large buttons that launch commands from this assembly. Branding holds the colours
 * and turns packaged images into square, centred icons rendered at twice their nominal pixel size.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;
namespace VALMEVO
{
    public class App : IExternalApplication
    {
        public const string TabName = "valmeVo";
        public const string PanelName = "Hardware";

        public Result OnStartup(UIControlledApplication app)
        {
            try { app.CreateRibbonTab(TabName); }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { } // already exists

            // The panel is created inside the tab, so the tab must exist first, whether it was
            // made above or was already there.
            var panel = app.CreateRibbonPanel(TabName, PanelName);
            string asm = Assembly.GetExecutingAssembly().Location;

            panel.AddItem(Button<Commands.DoorHardwareCommand>(
                asm, "Door\nHardware", "door_hardware.png",
                "Build hardware sets, add doors to them, apply them to the model."));
            panel.AddItem(Button<Commands.AddToSetCommand>(
                asm, "Add to\nSet", "add_to_set.png",
                "Add the doors selected in any view to a hardware set."));

            return Result.Succeeded;
        }

        private static PushButtonData Button<T>(string dll, string text, string icon, string tip)
        {
            // Naming each button after its command type keeps the ids distinct. Revit finds the
            // command by its full class name inside the assembly at dll.
            var b = new PushButtonData("valmeVo_" + typeof(T).Name, text, dll, typeof(T).FullName);
            b.ToolTip = tip;
            b.LargeImage = Branding.Icon(icon, 32);
            b.Image = Branding.Icon(icon, 16);
            return b;
        }

        public Result OnShutdown(UIControlledApplication app) { return Result.Succeeded; }
    }

    public static class Branding
    {
        public static readonly System.Windows.Media.Color Grey = System.Windows.Media.Color.FromRgb(67, 65, 66);
        public static readonly System.Windows.Media.Color Green = System.Windows.Media.Color.FromRgb(187, 217, 93);

        public static BitmapImage Image(string name)
        {
            var b = new BitmapImage();
            b.BeginInit();
            // The image comes from the Resources folder built into the valmeVo assembly. OnLoad
            // reads it fully at EndInit, and Freeze makes it read-only.
            b.UriSource = new Uri("pack://application:,,,/valmeVo;component/Resources/" + name);
            b.CacheOption = BitmapCacheOption.OnLoad;
            b.EndInit();
            b.Freeze();
            return b;
        }

        // high-res render so it stays crisp when placed at ribbon size
        public static ImageSource Icon(string name, int size)
        {
            var src = Image(name);
            int px = (int)(size * 2.0);
            // The scale fits the image inside the square. For size 32, px is 64, and a 128 by 96
            // image gives s 0.5, so it is drawn at 64 by 48 with 8 pixels above and below.
            double s = Math.Min(px / (double)src.PixelWidth, px / (double)src.PixelHeight);
            double w = src.PixelWidth * s, h = src.PixelHeight * s;
            var v = new DrawingVisual();
            using (var dc = v.RenderOpen())
            {
                RenderOptions.SetBitmapScalingMode(v, BitmapScalingMode.HighQuality);
                dc.DrawImage(src, new Rect((px - w) / 2, (px - h) / 2, w, h));
            }
            // At 192 dpi, twice the 96 default, the 64 pixel bitmap displays at 32 units.
            var rtb = new RenderTargetBitmap(px, px, 192, 192, PixelFormats.Pbgra32);
            rtb.Render(v);
            rtb.Freeze();
            return rtb;
        }
    }
}
