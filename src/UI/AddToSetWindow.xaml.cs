/*
 * Lets the user put a group of chosen doors into a hardware set, either an existing one or one
 * named here. The constructor loads the catalog and builds the entries list from the stored
 * project sets plus the set names the doors already carry, then fills the list box and preselects
 * a row. Selecting a row shows that set's picked catalog items and notes. A typed name adds an
 * in-memory entry. Add stores Result and closes, while Cancel closes with Result left null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Autodesk.Revit.DB;
using VALMEVO.Core;
using VALMEVO.Revit;
using Newtonsoft.Json.Linq;

namespace VALMEVO.UI
{
    /// <summary>One hardware SET as offered by this dialog: the project
    /// record's own fields (text, picks) plus its door count.</summary>
    public class SetEntry : HardwareSet
    {
        /// <summary>Doors already in the set; 0 for a newly typed name.</summary>
        public int Count;
        /// <summary>
        /// Set only by on_new_set, and makes the row show "new" instead of a door count.
        /// </summary>
        public bool IsNew;
    }

    /// <summary>Add doors to a hardware set: either fill an existing set or
    /// create a new one, right here.</summary>
    public partial class AddToSetWindow : Window
    {
        private static readonly Brush Gray =
            new SolidColorBrush(System.Windows.Media.Color.FromRgb(128, 128, 128));

        private readonly HardwareCatalog cat;
        /// <summary>
        /// Kept sorted by EntryOrder, and FillList builds rows in the same order, so an index into
        /// entries equals the list box's SelectedIndex; the constructor and on_new_set rely on
        /// this.
        /// </summary>
        private readonly List<SetEntry> entries;

        /// <summary>After a successful Add: (set name, set number, write now?).</summary>
        public (string Name, string Number, bool WriteNow)? Result;

        /// <summary>
        /// owner is a native window handle made the dialog's owner; an empty param disables and
        /// unchecks the write-now option.
        /// </summary>
        public AddToSetWindow(nint owner, Document doc, IList<Door> chosen,
                              IList<Door> allDoors, string param)
        {
            InitializeComponent();
            new WindowInteropHelper(this).Owner = owner;
            // Branding images are optional, and a failure to load them leaves the dialog working
            // without them.
            try
            {
                brand_logo.Source = Branding.Image("logo.png");
                Icon = Branding.Image("mark.png");
            }
            catch (Exception) { }

            cat = Catalog.Load();
            entries = ProjectSets(doc, allDoors);

            // At most 15 marks are listed, with blank marks shown as "?"; for 20 doors the text
            // reads "Adding 20 doors: " followed by 15 marks and ", ...".
            string names = string.Join(", ",
                chosen.Take(15).Select(d => string.IsNullOrEmpty(d.Mark) ? "?" : d.Mark));
            if (chosen.Count > 15) names += ", ...";
            door_summary.Text = "Adding " + chosen.Count + " door"
                + (chosen.Count == 1 ? "" : "s") + ": " + names;

            bool hasParam = !string.IsNullOrEmpty(param);
            write_now.IsChecked = hasParam;
            write_now.IsEnabled = hasParam;
            write_now.ToolTip = hasParam
                ? "Write the set number to '" + param + "' on these doors now."
                : "No target parameter yet: pick one under 'Writes to' in Door Hardware.";

            new_name.TextChanged += (s, e) =>
                new_hint.Visibility = string.IsNullOrEmpty(new_name.Text)
                    ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            FillList();
            // Only when every chosen door has the same trimmed set name is that name looked up;
            // mixed names, or no match, select the first row instead.
            var shared = new HashSet<string>(chosen.Select(d => (d.CurrentSet ?? "").Trim()));
            SetEntry sel = shared.Count == 1
                ? Storage.MatchSet(entries, shared.First()) as SetEntry : null;
            if (entries.Count > 0)
                set_list.SelectedIndex = sel != null ? entries.IndexOf(sel) : 0;
            else
            {
                // With no sets at all, the contents pane shows the create prompt and typing starts
                // in the new-name box.
                ShowContents(null);
                new_name.Focus();
            }
        }

        /// <summary>
        /// Orders entries by number and uses the name only to break ties between equal numbers.
        /// </summary>
        private static int EntryOrder(SetEntry a, SetEntry b)
        {
            int c = NaturalComparer.Instance.Compare(a.Number, b.Number);
            return c != 0 ? c : NaturalComparer.Instance.Compare(a.Name, b.Name);
        }

        /// <summary>The project's sets with resolved contents, plus sets for the
        /// doors' set names that no project set has.</summary>
        private static List<SetEntry> ProjectSets(Document doc, IList<Door> allDoors)
        {
            // Stored state is keyed by the document's title.
            ProjectState state = Storage.LoadState(doc.Title);
            // Only uids of doors passed in count, so stored uids of other doors are dropped and
            // Count reflects these doors alone.
            var doors = new HashSet<string>(allDoors.Select(d => d.Uid));
            var released = new HashSet<string>(state.Released);
            var result = new List<SetEntry>();
            var members = new Dictionary<SetEntry, HashSet<string>>();
            // Doors already claimed by a stored set are collected here so they are not counted
            // again under their own set-name label.
            var known = new HashSet<string>();
            foreach (HardwareSet s in state.Sets.Where(s => !string.IsNullOrEmpty(s.Name)))
            {
                var e = new SetEntry { Name = s.Name, Number = s.Number ?? "",
                    Picks = s.Picks, Text = s.Text ?? "" };
                members[e] = new HashSet<string>(s.Uids.Where(doors.Contains));
                known.UnionWith(members[e]);
                result.Add(e);
            }

            JObject lib = Storage.LoadLibrary();
            foreach (Door d in allDoors)
            {
                string label = (d.CurrentSet ?? "").Trim();
                // Skips doors with a blank label, doors that a stored set already holds, and doors
                // listed as released.
                if (label.Length == 0 || known.Contains(d.Uid) || released.Contains(d.Uid))
                    continue;
                // The search includes entries made earlier in this loop, so doors with the same
                // label pool into one entry; two unclaimed doors labelled "HW-3" give one entry
                // with Count 2.
                var e = Storage.MatchSet(result, label) as SetEntry;
                if (e == null)
                {
                    (var picks, string notes) = Storage.LibEntry(lib, label);
                    // A label with no matching set becomes a new entry whose picks and notes come
                    // from the library, and whose number is the label itself if it looks like a
                    // number.
                    e = new SetEntry { Name = label,
                        Number = Storage.LooksLikeNumber(label) ? label : "",
                        Picks = picks, Text = notes };
                    members[e] = new HashSet<string>();
                    result.Add(e);
                }
                members[e].Add(d.Uid);
            }
            // Counts are filled in only after every door has been assigned.
            foreach (SetEntry e in result) e.Count = members[e].Count;
            result.Sort(EntryOrder);
            return result;
        }

        private void FillList()
        {
            set_list.Items.Clear();
            foreach (SetEntry e in entries)
            {
                var row = new DockPanel { LastChildFill = true };
                var meta = new TextBlock
                {
                    Text = e.IsNew ? "new" : e.Count + " door" + (e.Count == 1 ? "" : "s"),
                    Foreground = Gray, Margin = new Thickness(8, 0, 0, 0)
                };
                // The count is docked right and added first, so the set label fills the remaining
                // width.
                DockPanel.SetDock(meta, Dock.Right);
                row.Children.Add(meta);
                row.Children.Add(new TextBlock { Text = Storage.SetLabel(e),
                                                 FontWeight = FontWeights.SemiBold });
                // Tag holds the entry, which SelectedEntry reads back from the selected row.
                set_list.Items.Add(new ListBoxItem { Content = row, Tag = e,
                                                     Padding = new Thickness(4, 3, 4, 3) });
            }
        }

        private SetEntry SelectedEntry()
            => (set_list.SelectedItem as ListBoxItem)?.Tag as SetEntry;

        /// <summary>
        /// Builds one wrapping text line; when both bold and gray are set, gray wins because it is
        /// applied last.
        /// </summary>
        private static TextBlock Line(string text, bool bold = false,
                                      bool gray = false, double indent = 0, double top = 0)
        {
            var tb = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap,
                                     Margin = new Thickness(indent, top, 0, 1) };
            if (bold) { tb.FontWeight = FontWeights.Bold; tb.Foreground = new SolidColorBrush(Branding.Grey); }
            if (gray) tb.Foreground = Gray;
            return tb;
        }

        /// <summary>
        /// Draws an underlined section heading, with no top gap for the first heading and 8 units
        /// for each later one.
        /// </summary>
        private static Border Header(string text, bool first)
            => new Border
            {
                BorderBrush = new SolidColorBrush(Branding.Green),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Margin = new Thickness(0, first ? 0 : 8, 0, 3),
                Child = Line(text, bold: true)
            };

        private void ShowContents(SetEntry e)
        {
            StackPanel panel = contents_panel;
            panel.Children.Clear();
            if (e == null)
            {
                contents_title.Text = "Hardware";
                panel.Children.Add(Line("Create a set on the left to add these doors to it.",
                                        gray: true));
                return;
            }
            contents_title.Text = "Hardware in '" + Storage.SetLabel(e) + "'";
            bool first = true;
            // Each catalog category lists only items with a picked value, and a category with none
            // is left out; if nothing shows, first stays true, the placeholder appears, and the
            // notes heading gets no top gap.
            Dictionary<string, string> picks = Catalog.CleanPicks(cat, e.Picks);
            foreach (CatalogCategory cc in cat.Categories)
            {
                var got = cc.Items
                    .Select(it => (Name: it.Name, Value: Catalog.Picked(it, picks)))
                    .Where(x => x.Value != null)
                    .ToList();
                if (got.Count == 0) continue;
                panel.Children.Add(Header(cc.Name.ToUpperInvariant(), first));
                first = false;
                foreach ((string name, string value) in got)
                    panel.Children.Add(Line(name + ":  " + value, indent: 8));
            }
            if (first)
                panel.Children.Add(Line("No hardware picked for this set yet. Choose it " +
                                         "in Door Hardware.", gray: true));
            if ((e.Text ?? "").Trim().Length > 0)
            {
                panel.Children.Add(Header("OTHER ITEMS / NOTES", first));
                panel.Children.Add(Line(e.Text.Trim(), indent: 8));
            }
        }

        private void on_set_changed(object sender, SelectionChangedEventArgs e)
            => ShowContents(SelectedEntry());

        private void on_set_double_click(object sender, MouseButtonEventArgs e)
        {
            // A double click adds only when a row is actually selected.
            if (SelectedEntry() != null) on_add(sender, e);
        }

        private void on_new_name_key(object sender, KeyEventArgs e)
        {
            // Marking Return as handled stops the key press from reaching further handlers on its
            // route.
            if (e.Key == Key.Return) { e.Handled = true; on_new_set(sender, e); }
        }

        private void on_new_set(object sender, RoutedEventArgs e)
        {
            string name = (new_name.Text ?? "").Trim();
            if (name.Length == 0) { new_name.Focus(); return; }
            // Matching ignores case, so typing "hw-1" selects an existing "HW-1" rather than
            // creating a duplicate.
            int at = entries.FindIndex(x => string.Equals(x.Name, name,
                StringComparison.OrdinalIgnoreCase));
            if (at >= 0)
            {
                set_list.SelectedIndex = at;
                new_name.Text = "";
                return;
            }
            (var picks, string notes) = Storage.LibEntry(Storage.LoadLibrary(), name);
            // The number comes from the current entries, and the set exists only in this dialog
            // until Add returns its name and number.
            var created = new SetEntry { Name = name, Number = Storage.NextNumber(entries),
                Picks = picks, Text = notes, IsNew = true };
            entries.Add(created);
            // The list is re-sorted and rebuilt so that the new entry's index in entries matches
            // its row.
            entries.Sort(EntryOrder);
            FillList();
            set_list.SelectedIndex = entries.IndexOf(created);
            new_name.Text = "";
        }

        private void on_add(object sender, RoutedEventArgs e)
        {
            SetEntry sel = SelectedEntry();
            if (sel == null) { new_name.Focus(); return; }
            // An empty number is returned as null, and WriteNow is true only when the checkbox is
            // checked.
            Result = (sel.Name, string.IsNullOrEmpty(sel.Number) ? null : sel.Number,
                      write_now.IsChecked == true);
            Close();
        }

        /// <summary>
        /// Closing here leaves Result null, which means nothing was chosen.
        /// </summary>
        private void on_cancel(object sender, RoutedEventArgs e) => Close();
    }
}
