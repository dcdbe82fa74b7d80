/*
 * Builds the add-in's modal dialogs in one shared look and returns what the user picked. Run is
 * the common core: Shell creates the window, MakeButton builds a right-aligned button row under a
 * caller-supplied body, ShowDialog blocks, and the clicked button's index comes back. Alert,
 * Confirm, Choose, AskString, Register and SelectMany each build a body and turn that index into
 * their own result. The file pickers wrap the standard Win32 and WinForms dialogs instead.
 * RevitWindow is static state read whenever no WPF owner is passed, and LicenseDialogs forwards
 * license prompts to these helpers with a stored owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace VALMEVO.UI
{
    /// <summary>Modal message boxes in valmeVo's own style.</summary>
    public static class Dialogs
    {
        /// <summary>
        /// Native handle used as the owner for dialogs opened without a WPF owner; while it is
        /// zero, such dialogs have no owner and simply center on screen.
        /// </summary>
        public static nint RevitWindow = IntPtr.Zero;

        /// <summary>
        /// Brushes shared by every dialog; Charcoal fills the primary button, Muted greys secondary
        /// text, and LineBrush draws borders.
        /// </summary>
        private static readonly Brush Charcoal = new SolidColorBrush(Branding.Grey);
        private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(0x6B, 0x6B, 0x6B));
        private static readonly Brush LineBrush = new SolidColorBrush(Color.FromRgb(0xD6, 0xD6, 0xD3));

        /// <summary>
        /// Width stays fixed while height follows the content. A WPF owner takes precedence;
        /// otherwise the window centers on screen and, if a native handle is known, is attached to
        /// it through WindowInteropHelper.
        /// </summary>
        private static Window Shell(Window owner, string title, double width)
        {
            var w = new Window
            {
                Title = title,
                Width = width,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                Background = Brushes.White,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 13,
            };
            if (owner != null)
            {
                w.Owner = owner;
                w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                if (RevitWindow != IntPtr.Zero)
                    new System.Windows.Interop.WindowInteropHelper(w).Owner = RevitWindow;
            }
            // A failure to load the icon is swallowed, so the dialog still opens without one.
            try { w.Icon = Branding.Image("mark.png"); } catch { }
            return w;
        }

        /// <summary>
        /// The 8-pixel left margin spaces the buttons apart in the right-aligned row; only the
        /// primary button gets the dark fill and white text.
        /// </summary>
        private static Button MakeButton(string text, bool primary)
        {
            var b = new Button
            {
                Content = text,
                MinWidth = 84,
                Height = 32,
                Padding = new Thickness(14, 0, 14, 0),
                Margin = new Thickness(8, 0, 0, 0),
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand,
            };
            if (primary)
            {
                b.Background = Charcoal;
                b.Foreground = Brushes.White;
                b.BorderBrush = Charcoal;
            }
            else
            {
                b.Background = Brushes.White;
                b.BorderBrush = LineBrush;
            }
            return b;
        }

        /// <summary>
        /// A null message shows as empty text, and the bottom margin separates it from the button
        /// row.
        /// </summary>
        private static TextBlock Message(string text) =>
            new TextBlock { Text = text ?? "", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) };

        /// <summary>Shows the dialog and returns the index of the clicked button (or -1).</summary>
        private static int Run(Window owner, string title, UIElement body, IList<string> buttons,
            int primary, int cancel = -1, double width = 440, Action<Window> beforeShow = null)
        {
            var w = Shell(owner, title, width);
            // Stays -1 when the window is closed without a button click, for example from the
            // title bar; callers treat -1 as a cancel.
            int result = -1;

            var buttonRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            for (int i = 0; i < buttons.Count; i++)
            {
                // Copies the loop variable so each click handler captures its own index rather
                // than the final value of i.
                int index = i;
                bool isPrimary = i == primary;
                var b = MakeButton(buttons[i], isPrimary);
                // Enter activates the primary button and Esc activates the one at the cancel
                // index, so keyboard use reports the same indices as clicks.
                b.IsDefault = isPrimary;
                b.IsCancel = i == cancel;
                b.Click += (s, e) => { result = index; w.Close(); };
                buttonRow.Children.Add(b);
            }

            var panel = new StackPanel { Margin = new Thickness(20, 18, 20, 16) };
            panel.Children.Add(body);
            panel.Children.Add(buttonRow);
            w.Content = panel;

            // The hook runs before ShowDialog blocks, which is the last point where callers can
            // attach Loaded handlers such as focusing a field.
            beforeShow?.Invoke(w);
            w.ShowDialog();
            return result;
        }

        public static void Alert(Window owner, string message, string title = "valmeVo")
        {
            // OK is both default and cancel, so Enter and Esc each dismiss the alert.
            Run(owner, title, Message(message), new[] { "OK" }, 0, 0);
        }

        public static bool Confirm(Window owner, string message, string title = "valmeVo")
        {
            // Only Yes gives true; No, Esc or closing the window gives false.
            return Run(owner, title, Message(message), new[] { "Yes", "No" }, 0, 1) == 0;
        }

        /// <summary>"Yes/No/Cancel" style: returns the chosen option string, or null.</summary>
        public static string Choose(Window owner, string message, IList<string> options, string title = "valmeVo")
        {
            // Cancel is appended last and its index is passed as the cancel button. The width
            // estimates 7.5 pixels per character plus 40 per button: options "Keep" and "Replace"
            // give 120 + 70 + 92.5 = 282.5, so the 440 minimum applies.
            var buttons = options.Concat(new[] { "Cancel" }).ToList();
            int chosen = Run(owner, title, Message(message), buttons, 0, buttons.Count - 1,
                width: Math.Max(440, 120 + options.Sum(o => o.Length * 7.5 + 40)));
            // Both -1 and the Cancel index fall outside options, so either maps to null.
            return chosen < 0 || chosen >= options.Count ? null : options[chosen];
        }

        /// <summary>Prompts for a string. Returns null when cancelled.</summary>
        public static string AskString(Window owner, string prompt, string title, string defaultText = "",
            bool multiline = false)
        {
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = prompt ?? "", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });

            var box = new TextBox
            {
                Text = defaultText ?? "",
                Padding = new Thickness(6, 4, 6, 4),
                BorderBrush = LineBrush,
                Margin = new Thickness(0, 0, 0, 16),
            };
            if (multiline)
            {
                box.TextWrapping = TextWrapping.Wrap;
                // Even in multiline mode Enter is not taken as a newline, so it still triggers OK;
                // the text only wraps visually.
                box.AcceptsReturn = false;
                box.Height = 90;
                box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                box.FontFamily = new FontFamily("Consolas");
                box.FontSize = 12;
            }
            panel.Children.Add(box);

            // After loading, the box is focused and its default text selected so that typing
            // replaces it.
            int chosen = Run(owner, title, panel, new[] { "OK", "Cancel" }, 0, 1, multiline ? 520 : 440,
                w => w.Loaded += (s, e) => { box.Focus(); box.SelectAll(); });
            // Only OK returns the text, which may be empty; Cancel or closing gives null.
            return chosen == 0 ? box.Text : null;
        }

        /// <summary>Asks for name/email/firm to register a license.</summary>
        public static VALMEVO.Core.Registration Register(Window owner, string why, VALMEVO.Core.Registration last)
        {
            // A null previous registration becomes an empty one so the field prefills below read
            // nothing from null.
            last = last ?? new VALMEVO.Core.Registration();
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = why ?? "", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });

            // Appends a label and a text box to the panel in call order, so the call sequence
            // below fixes the on-screen order.
            TextBox Field(string label, string text)
            {
                panel.Children.Add(new TextBlock { Text = label, Foreground = Muted, Margin = new Thickness(0, 0, 0, 3) });
                var box = new TextBox { Text = text ?? "", Padding = new Thickness(6, 4, 6, 4), BorderBrush = LineBrush, Margin = new Thickness(0, 0, 0, 10) };
                panel.Children.Add(box);
                return box;
            }
            var name = Field("Name", last.Name);
            var email = Field("Email", last.Email);
            var firm = Field("Company", last.Firm);

            panel.Children.Add(new TextBlock
            {
                Text = "valmeVo checks your license online and reports your Windows user name, computer name, Revit user name and Revit version to the developer. It never sends project or model data.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = Muted,
                FontSize = 11.5,
                Margin = new Thickness(0, 4, 0, 16),
            });

            // Three outcomes: index 0 registers, 1 asks for a key, 2 cancels. On load, focus goes
            // to the first empty field among name and email, otherwise to company.
            int chosen = Run(owner, "valmeVo - License", panel, new[] { "Start using valmeVo", "I have a key", "Cancel" },
                0, 2, 460, w => w.Loaded += (s, e) =>
                    (name.Text.Length == 0 ? name : email.Text.Length == 0 ? email : firm).Focus());

            if (chosen == 1) return new VALMEVO.Core.Registration { HaveKey = true };
            if (chosen != 0) return null;
            // Field values are returned exactly as typed, without trimming or checks for
            // emptiness.
            return new VALMEVO.Core.Registration { Name = name.Text, Email = email.Text, Firm = firm.Text };
        }

        /// <summary>Checkbox list based selection.</summary>
        public static List<string> SelectMany(Window owner, IList<string> items, string title, string buttonName = "Add")
        {
            var panel = new StackPanel();

            var search = new TextBox { Padding = new Thickness(6, 4, 6, 4), BorderBrush = LineBrush, Margin = new Thickness(0, 0, 0, 6) };
            // The hint sits in the same Grid cell over the search box; hit testing is off so
            // clicks reach the text box, and the TextChanged handler hides it once text exists.
            var hint = new TextBlock { Text = "Search", Foreground = Muted, Margin = new Thickness(9, 5, 0, 0), IsHitTestVisible = false };
            var searchBox = new Grid();
            searchBox.Children.Add(search);
            searchBox.Children.Add(hint);
            panel.Children.Add(searchBox);

            var list = new StackPanel();
            // One checkbox per item, with the item string as content; the result is read back from
            // that content.
            var boxes = items.Select(i => new CheckBox { Content = i, Margin = new Thickness(2, 3, 2, 3) }).ToList();
            boxes.ForEach(b => list.Children.Add(b));
            // Height allows 28 pixels per row plus 12, capped at 380: 5 items give 152, while 20
            // items would give 572 and are capped, leaving the rest to the scroll viewer.
            panel.Children.Add(new Border
            {
                BorderBrush = LineBrush,
                BorderThickness = new Thickness(1),
                Height = Math.Min(380, 28 * items.Count + 12),
                Child = new ScrollViewer { Content = list, Padding = new Thickness(6), VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            });

            // Select all / none
            var tools = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 14) };
            var all = new Button { Content = "Select all", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 6, 0), Background = Brushes.White, BorderBrush = LineBrush };
            var none = new Button { Content = "None", Padding = new Thickness(8, 2, 8, 2), Background = Brushes.White, BorderBrush = LineBrush };
            // Select all only checks boxes visible under the current filter, while None clears
            // every box, hidden ones included.
            all.Click += (s, e) => boxes.Where(b => b.Visibility == Visibility.Visible).ToList().ForEach(b => b.IsChecked = true);
            none.Click += (s, e) => boxes.ForEach(b => b.IsChecked = false);
            tools.Children.Add(all);
            tools.Children.Add(none);
            panel.Children.Add(tools);

            // Case-insensitive substring filter on the trimmed query. Hiding a box leaves its
            // check state alone, so hidden checked items are still returned.
            search.TextChanged += (s, e) =>
            {
                hint.Visibility = search.Text.Length > 0 ? Visibility.Collapsed : Visibility.Visible;
                string q = search.Text.Trim().ToLowerInvariant();
                foreach (var b in boxes)
                    b.Visibility = q.Length == 0 || ((string)b.Content).ToLowerInvariant().Contains(q) ? Visibility.Visible : Visibility.Collapsed;
            };

            int chosen = Run(owner, title, panel, new[] { buttonName, "Cancel" }, 0, 1, 460);
            if (chosen != 0) return null;
            var selected = boxes.Where(b => b.IsChecked == true).Select(b => (string)b.Content).ToList();
            // Confirming with nothing checked returns null, the same as cancelling.
            return selected.Count == 0 ? null : selected;
        }

        /// <summary>Save-file dialog. Returns null when cancelled.</summary>
        public static string SaveFile(Window owner, string ext, string defaultName, string initDir = "")
        {
            // ext is expected without a leading dot; "csv" yields the filter "CSV files
            // (*.csv)|*.csv" and the default extension ".csv".
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                DefaultExt = "." + ext,
                Filter = ext.ToUpperInvariant() + " files (*." + ext + ")|*." + ext,
                FileName = defaultName,
                AddExtension = true,
            };
            // A missing or nonexistent start directory is ignored and the dialog uses its own
            // default.
            if (!string.IsNullOrEmpty(initDir) && System.IO.Directory.Exists(initDir))
                dlg.InitialDirectory = initDir;
            // Only an explicit true result returns a path; false or null both give null.
            return dlg.ShowDialog(owner) == true ? dlg.FileName : null;
        }

        public static string PickFile(Window owner, string ext, string title)
        {
            // Filters to the single given extension, and CheckFileExists rejects names that are
            // not existing files.
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = title,
                Filter = ext.ToUpperInvariant() + " files (*." + ext + ")|*." + ext,
                CheckFileExists = true,
            };
            return dlg.ShowDialog(owner) == true ? dlg.FileName : null;
        }

        public static string PickFolder(Window owner, string title)
        {
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog { Description = title, ShowNewFolderButton = true })
            {
                // Uses the WPF owner's handle, or RevitWindow when there is no owner; the WinForms
                // dialog needs it wrapped as an IWin32Window.
                nint h = owner != null ? new System.Windows.Interop.WindowInteropHelper(owner).Handle : RevitWindow;
                var result = dlg.ShowDialog(new Win32Owner(h));
                return result == System.Windows.Forms.DialogResult.OK ? dlg.SelectedPath : null;
            }
        }

        /// <summary>
        /// Minimal IWin32Window carrying a raw handle, so a WinForms dialog can be parented to a
        /// WPF or native window.
        /// </summary>
        private class Win32Owner : System.Windows.Forms.IWin32Window
        {
            public Win32Owner(nint h) { Handle = h; }
            public nint Handle { get; }
        }
    }

    /// <summary>License UI adapter backed by the valmeVo dialogs.</summary>
    public class LicenseDialogs : VALMEVO.Core.ILicenseUi
    {
        /// <summary>
        /// May be null, in which case every dialog falls back to RevitWindow or centers on screen.
        /// </summary>
        private readonly Window owner;

        public LicenseDialogs(Window owner = null)
        {
            this.owner = owner;
        }

        public VALMEVO.Core.Registration AskToRegister(string why, VALMEVO.Core.Registration last)
            => Dialogs.Register(owner, why, last);

        /// <summary>
        /// Appends a "License key:" label below the reason and uses the multiline box, whose Enter
        /// key still confirms; returns null on cancel.
        /// </summary>
        public string AskForKey(string why) => Dialogs.AskString(owner, why + "\n\nLicense key:", "valmeVo - License", multiline: true);

        public void Alert(string message) => Dialogs.Alert(owner, message, "valmeVo - License");
    }
}
