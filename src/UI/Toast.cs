using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace VALMEVO.UI;

// Corner popup for routine outcomes: a message that asks no question shouldn't demand an
// OK click. Click it to close; it also goes quietly after a few seconds.
public static class Toast
{
    /// <summary>
    /// The timer closes the toast after seconds, which must not be negative.
    /// </summary>
    public static void Show(string title, string text, int seconds = 5)
    {
        var stack = new StackPanel { Margin = new Thickness(14, 10, 14, 12) };
        stack.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Branding.Grey) });
        stack.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) });

        var window = new Window
        {
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            ShowActivated = false,
            Topmost = true,
            Width = 340,
            SizeToContent = SizeToContent.Height,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 12.5,
            Content = new Border
            {
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = new SolidColorBrush(Branding.Green),
                BorderThickness = new Thickness(0, 0, 0, 3),
                Child = stack,
            },
        };

        // An owned window stays above Revit and closes with it. Without a handle the toast is left
        // unowned.
        if (Dialogs.RevitWindow != IntPtr.Zero)
            new System.Windows.Interop.WindowInteropHelper(window).Owner = Dialogs.RevitWindow;

        // Anchor to the work area's corner once the height is measured (the taskbar shifts it).
        window.Loaded += (s, e) =>
        {
            var area = SystemParameters.WorkArea;
            window.Left = area.Right - window.ActualWidth - 16;
            window.Top = area.Bottom - window.ActualHeight - 16;
        };

        window.MouseLeftButtonUp += (s, e) => window.Close();

        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        // Stopped first so the tick closes the window once and the timer does not keep firing.
        timer.Tick += (s, e) => { timer.Stop(); window.Close(); };

        // With ShowActivated false, keyboard focus stays in Revit while the toast is up.
        window.Show();                  // non-modal: never blocks Revit
        timer.Start();
    }
}
