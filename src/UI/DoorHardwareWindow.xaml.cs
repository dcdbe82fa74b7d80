/*
 * Loads the active Revit document's doors and the saved project state, lets the user group door
 * Uids into numbered hardware sets, runs checks on each set, and on Apply writes each set's value
 * into a chosen door text parameter. The constructor runs in a fixed order: ReloadDoors builds the
 * Uid lookups, LoadState restores the sets and adopts values already in the model, and RefreshAll
 * rebuilds the lists, KPIs and status and saves. The state shared across methods is hwSets, the
 * reverse map uidSet rebuilt by Reindex, released for Uids whose parameter must still be cleared,
 * and the per-set check cache results. Editor text is committed through CommitPane or SyncPane
 * before any action that rebuilds the lists. The busy, paneBusy and pickBusy flags silence event
 * handlers while code fills controls. Catalog edits save the catalog and then rebuild the picker,
 * and door selections drive a plan preview and an optional 3D view.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using VALMEVO.Core;
using VALMEVO.Revit;
using Document = Autodesk.Revit.DB.Document;
using Phase = Autodesk.Revit.DB.Phase;
using UIApplication = Autodesk.Revit.UI.UIApplication;
using UIDocument = Autodesk.Revit.UI.UIDocument;

namespace VALMEVO.UI
{
    /// <summary>
    /// The main valmeVo window (Door Hardware): a searchable door list, a library of named hardware
    /// sets, a one-at-a-time editor with a pick-by-pick hardware list and validation checks, and
    /// 3D/plan previews.
    /// 
    /// The static layout comes from UI/DoorHardwareWindow.xaml via InitializeComponent(); set cards,
    /// check rows and the hardware picker rows are built in code.
    /// </summary>
    public partial class DoorHardwareWindow : Window
    {
        /// <summary>
        /// Label for doors with no phase. It is used both as a phase filter entry and in
        /// DoorVisible, so a door with a blank phase matches the filter entry built from this same
        /// text.
        /// </summary>
        private const string NoPhase = "(no phase)";
        /// <summary>
        /// Same role for blank levels: LevelName returns it, and both the level filter and the
        /// level headers in the left list group under it.
        /// </summary>
        private const string NoLevel = "(no level)";
        /// <summary>
        /// Text of the first entry in every picker combo. Its Tag is the empty string, so choosing
        /// it passes "" to Conflicts.Apply as the pick value.
        /// </summary>
        private const string NoPick = "—";

        /// <summary>
        /// Parses a hex color string with BrushConverter. Each call creates a new brush, so the
        /// refresh code that calls B inline builds fresh brushes on every pass.
        /// </summary>
        private static SolidColorBrush B(string hex) { return (SolidColorBrush)new BrushConverter().ConvertFromString(hex); }
        private static readonly Brush BrandGrey = new SolidColorBrush(Branding.Grey);
        private static readonly Brush BrandGreen = new SolidColorBrush(Branding.Green);
        private static readonly Brush Muted = B("#6B6B6B");

        /// <summary>Check kind -> (background, foreground) brushes for pills and indicators.</summary>
        private static readonly Dictionary<string, (Brush, Brush)> Kind =
            new Dictionary<string, (Brush, Brush)> {
                { "ok",   (B("#F3F8E6"), B("#3E5410")) },
                { "warn", (B("#FFF6E3"), B("#7A4A0B")) },
                { "red",  (B("#FDECEA"), B("#B42318")) },
                { "gray", (B("#EFEFEC"), B("#555555")) },
            };

        /// <summary>
        /// Glyph for each check level. "gray" has no entry, and RefreshChecks shows "!" for any
        /// level missing here.
        /// </summary>
        private static readonly Dictionary<string, string> Mark = new Dictionary<string, string>
        { { "ok", "✓" }, { "warn", "!" }, { "red", "✕" } };

        private readonly UIDocument uidoc;
        private readonly Document doc;
        private LicenseInfo lic;

        /// <summary>
        /// busy mutes the door_list and set_list selection handlers while those lists are cleared
        /// and refilled. paneBusy mutes on_operation_changed while ShowPane fills the editor.
        /// pickBusy mutes OnPick while BuildPicker sets up the combos. ready stays false until the
        /// constructor ends, so events raised by XAML setup are ignored.
        /// </summary>
        private bool busy, paneBusy, pickBusy, ready;
        /// <summary>
        /// Set shown in the editor. It can still refer to a set already removed from hwSets;
        /// RefreshEditor and CommitPane check for that and treat it as no selection.
        /// </summary>
        private HardwareSet current;
        /// <summary>
        /// Check results keyed by set reference, replaced as a whole by ComputeChecks. A set added
        /// since the last ComputeChecks has no entry, and ResultsFor covers that case.
        /// </summary>
        private Dictionary<HardwareSet, List<CheckResult>> results = new Dictionary<HardwareSet, List<CheckResult>>();
        private List<Door> allDoors = new List<Door>();
        /// <summary>
        /// Uid-to-door lookup rebuilt on every ReloadDoors. The rest of the class uses it to drop
        /// Uids that no longer exist in the model.
        /// </summary>
        private Dictionary<string, Door> doorByUid = new Dictionary<string, Door>();
        /// <summary>
        /// Position of each Uid in allDoors. It serves as the model order that sorts doors inside
        /// sets, the left list and the selection.
        /// </summary>
        private Dictionary<string, int> order = new Dictionary<string, int>();
        private List<HardwareSet> hwSets = new List<HardwareSet>();
        /// <summary>
        /// Uids the user took out of sets whose parameter still holds a value. Apply clears them,
        /// and ImportFromModel skips them so they are not pulled back into a set before that
        /// happens.
        /// </summary>
        private HashSet<string> released = new HashSet<string>();
        /// <summary>
        /// Reverse index from Uid to its set, rebuilt from hwSets by Reindex. If a Uid ever sits in
        /// two sets, the set later in hwSets wins.
        /// </summary>
        private Dictionary<string, HardwareSet> uidSet = new Dictionary<string, HardwareSet>();
        /// <summary>
        /// Doors not in any set, computed in RefreshAll. It feeds the left list and the "hidden by
        /// filters" count.
        /// </summary>
        private List<Door> ungrouped = new List<Door>();

        /// <summary>
        /// showUnused makes the picker list every catalog item instead of only the picked ones.
        /// show3d tracks whether the 3D pane is open.
        /// </summary>
        private bool showUnused, show3d;
        private VALMEVO.Visualizer.VisualizerView viz;
        private HardwareCatalog cat;
        /// <summary>
        /// Library entries keyed by set name. NewSet reads starting picks, text and operation from
        /// it, and Apply overwrites entries with the sets' current hardware.
        /// </summary>
        private JObject library;
        private List<string> paramNames = new List<string>();
        /// <summary>
        /// Name of the door parameter that Apply writes. Null when the document has no suitable
        /// parameter, and Apply refuses to run in that case.
        /// </summary>
        private string hwParam;
        private int nestedSkipped;
        /// <summary>
        /// Display timestamp of the last Apply. It is persisted in the state and shown on the right
        /// side of the status bar.
        /// </summary>
        private string lastApplied = "";
        private string saveFailed;   // why the last Save failed, or null
        private ProjectState state;
        private readonly PreviewRenderer renderer;
        /// <summary>
        /// Door currently in the preview. RefreshAll swaps it for the reloaded instance with the
        /// same Uid so the info text shows fresh values.
        /// </summary>
        private Door pvDoor;
        /// <summary>
        /// Plan view candidates in the same order as the items of preview_view_box, so the combo's
        /// SelectedIndex indexes this list directly.
        /// </summary>
        private List<PlanCandidate> pvCands = new List<PlanCandidate>();
        /// <summary>
        /// Uid of the last plan view the user chose, keyed by renderer.LevelKey. It lives only as
        /// long as the window.
        /// </summary>
        private readonly Dictionary<string, string> prefView = new Dictionary<string, string>();
        /// <summary>
        /// pvBusy mutes on_preview_view_changed while the view combo is refilled. pvDragging holds
        /// back renders until the size thumb drag ends.
        /// </summary>
        private bool pvBusy, pvDragging;

        /// <summary>
        /// Each filter calls OnFilterChanged when its checks change. The filters get their entries
        /// from BuildFilters on every ReloadDoors.
        /// </summary>
        private readonly CheckFilter phaseFilter, levelFilter;

        /// <summary>
        /// The order of the calls below matters: the parameter must be known before ReloadDoors
        /// reads each door's current value, and LoadState prunes set Uids against the doorByUid
        /// that ReloadDoors builds.
        /// </summary>
        public DoorHardwareWindow(UIApplication uiapp, LicenseInfo license)
        {
            InitializeComponent();
            // Makes the Revit main window the owner of this window, so it stays in front of Revit
            // and minimizes with it.
            new WindowInteropHelper(this).Owner = uiapp.MainWindowHandle;
            uidoc = uiapp.ActiveUIDocument;
            doc = uidoc.Document;
            lic = license;

            // Image loading failures are swallowed, so the window still opens without its logo or
            // icon.
            try { brand_logo.Source = Branding.Image("logo.png"); Icon = Branding.Image("mark.png"); } catch { }
            license_text.Text = License.Label(lic);

            // The catalog is loaded first because SeedLibrary and every later CleanPicks call take
            // it as input.
            cat = Catalog.Load();
            library = Defaults.SeedLibrary(cat);

            paramNames = Doors.TextParams(doc);
            // Prefers the parameter saved for this document title, otherwise the choice
            // PickDefault makes from paramNames. The result can be null.
            hwParam = Doors.PickDefault(paramNames, Storage.SavedParam(doc.Title));
            param_box.Items.Clear();
            foreach (string n in paramNames) param_box.Items.Add(n);
            // Selecting the index here raises on_param_changed, which returns at once because
            // ready is still false.
            if (hwParam != null) param_box.SelectedIndex = paramNames.IndexOf(hwParam);

            renderer = new PreviewRenderer(doc);
            // Marks the start of a drag on the size thumb so on_preview_size_changed skips
            // rendering at every step.
            preview_size.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler((s, e) => pvDragging = true));
            preview_size.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler(on_preview_size_drag_completed));

            // AddHandler on door_list catches routed key and focus events from the comment
            // TextBoxes inside its rows. CommentBox then ignores any source that is not such a
            // box.
            door_list.AddHandler(PreviewKeyDownEvent, new KeyEventHandler(on_comment_key));
            door_list.AddHandler(LostKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(on_comment_lost_focus));
            // Name, number and free text are committed when their box loses focus, not on each
            // keystroke. The operation box is the exception and is handled in
            // on_operation_changed.
            foreach (TextBox b in new[] { set_number, set_name, set_text })
                b.LostKeyboardFocus += new KeyboardFocusChangedEventHandler(on_editor_lost_focus);

            phaseFilter = new CheckFilter("Phases", phase_toggle, phase_panel, OnFilterChanged);
            levelFilter = new CheckFilter("Levels", level_toggle, level_panel, OnFilterChanged);

            // The renderer is disposed only when the window closes, so the one instance is reused
            // for every preview.
            Closed += (s, e) => renderer.Dispose();
            // Enables the shared size scope so the "pick_name" column of every ItemRow gets the
            // width of the widest item name.
            Grid.SetIsSharedSizeScope(picker_panel, true);

            // All three calls run before ready is set, so the selection and text events they raise
            // are ignored.
            ReloadDoors();
            LoadState();
            RefreshAll();
            ready = true;
        }

        /// <summary>
        /// Appends "s" unless n is 1: Plural(1, "door") gives "1 door", Plural(0, "door") gives "0
        /// doors".
        /// </summary>
        private static string Plural(int n, string word) { return n + " " + word + (n == 1 ? "" : "s"); }

        // ---------------- doors, numbering ----------------
        private static string LevelName(Door d) { return string.IsNullOrEmpty(d.Level) ? NoLevel : d.Level; }

        /// <summary>
        /// Levels with a known elevation sort before those without, because false sorts before
        /// true. Then elevation ascends, and the name breaks ties naturally. Example: (3.0, "L2")
        /// against (null, "Roof") gives false.CompareTo(true) = -1, so L2 comes first.
        /// </summary>
        private static int CompareLevels(double? ea, string na, double? eb, string nb)
        {
            int c = (ea == null).CompareTo(eb == null);
            if (c == 0) c = (ea ?? 0).CompareTo(eb ?? 0);
            if (c == 0) c = NaturalComparer.Instance.Compare(na, nb);
            return c;
        }

        /// <summary>Sort sets by their number (natural, so 2 sorts before 10); name breaks ties.</summary>
        private static int CompareSets(HardwareSet a, HardwareSet b)
        {
            int c = NaturalComparer.Instance.Compare(a.Number, b.Number);
            return c != 0 ? c : NaturalComparer.Instance.Compare(a.Name, b.Name);
        }

        /// <summary>
        /// Rebuilds hwSets in place so every reference to the list stays valid. The ThenBy on the
        /// old index keeps sets with an equal number and name in their current relative order.
        /// </summary>
        private void SortSets()
        {
            var idx = new Dictionary<HardwareSet, int>();
            for (int i = 0; i < hwSets.Count; i++) idx[hwSets[i]] = i;   // stable for equal keys
            var sorted = hwSets.OrderBy(s => s, Comparer<HardwareSet>.Create(CompareSets)).ThenBy(s => idx[s]).ToList();
            hwSets.Clear();
            hwSets.AddRange(sorted);
        }

        /// <summary>
        /// Replaces every character that is not a letter, digit, space, dash or underscore with '_'
        /// and trims, for use as a default file name. Example: "A/B Tower" gives "A_B Tower".
        /// </summary>
        private string SafeTitle()
        {
            string t = doc.Title ?? "Project";
            return new string(t.Select(ch => char.IsLetterOrDigit(ch) || " -_".IndexOf(ch) >= 0 ? ch : '_').ToArray()).Trim();
        }

        /// <summary>
        /// A synchronous Invoke at Render priority makes queued work at that priority or above run
        /// first, so a status or preview message set just before appears before a long blocking
        /// call. Failures are ignored.
        /// </summary>
        private void Repaint() { try { Dispatcher.Invoke(DispatcherPriority.Render, new Action(() => { })); } catch { } }

        /// <summary>
        /// Rounded label for set status. kind must be a key of Kind, or the lookup throws.
        /// </summary>
        private static Border Pill(string text, string kind)
        {
            return new Border {
                CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 2, 8, 2),
                Background = Kind[kind].Item1, VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = text, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Kind[kind].Item2 },
            };
        }

        /// <summary>
        /// Replaces allDoors and both Uid lookups with fresh Door objects. Set Uid lists are not
        /// pruned here; callers such as on_refresh and LoadState prune them, and GroupDoors skips
        /// unknown Uids.
        /// </summary>
        private void ReloadDoors()
        {
            var (list, nested) = Doors.Collect(doc, hwParam);
            allDoors = list;
            nestedSkipped = nested;
            // First door wins if two share a Uid: a duplicate key would throw and lose the dialog.
            doorByUid = allDoors.GroupBy(d => d.Uid).ToDictionary(g => g.Key, g => g.First());
            order = new Dictionary<string, int>();
            // With duplicate Uids, order keeps the index of the last door while doorByUid keeps
            // the first door.
            for (int i = 0; i < allDoors.Count; i++) order[allDoors[i].Uid] = i;
            BuildFilters();
        }

        /// <summary>
        /// An unknown Uid gets 0, so it sorts with the first door in the model rather than
        /// throwing.
        /// </summary>
        private int Order(string uid) { int v; return order.TryGetValue(uid, out v) ? v : 0; }

        /// <summary>
        /// Phase entries follow the document's phase order for phases that some door uses. Names
        /// not found there, such as NoPhase, are appended in ordinal order. Level entries use the
        /// elevation of the last door seen on each level name and are sorted with CompareLevels.
        /// </summary>
        private void BuildFilters()
        {
            var phaseNames = new HashSet<string>(allDoors.Select(d => string.IsNullOrEmpty(d.Phase) ? NoPhase : d.Phase));
            var names = new List<string>();
            foreach (Phase ph in doc.Phases)
                if (phaseNames.Contains(ph.Name) && !names.Contains(ph.Name)) names.Add(ph.Name);
            names.AddRange(phaseNames.Where(n => !names.Contains(n)).OrderBy(n => n, StringComparer.Ordinal));
            phaseFilter.Build(names);

            var elev = new Dictionary<string, double?>();
            foreach (Door d in allDoors) elev[LevelName(d)] = d.LevelElevation;
            var levelNames = new List<string>(elev.Keys);
            levelNames.Sort((a, b) => CompareLevels(elev[a], a, elev[b], b));
            levelFilter.Build(levelNames);
        }

        /// <summary>
        /// A door shows only if both filters allow its phase and level and every
        /// whitespace-separated search term is a substring of its mark, type, rooms and comments.
        /// Example: "d1 office" matches a door with mark "D12" and from-room "Office 3".
        /// </summary>
        private bool DoorVisible(Door d)
        {
            if (!phaseFilter.Shows(string.IsNullOrEmpty(d.Phase) ? NoPhase : d.Phase)) return false;
            if (!levelFilter.Shows(LevelName(d))) return false;
            string q = (door_search.Text ?? "").Trim().ToLowerInvariant();
            if (q.Length == 0) return true;
            string blob = string.Join(" ", new[] { d.Mark, d.TypeName, d.FromRoom, d.ToRoom, d.Comments }).ToLowerInvariant();
            return q.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).All(blob.Contains);
        }

        // ---------------- filters, state persistence ----------------
        private void OnFilterChanged() { if (!ready) return; RefreshLeft(); UpdateStatus(); }

        private void on_search_changed(object sender, TextChangedEventArgs e)
        {
            // The placeholder hint shows only while the search box is empty.
            door_search_hint.Visibility = string.IsNullOrEmpty(door_search.Text) ? Visibility.Visible : Visibility.Collapsed;
            OnFilterChanged();
        }

        private void on_phase_all(object sender, RoutedEventArgs e) { phaseFilter.SetAll(true); }
        private void on_phase_none(object sender, RoutedEventArgs e) { phaseFilter.SetAll(false); }
        private void on_level_all(object sender, RoutedEventArgs e) { levelFilter.SetAll(true); }
        private void on_level_none(object sender, RoutedEventArgs e) { levelFilter.SetAll(false); }

        /// <summary>
        /// Restores the sets from storage, dropping Uids no longer in the model, cleaning picks
        /// against the catalog, filling blank names and closing every set. Sets with a blank number
        /// are numbered in natural name order; the ordering is copied with ToList first because
        /// NextNumber reads hwSets as numbers are assigned.
        /// </summary>
        private void LoadState()
        {
            state = Storage.LoadState(doc.Title);
            hwSets = new List<HardwareSet>();
            foreach (HardwareSet s in state.Sets)
            {
                if (string.IsNullOrEmpty(s.Name)) s.Name = "Hardware Set";
                s.Uids = s.Uids.Where(doorByUid.ContainsKey).ToList();
                s.Picks = Catalog.CleanPicks(cat, s.Picks);
                s.Open = false;
                hwSets.Add(s);
            }
            foreach (HardwareSet s in hwSets.OrderBy(x => x.Name, NaturalComparer.Instance).ToList())
                if (string.IsNullOrEmpty(s.Number)) s.Number = Storage.NextNumber(hwSets);
            // Released Uids are pruned to doors that still exist.
            released = new HashSet<string>(state.Released.Where(doorByUid.ContainsKey));
            lastApplied = state.LastApplied ?? "";
            notes.Text = state.ProjectNotes ?? "";
            // Reindex must run before ImportFromModel, which skips doors already in a set.
            Reindex();
            ImportFromModel();
        }

        /// <summary>
        /// Adopts parameter values already written in the model. Each door with a non-blank value
        /// that is neither grouped nor released joins the set Storage.MatchSet returns for that
        /// value. Without a match, a new set named after the value is created, numbered with the
        /// value when it looks like a number. Example: a door holding "5" with no match creates set
        /// "5" with Number "5".
        /// </summary>
        private void ImportFromModel()
        {
            foreach (Door d in allDoors)
            {
                string cur = (d.CurrentSet ?? "").Trim();
                if (cur.Length == 0 || uidSet.ContainsKey(d.Uid) || released.Contains(d.Uid)) continue;
                HardwareSet s = Storage.MatchSet(hwSets, cur);
                if (s == null)
                {
                    s = NewSet(cur, Storage.LooksLikeNumber(cur) ? cur : null);
                    hwSets.Add(s);
                }
                s.Uids.Add(d.Uid);
                uidSet[d.Uid] = s;
            }
            // Doors were appended in model order per set, but sets loaded earlier can hold Uids in
            // any order, so every set is re-sorted.
            foreach (HardwareSet s in hwSets) SortUids(s);
        }

        private void SortUids(HardwareSet s) { s.Uids = s.Uids.OrderBy(Order).ToList(); }

        /// <summary>
        /// Builds a set but does not add it to hwSets; every caller adds it right away. When no
        /// number is given, Storage.NextNumber is computed from hwSets at call time, so each new
        /// set must be added before the next NewSet call.
        /// </summary>
        private HardwareSet NewSet(string name, string number = null)
        {
            (Dictionary<string, string> picks, string text) = Storage.LibEntry(library, name);
            return new HardwareSet {
                Name = name,
                Number = string.IsNullOrEmpty(number) ? Storage.NextNumber(hwSets) : number,
                Picks = Catalog.CleanPicks(cat, picks),
                Text = text,
                Operation = Storage.LibOperation(library, name),
            };
        }

        /// <summary>
        /// Rebuilt from scratch so Uids removed from a set, or sets deleted, drop out of the map.
        /// </summary>
        private void Reindex()
        {
            uidSet = new Dictionary<string, HardwareSet>();
            foreach (HardwareSet s in hwSets) foreach (string u in s.Uids) uidSet[u] = s;
        }

        /// <summary>
        /// Copies the window state into the state object and persists it under the document title.
        /// A failure is kept in saveFailed, which outranks every other status text until a later
        /// Save succeeds. Released Uids are stored in ordinal order so the saved output does not
        /// depend on HashSet order.
        /// </summary>
        private void Save()
        {
            try
            {
                state.Sets = hwSets;
                state.Released = released.OrderBy(u => u, StringComparer.Ordinal).ToList();
                state.LastApplied = lastApplied;
                state.ProjectNotes = notes.Text ?? "";
                Storage.SaveState(doc.Title, state);
                if (saveFailed != null) { saveFailed = null; UpdateStatus(); }
            }
            catch (Exception ex) { saveFailed = "Changes not saved: " + ex.Message; UpdateStatus(); }
        }

        private HardwareSet FindSet(string name)
        {
            // Name lookup is case-insensitive, so "office" finds "Office". Every set-name
            // uniqueness check goes through here.
            return hwSets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private List<Door> GroupDoors(HardwareSet s)
        {
            // Skips Uids not in the current model and returns the doors in model order. An empty
            // list means the set has no checkable doors.
            return s.Uids.Where(doorByUid.ContainsKey).Select(u => doorByUid[u]).OrderBy(d => Order(d.Uid)).ToList();
        }

        // ---------------- pending model changes (drive KPIs, apply, status) ----------------
        private (List<(Door, string)> assign, List<(Door, string)> clear) PendingChanges()
        {
            // A grouped door is pending when its current value differs from Storage.SetValue of
            // its set, with null treated as "". A released door is pending only while its value is
            // non-blank; it is listed with "" so Apply clears it.
            var assign = new List<(Door, string)>();
            foreach (HardwareSet s in hwSets)
            {
                string val = Storage.SetValue(s);
                foreach (Door d in GroupDoors(s))
                    if ((d.CurrentSet ?? "") != val) assign.Add((d, val));
            }
            var clr = new List<(Door, string)>();
            foreach (string u in released)
            {
                Door d;
                if (doorByUid.TryGetValue(u, out d) && !string.IsNullOrEmpty(d.CurrentSet)) clr.Add((d, ""));
            }
            return (assign, clr);
        }

        /// <summary>
        /// Left text priority is the save failure, then msg, then warnings, then "All changes
        /// saved". A message passed in therefore hides the warnings until the next UpdateStatus
        /// without one.
        /// </summary>
        private void UpdateStatus(string msg = null)
        {
            var warn = new List<string>();
            if (hwParam == null) warn.Add("No writable text instance parameter on doors - pick one under 'Writes to'.");
            else
            {
                int bad = allDoors.Count(d => !d.HasParam);
                if (bad > 0) warn.Add(bad + " doors can't be written to '" + hwParam + "'.");
            }
            if (nestedSkipped > 0) warn.Add("Ignored " + nestedSkipped + " nested family parts.");
            status.Text = saveFailed ?? msg ?? (warn.Count > 0 ? string.Join("  ", warn) : "All changes saved");

            var right = new List<string>();
            if (!string.IsNullOrEmpty(lastApplied)) right.Add("Last applied " + lastApplied);
            // Counts only ungrouped doors that the filters or search hide; doors inside sets never
            // count.
            int hidden = ungrouped.Count(d => !DoorVisible(d));
            if (hidden > 0) right.Add(hidden + " doors hidden by filters");
            right.Add(doc.Title ?? "");
            status_right.Text = string.Join("   ·   ", right.Where(r => r.Length > 0));
        }

        // ---------------- checks cache ----------------
        private void ComputeChecks()
        {
            // Runs Checks.Run for every set on its present doors and replaces the whole cache, so
            // checks for deleted sets disappear with it.
            results = new Dictionary<HardwareSet, List<CheckResult>>();
            foreach (HardwareSet s in hwSets)
                results[s] = Checks.Run(cat, s, GroupDoors(s).Cast<DoorData>().ToList());
        }

        private List<CheckResult> ResultsFor(HardwareSet s)
        {
            // A set not yet in the cache, such as one created since the last ComputeChecks, gets
            // an empty list, which the callers show as "No doors".
            List<CheckResult> r;
            return results.TryGetValue(s, out r) ? r : new List<CheckResult>();
        }

        // ---------------- KPIs ----------------
        private void RefreshKpis()
        {
            // Counts pending assigns and clears together as "not applied", and uses uidSet.Count
            // as the number of grouped doors.
            var (assign, clr) = PendingChanges();
            int total = allDoors.Count;
            Summary sm = Checks.Summarize(hwSets.Select(s => (s, ResultsFor(s))).ToList(), total, uidSet.Count, assign.Count + clr.Count);

            kpi_doors_val.Text = sm.DoorsGrouped.ToString();
            kpi_doors_sub.Text = "of " + total;
            // Each bar is a percentage of its total, guarded against zero. Example: 30 grouped
            // doors of 120 gives 25.
            kpi_doors_bar.Value = total > 0 ? 100.0 * sm.DoorsGrouped / total : 0;
            kpi_sets_val.Text = sm.SetsComplete.ToString();
            kpi_sets_sub.Text = "of " + sm.SetsTotal;
            kpi_sets_bar.Value = sm.SetsTotal > 0 ? 100.0 * sm.SetsComplete / sm.SetsTotal : 0;
            int notApplied = sm.NotApplied;
            kpi_apply_val.Text = notApplied.ToString();
            kpi_apply_sub.Text = notApplied == 1 ? "door" : "doors";
            kpi_apply_bar.Value = total > 0 ? 100.0 * notApplied / total : 0;

            int ch = sm.Checks;
            kpi_checks_val.Text = ch.ToString();
            kpi_checks_sub.Text = ch > 0 ? "in " + Plural(sm.CheckSets, "set") : "all clear";
            // The checks bar is all or nothing, full whenever any check is open, since it has no
            // total to divide by.
            kpi_checks_bar.Value = ch > 0 ? 100 : 0;
            string k = ch > 0 ? "warn" : "ok";
            kpi_checks_icon.Background = Kind[k].Item1;
            kpi_checks_glyph.Foreground = Kind[k].Item2;
            kpi_checks_glyph.Text = ch > 0 ? "!" : "✓";
            kpi_checks_val.Foreground = ch > 0 ? Kind["warn"].Item2 : BrandGrey;
            kpi_checks_card.BorderBrush = ch > 0 ? B("#F0D9A6") : B("#E4E4E4");
        }

        // ---------------- refresh ----------------
        private void RefreshAll(string msg = null)
        {
            // Sort and Reindex come first because ungrouped, checks, the lists and the KPIs all
            // read uidSet and hwSets. Save runs after the editor has refreshed, and the KPIs and
            // status come last.
            SortSets();
            Reindex();
            ungrouped = allDoors.Where(d => !uidSet.ContainsKey(d.Uid)).ToList();
            ComputeChecks();
            RefreshLeft();
            RefreshSets();
            RefreshEditor();
            Save();

            Door live;
            // ReloadDoors creates new Door objects, so the preview switches to the instance with
            // the same Uid. If the door is gone, the preview keeps the old object.
            if (pvDoor != null && doorByUid.TryGetValue(pvDoor.Uid, out live))
            {
                pvDoor = live; preview_info.Text = DoorInfo(live); ShowSizeFix(live);
            }
            RefreshKpis();
            UpdateStatus(msg);
        }

        /// <summary>
        /// Lighter refresh for edits that do not change set membership, such as picks, text,
        /// ignores and catalog edits. It skips Reindex, the left list and the editor's door list,
        /// which stay valid.
        /// </summary>
        private void RefreshLive(string msg = null)
        {
            ComputeChecks();
            RefreshSets();
            RefreshChecks();
            RefreshKpis();
            Save();
            UpdateViz();
            if (msg != null) UpdateStatus(msg);
        }

        private static Dictionary<string, string> LeftCells(Door d)
        {
            // Cell values for one left-list row, keyed by column. A blank fire rating shows as a
            // dash, and the raw comments are shown rather than d.Comments.
            return new Dictionary<string, string> {
                { "mark", d.Mark ?? "" }, { "type", d.TypeName ?? "" }, { "size", Units.SizeText(d) },
                { "fire", string.IsNullOrEmpty(d.FireRating) ? "—" : d.FireRating },
                { "comments", d.CommentsRaw ?? "" }, { "uid", d.Uid },
            };
        }

        private void RefreshLeft()
        {
            // Remembers the selected Uids so the rebuild can select them again. Header rows have a
            // null Tag and are skipped.
            var keepUids = new HashSet<string>(door_list.SelectedItems.Cast<ListViewItem>()
                .Select(i => i.Tag as string).Where(t => t != null));
            // Visible doors sort by level and then by model order, so doors of one level come
            // together under one header.
            var vis = ungrouped.Where(DoorVisible).ToList();
            vis.Sort((a, b) => {
                int c = CompareLevels(a.LevelElevation, LevelName(a), b.LevelElevation, LevelName(b));
                return c != 0 ? c : Order(a.Uid).CompareTo(Order(b.Uid));
            });
            var counts = vis.GroupBy(LevelName).ToDictionary(g => g.Key, g => g.Count());
            // Level headers appear only when the visible doors span more than one level.
            bool multi = counts.Count > 1;
            var header = (ControlTemplate)door_list.Resources["level_header"];
            // busy keeps on_door_selection_changed from reacting while rows are cleared and
            // selected again.
            busy = true;
            try
            {
                door_list.Items.Clear();
                string cur = null;
                foreach (Door d in vis)
                {
                    if (multi && LevelName(d) != cur)
                    {
                        cur = LevelName(d);
                        // Header rows cannot take focus or clicks, so they can never become
                        // selected; their null Tag keeps them out of SelectedLeft.
                        door_list.Items.Add(new ListViewItem { Template = header, Content = cur + "  ·  " + Plural(counts[cur], "door"),
                            Tag = null, Focusable = false, IsHitTestVisible = false });
                    }
                    var item = new ListViewItem { Content = LeftCells(d), Tag = d.Uid, ToolTip = d.TypeName };
                    door_list.Items.Add(item);
                    if (keepUids.Contains(d.Uid)) item.IsSelected = true;
                }
            }
            finally { busy = false; }
            // This count covers every ungrouped door, including those hidden by filters; the
            // hidden number is shown separately in the status.
            door_header_count.Text = ungrouped.Count + " ungrouped";
            UpdateDoorCount();
        }

        // ---------------- right list ----------------
        private UIElement SetCard(HardwareSet s)
        {
            // The pill label and kind come from Checks.Status. The inline count shows only open
            // issues, in red when any open issue is red and in warn color otherwise.
            List<CheckResult> issues = ResultsFor(s);
            var (label, kind) = Checks.Status(s, issues);
            List<CheckResult> open = Checks.OpenIssues(issues);

            // Three columns: the number badge, the name and door count taking the remaining width,
            // and the status pill.
            var g = new Grid { ColumnDefinitions = {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
            } };
            g.Children.Add(new Border {
                Background = BrandGrey, CornerRadius = new CornerRadius(5), MinWidth = 34, Height = 24,
                Padding = new Thickness(7, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = string.IsNullOrEmpty(s.Number) ? "--" : s.Number,
                    Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = 12,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            });
            var info = new StackPanel { Margin = new Thickness(10, 0, 8, 0) };
            info.Children.Add(new TextBlock { Text = s.Name, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            var sub = new TextBlock { FontSize = 11.5, Foreground = Muted };
            sub.Inlines.Add(new Run(Plural(s.Uids.Count, "door")));
            if (open.Count > 0)
            {
                string k = open.Any(c => c.Level == "red") ? "red" : "warn";
                sub.Inlines.Add(new Run("  ·  " + Plural(open.Count, "check")) { Foreground = Kind[k].Item2, FontWeight = FontWeights.SemiBold });
            }
            info.Children.Add(sub);
            Grid.SetColumn(info, 1);
            g.Children.Add(info);
            Border pill = Pill(label, kind);
            Grid.SetColumn(pill, 2);
            g.Children.Add(pill);
            return g;
        }

        private void RefreshSets()
        {
            // busy stops on_set_selection_changed from committing and switching sets while the
            // items are rebuilt and the current one is selected again.
            busy = true;
            try
            {
                set_list.Items.Clear();
                foreach (HardwareSet s in hwSets)
                {
                    var item = new ListBoxItem { Content = SetCard(s), Tag = s };
                    set_list.Items.Add(item);
                    // Reselects by reference, so after a rename or renumber the same set stays
                    // highlighted at its new sorted position.
                    if (object.ReferenceEquals(s, current)) item.IsSelected = true;
                }
            }
            finally { busy = false; }
            // The door total sums the lengths of the Uid lists, not the doors present in the
            // model.
            set_header_count.Text = hwSets.Count + " sets  ·  " + hwSets.Sum(s => s.Uids.Count) + " doors";
        }

        private void UpdateDoorCount()
        {
            // Shows a hint instead of "0 selected" when nothing is selected.
            int n = SelectedLeft().Count;
            door_count.Text = n > 0 ? n + " selected" : "Select doors to add them to a set";
            door_count.Foreground = n > 0 ? BrandGrey : Muted;
        }

        private List<Door> SelectedLeft()
        {
            // Header rows (null Tag) and Uids no longer in the model are dropped. The result is in
            // model order, not click order.
            var uids = door_list.SelectedItems.Cast<ListViewItem>().Select(i => i.Tag as string)
                .Where(t => t != null && doorByUid.ContainsKey(t)).ToList();
            return uids.Select(t => doorByUid[t]).OrderBy(d => Order(d.Uid)).ToList();
        }

        private HardwareSet SelectedSet()
        {
            var item = set_list.SelectedItem as ListBoxItem;
            return item == null ? null : item.Tag as HardwareSet;
        }

        /// <summary>
        /// Sets current first and selects the item under busy, so the selection handler does not
        /// run CommitPane for the wrong set. ShowPane then loads the editor.
        /// </summary>
        private void SelectSet(HardwareSet s)
        {
            current = s;
            busy = true;
            try
            {
                foreach (ListBoxItem item in set_list.Items)
                    if (object.ReferenceEquals(item.Tag, s)) { item.IsSelected = true; set_list.ScrollIntoView(item); }
            }
            finally { busy = false; }
            ShowPane();
        }

        // ---------------- editor ----------------

        /// <summary>Write the editor back to the selected set; re-sort only on a real change.</summary>
        private bool CommitPane()
        {
            // Returns false for a set already deleted from hwSets, so late focus-loss commits
            // cannot touch it.
            HardwareSet s = current;
            if (s == null || !hwSets.Contains(s)) return false;
            bool changed = false;
            // A blank number reverts to the stored one. If Storage.MatchSet finds a different set
            // for the typed text, the change is refused and the box is restored, e.g. typing "3"
            // while set "Office" already answers to "3".
            string numTyped = set_number.Text.Trim();
            if (numTyped.Length == 0) set_number.Text = s.Number;
            else if (numTyped != s.Number)
            {
                HardwareSet owner = Storage.MatchSet(hwSets, numTyped);
                if (owner == null || object.ReferenceEquals(owner, s)) { s.Number = numTyped; changed = true; }
                else { set_number.Text = s.Number; UpdateStatus("Number '" + numTyped + "' is already used by '" + owner.Name + "'; number unchanged."); }
            }
            // The operation is usually already stored by on_operation_changed; this catches any
            // difference left over.
            if (set_operation.Text != (s.Operation ?? "")) { s.Operation = set_operation.Text; changed = true; }
            string typed = set_name.Text.Trim();
            // A blank name reverts. A name already used by another set, compared
            // case-insensitively through FindSet, is refused; changing only the case of this set's
            // own name is allowed because FindSet returns this set.
            if (typed.Length == 0) set_name.Text = s.Name;
            else if (typed != s.Name)
            {
                HardwareSet owner = FindSet(typed);
                if (owner == null || object.ReferenceEquals(owner, s)) { s.Name = typed; changed = true; }
                else { set_name.Text = s.Name; UpdateStatus("A set named '" + typed + "' already exists; name unchanged."); }
            }
            // The free text is compared and stored untrimmed, so changes to whitespace alone count
            // as changes.
            if (set_text.Text != s.Text) { s.Text = set_text.Text; changed = true; }
            return changed;
        }

        private void SyncPane()
        {
            // Lists and checks are refreshed only when something changed, so plain focus moves
            // cost nothing.
            if (CommitPane())
            {
                SortSets();            // a number/name change can reorder the list
                RefreshLive();
            }
        }

        private void on_editor_lost_focus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Deferred at Background priority so SyncPane runs after the focus change and the
            // input already queued have been handled. Focus loss caused by ShowPane filling the
            // boxes is ignored through paneBusy.
            if (!paneBusy) Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(SyncPane));
        }

        private void on_editor_key(object sender, KeyEventArgs e)
        {
            // Enter moves focus to set_list, which raises LostKeyboardFocus and so commits through
            // on_editor_lost_focus.
            if (e.Key == Key.Return) { e.Handled = true; set_list.Focus(); }
        }

        private void on_operation_changed(object sender, TextChangedEventArgs e)
        {
            // Unlike the other editor fields, the operation is stored on every keystroke and
            // triggers a live refresh.
            if (paneBusy || current == null || !ready) return;   // XAML fires at construction; current/ready not set yet
            current.Operation = set_operation.Text;
            RefreshLive();
        }

        private void ShowPane()
        {
            HardwareSet s = current;
            bool has = s != null;
            // With no set, the empty-state panel replaces the editor.
            editor_empty.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
            editor_content.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            // paneBusy keeps on_operation_changed from writing the previous set's operation into
            // whichever set is current while the boxes are filled.
            paneBusy = true;
            try
            {
                set_name.Text = has ? s.Name : "";
                set_number.Text = has ? s.Number : "";
                set_operation.Text = !has ? "" : (s.Operation ?? "");
                set_text.Text = has ? s.Text : "";
            }
            finally { paneBusy = false; }
            // The picker is rebuilt before RefreshEditor because RefreshEditor can call ShowPane
            // again when current has been deleted.
            BuildPicker();
            RefreshEditor();
        }

        private void RefreshEditor()
        {
            HardwareSet s = current;
            // If current was deleted, it is cleared and ShowPane runs again. That second pass gets
            // here with a null current and returns, so the recursion stops after one level.
            if (s == null || !hwSets.Contains(s))
            {
                if (s != null) { current = null; ShowPane(); }
                return;
            }
            List<Door> grp = GroupDoors(s);
            // Ratings and sizes collapse to one label when all doors agree. Example: three doors
            // with two distinct ratings show "mixed ratings", and two distinct sizes show "2
            // sizes".
            var ratings = grp.Select(Checks.RatingLabel).Distinct().OrderBy(x => x, StringComparer.Ordinal).ToList();
            var sizes = grp.Select(Units.SizeText).Distinct().OrderBy(x => x, StringComparer.Ordinal).ToList();
            var subparts = new List<string> { Plural(grp.Count, "door") };
            if (grp.Count > 0)
            {
                subparts.Add(ratings.Count == 1 ? ratings[0] : "mixed ratings");
                subparts.Add(sizes.Count == 1 ? sizes[0] : sizes.Count + " sizes");
            }
            editor_sub.Text = string.Join("  ·  ", subparts);

            doors_tab.Header = "Doors (" + grp.Count + ")";
            set_doors_list.Items.Clear();
            foreach (Door d in grp)
            {
                var stack = new StackPanel();
                var hdr = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
                hdr.Inlines.Add(new Run((string.IsNullOrEmpty(d.Mark) ? "(no mark)" : d.Mark) + "   ") { FontWeight = FontWeights.SemiBold });
                hdr.Inlines.Add(new Run(d.TypeName + "  ·  " + Units.SizeText(d) + "  ·  " + Checks.RatingLabel(d)));
                stack.Children.Add(hdr);
                // Door comments are shown in warn color so notes on individual doors stand out in
                // the set.
                if (!string.IsNullOrEmpty(d.Comments))
                    stack.Children.Add(new TextBlock { Text = d.Comments, FontStyle = FontStyles.Italic, FontSize = 12,
                        Foreground = Kind["warn"].Item2, TextWrapping = TextWrapping.Wrap });
                set_doors_list.Items.Add(new ListBoxItem { Tag = d.Uid, Padding = new Thickness(6, 4, 6, 4), Content = stack });
            }
            RefreshChecks();
            UpdateViz();
        }

        // ---------------- checks pane ----------------
        private Button Link(string text, Action handler, string tip = null)
        {
            // Small text-style button used for check actions. handler runs on each click.
            var b = new Button { Style = (Style)FindResource("SmallGhost"), Content = text,
                Foreground = B("#6E8E1E"), Height = 22, Padding = new Thickness(6, 0, 6, 0) };
            b.Click += (s, e) => handler();
            if (tip != null) b.ToolTip = tip;
            return b;
        }

        private void RefreshChecks()
        {
            // Only the current set's checks are shown; with no set the panel keeps its last
            // content.
            HardwareSet s = current;
            if (s == null) return;
            List<CheckResult> issues = ResultsFor(s);
            checks_panel.Children.Clear();
            // An empty result list is taken to mean the set has no doors, so a hint replaces the
            // rows and the pill reads "No doors".
            if (issues.Count == 0)
                checks_panel.Children.Add(new TextBlock { Text = "Add doors to this set to run its checks.", Foreground = Muted, Margin = new Thickness(12, 4, 12, 4) });
            foreach (CheckResult issue in issues)
            {
                var grid = new Grid { Margin = new Thickness(12, 2, 8, 2) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // Ignored checks take gray colors but keep the glyph of their real level.
                string k = issue.Ignored ? "gray" : issue.Level;
                string mk;
                Mark.TryGetValue(issue.Level, out mk);
                grid.Children.Add(new Border {
                    Width = 18, Height = 18, CornerRadius = new CornerRadius(9), Background = Kind[k].Item1,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock { Text = mk ?? "!", FontSize = 11, FontWeight = FontWeights.Bold,
                        Foreground = Kind[k].Item2, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                });
                var msg = new TextBlock { Text = issue.Text + (issue.Ignored ? "  (ignored)" : ""), TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center, FontSize = 12.5 };
                if (issue.Ignored) msg.Foreground = Muted;
                else if (issue.Level == "red") msg.Foreground = Kind["red"].Item2;
                Grid.SetColumn(msg, 1);
                grid.Children.Add(msg);
                var actions = new StackPanel { Orientation = Orientation.Horizontal };
                // Passed checks get no actions. "Show" jumps to the Doors tab for checks that
                // point at doors and are not ignored.
                if (issue.Level != "ok")
                {
                    // The id is copied into a local before the lambdas capture it.
                    string cid = issue.Id;
                    if (issue.Action == "doors" && !issue.Ignored)
                        actions.Children.Add(Link("Show", () => editor_tabs.SelectedItem = doors_tab));
                    if (issue.Ignored)
                        actions.Children.Add(Link("Undo", () => SetIgnored(cid, false)));
                    else
                        actions.Children.Add(Link("Ignore", () => SetIgnored(cid, true), "Hide this check for this set (a deliberate choice)"));
                }
                Grid.SetColumn(actions, 2);
                grid.Children.Add(actions);
                checks_panel.Children.Add(grid);
            }
            var open = Checks.OpenIssues(issues);
            string pillText, pillKind;
            // Pill choice: no results gives "No doors"; any open issue gives "N to review", red if
            // any of them is red; otherwise "All clear".
            if (issues.Count == 0) { pillText = "No doors"; pillKind = "gray"; }
            else if (open.Count > 0)
            {
                pillText = open.Count + " to review";
                pillKind = open.Any(c => c.Level == "red") ? "red" : "warn";
            }
            else { pillText = "All clear"; pillKind = "ok"; }
            checks_pill.Background = Kind[pillKind].Item1;
            checks_pill_text.Foreground = Kind[pillKind].Item2;
            checks_pill_text.Text = pillText;
        }

        private void SetIgnored(string cid, bool on)
        {
            HardwareSet s = current;
            if (s == null) return;
            // The HashSet drops duplicate ids, and the list is stored in ordinal order so the
            // saved state is stable whichever way it was built.
            var set = new HashSet<string>(s.Ignored ?? new List<string>());
            if (on) set.Add(cid); else set.Remove(cid);
            s.Ignored = set.OrderBy(x => x, StringComparer.Ordinal).ToList();
            RefreshLive("Check " + (on ? "ignored" : "restored") + " for set " + Storage.SetLabel(s) + ".");
        }

        private void on_suggest_operation(object sender, RoutedEventArgs e)
        {
            HardwareSet s = current;
            if (s == null) { UpdateStatus("Select one hardware set first."); return; }
            // An empty suggestion means nothing is picked, and the current text is left alone.
            string op = Operation.Suggest(cat, s.Picks);
            if (op.Length == 0) { UpdateStatus("Pick the set's hardware first; the operation is drafted from it."); return; }
            if ((set_operation.Text ?? "").Trim().Length > 0 && !Dialogs.Confirm(this, "Replace the current operation text?")) return;
            // Setting the box raises on_operation_changed, which stores the text on the set and
            // refreshes, so no explicit save is needed here.
            set_operation.Text = op;
            UpdateStatus("Operation drafted from the hardware - edit as needed.");
        }

        private void on_set_menu(object sender, RoutedEventArgs e)
        {
            HardwareSet s = current;
            if (s == null) return;
            var m = new ContextMenu();
            // The restore entry appears only when the set has ignored checks. Its handler acts on
            // whatever set is current when the entry is clicked.
            if (s.Ignored != null && s.Ignored.Count > 0)
            {
                var restore = new MenuItem { Header = "Restore " + s.Ignored.Count + " ignored check(s)" };
                restore.Click += (a, b) => { if (current != null) { current.Ignored = new List<string>(); RefreshLive("Ignored checks restored."); } };
                m.Items.Add(restore);
                m.Items.Add(new Separator());
            }
            var del = new MenuItem { Header = "Delete this set..." };
            del.Click += (a, b) => OnDeleteSet();
            m.Items.Add(del);
            m.PlacementTarget = (UIElement)sender;
            m.IsOpen = true;
        }

        // ---------------- hardware picker ----------------
        private void BuildPicker()
        {
            // pickBusy stays set for the whole rebuild, including the early return, so combos
            // selected during setup do not call OnPick.
            HardwareSet s = current;
            pickBusy = true;
            try
            {
                picker_panel.Children.Clear();
                if (s == null) return;
                Dictionary<string, string> picks = s.Picks;
                // A set with no picks always lists the whole catalog, so a new set shows every
                // item to choose from.
                bool showAll = showUnused || picks.Count == 0;
                int hiddenN = 0;
                bool firstVisible = true;
                foreach (CatalogCategory category in cat.Categories)
                {
                    var items = new List<CatalogItem>();
                    foreach (CatalogItem it in category.Items)
                    {
                        // Items not picked are counted in hiddenN so the toggle can say how many
                        // are hidden.
                        if (showAll || picks.ContainsKey(it.Id)) items.Add(it);
                        else hiddenN++;
                    }
                    // Categories with nothing to show are skipped entirely, header included.
                    if (items.Count == 0) continue;
                    picker_panel.Children.Add(CategoryHeader(category, firstVisible));
                    firstVisible = false;
                    foreach (CatalogItem it in items)
                    {
                        string picked;
                        picker_panel.Children.Add(ItemRow(category, it, picks.TryGetValue(it.Id, out picked) ? picked : null));
                    }
                }
                // The toggle appears only for sets with picks, and only when something is hidden
                // or unused items are already shown. Example: 2 picked of 40 items gives "Show 38
                // unused items".
                if (picks.Count > 0 && (hiddenN > 0 || showUnused))
                {
                    var toggle = new Button {
                        Style = (Style)FindResource("SmallGhost"), HorizontalAlignment = HorizontalAlignment.Left,
                        Margin = new Thickness(0, 8, 0, 0),
                        Content = showUnused ? "Hide unused items" : "Show " + Plural(hiddenN, "unused item"),
                    };
                    toggle.Click += (a, b) => { showUnused = !showUnused; BuildPicker(); };
                    picker_panel.Children.Add(toggle);
                }
            }
            finally { pickBusy = false; }
        }

        private UIElement CategoryHeader(CatalogCategory c, bool first)
        {
            // The category header has a name and a "+ Item" button. Only the first visible header
            // has no top margin.
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.Children.Add(new TextBlock { Text = c.Name.ToUpperInvariant(), FontWeight = FontWeights.Bold,
                FontSize = 11, Foreground = BrandGrey, VerticalAlignment = VerticalAlignment.Bottom });
            var add = new Button { Style = (Style)FindResource("SmallGhost"), Content = "+ Item", Height = 22, ToolTip = "Add a new item type to " + c.Name };
            add.Click += (s, e) => AddItem(c);
            Grid.SetColumn(add, 1);
            g.Children.Add(add);
            return new Border {
                BorderBrush = BrandGreen, BorderThickness = new Thickness(0, 0, 0, 2),
                Margin = new Thickness(0, first ? 0 : 12, 0, 4), Padding = new Thickness(0, 0, 0, 2), Child = g,
            };
        }

        private Border InfoBadge(CatalogItem it)
        {
            // The tooltip starts as just the item name. FillInfoTip builds the full popover when
            // the tooltip opens.
            var badge = new Border {
                Width = 16, Height = 16, CornerRadius = new CornerRadius(8), Background = B("#E7E7E4"),
                Margin = new Thickness(4, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Help,
                Child = new TextBlock { Text = "i", Foreground = BrandGrey, FontWeight = FontWeights.Bold,
                    FontStyle = FontStyles.Italic, FontFamily = new FontFamily("Georgia"), FontSize = 11,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                ToolTip = it.Name,   // real tip is built lazily on hover (description text can be long)
            };
            // Short delay before showing and a 60-second show time, long enough to read long
            // descriptions.
            ToolTipService.SetInitialShowDelay(badge, 150);
            ToolTipService.SetShowDuration(badge, 60000);
            // The popover is rebuilt on every opening so the picked marker matches the current
            // pick.
            badge.ToolTipOpening += (s, e) => FillInfoTip(badge, it);
            return badge;
        }

        /// <summary>Info popover: description plus the option notes that matter for the
        /// current pick, since the dropdown itself only shows option names.</summary>
        private void FillInfoTip(Border badge, CatalogItem it)
        {
            // Option notes are keyed by the trimmed, lowercased option name. A missing key leaves
            // the tuple at its default of nulls, so that option shows only its name.
            var (desc, notes) = HwInfo.ItemInfo(it);
            string picked = null;
            if (current != null) current.Picks.TryGetValue(it.Id, out picked);
            var panel = new StackPanel { MaxWidth = 420, Margin = new Thickness(4) };
            panel.Children.Add(new TextBlock { Text = it.Name, FontWeight = FontWeights.Bold, FontSize = 13, Foreground = BrandGrey });
            panel.Children.Add(new Border { Height = 2, Background = BrandGreen, Margin = new Thickness(0, 2, 0, 5) });
            var d = new TextBlock {
                Text = string.IsNullOrEmpty(desc) ? "No description yet. Add one with the ... button > Edit description." : desc,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6),
            };
            if (string.IsNullOrEmpty(desc)) d.Foreground = Muted;
            panel.Children.Add(d);
            foreach (CatalogOption o in it.Options)
            {
                var line = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 3) };
                var run = new Run("▸ " + o.Name) { FontWeight = FontWeights.Bold };
                // The picked option is drawn in green, with a check mark and "(picked)" in place
                // of the bullet.
                if (o.Id == picked)
                {
                    run.Foreground = B("#5E7F12");
                    run.Text = "✔ " + o.Name + " (picked)";
                }
                line.Inlines.Add(run);
                (string, string) note;
                notes.TryGetValue(o.Name.Trim().ToLowerInvariant(), out note);
                (string oDesc, string hint) = note;
                if (!string.IsNullOrEmpty(oDesc)) line.Inlines.Add(new Run(" - " + oDesc));
                panel.Children.Add(line);
                if (!string.IsNullOrEmpty(hint))
                    panel.Children.Add(new TextBlock {
                        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(14, 0, 0, 4),
                        FontStyle = FontStyles.Italic, Foreground = B("#555555"), Text = "e.g. " + hint,
                    });
            }
            badge.ToolTip = panel;
        }

        private UIElement ItemRow(CatalogCategory c, CatalogItem it, string picked)
        {
            // A transparent background makes the whole row respond to MouseEnter, not only the
            // text and controls.
            var grid = new Grid { Margin = new Thickness(0, 2, 0, 2), Background = Brushes.Transparent };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "pick_name" });
            foreach (GridLength w in new[] { new GridLength(24), new GridLength(1, GridUnitType.Star), new GridLength(30) })
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = w });

            var label = new TextBlock { Text = it.Name, ToolTip = it.Name, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
            string key = it.Name.Trim().ToLowerInvariant();
            // Hovering a row highlights the item in the 3D view by its lowercased name, only while
            // the 3D pane is open.
            grid.MouseEnter += (s, e) => { if (show3d) viz?.Hover(key); };
            // Unpicked items show a muted name; OnPick switches the color when the pick changes.
            if (picked == null) label.Foreground = Muted;
            grid.Children.Add(label);

            Border badge = InfoBadge(it);
            Grid.SetColumn(badge, 1);
            grid.Children.Add(badge);

            var combo = new ComboBox { Height = 28, VerticalContentAlignment = VerticalAlignment.Center };
            combo.Items.Add(new ComboBoxItem { Content = NoPick, Tag = "" });
            // Starts on the empty entry. The loop below selects the stored option, if any, before
            // the SelectionChanged handler is attached, so building the row never calls OnPick.
            combo.SelectedIndex = 0;
            foreach (CatalogOption o in it.Options)
            {
                var ci = new ComboBoxItem { Content = o.Name, Tag = o.Id };
                combo.Items.Add(ci);
                if (o.Id == picked) combo.SelectedItem = ci;
            }
            combo.SelectionChanged += (s, e) => OnPick(it, combo, label);
            Grid.SetColumn(combo, 2);
            grid.Children.Add(combo);

            var btn = new Button { Style = (Style)FindResource("SmallGhost"), Content = "⋯", Padding = new Thickness(4, 0, 4, 0),
                Margin = new Thickness(4, 0, 0, 0), ToolTip = "Add, rename or delete options for this item" };
            // The menu is built at click time and reads the combo's selection at that moment.
            btn.Click += (s, e) => OpenItemMenu(btn, c, it, combo);
            Grid.SetColumn(btn, 3);
            grid.Children.Add(btn);
            return grid;
        }

        private void OnPick(CatalogItem it, ComboBox cb, TextBlock label)
        {
            HardwareSet s = current;
            // The empty entry yields "", which Conflicts.Apply receives as the value. The returned
            // note is shown as the status message.
            if (pickBusy || s == null) return;
            string val = (cb.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
            label.Foreground = val.Length > 0 ? Brushes.Black : Muted;
            string note = Conflicts.Apply(cat, s, it, val);
            // When Apply returns a note, the picker is rebuilt later with BeginInvoke so every row
            // reflects the set's picks, without clearing the panel while this combo's handler is
            // still running.
            if (note != null) Dispatcher.BeginInvoke(new Action(BuildPicker));
            RefreshLive(note);
            viz?.Notify(note);
        }

        private void OnVizPick(CatalogItem it, CatalogOption o)
        {
            // Pick from the 3D view. The picker is rebuilt at once since no combo handler is
            // running, and the status falls back to "Item: Option" when there is no note.
            HardwareSet s = current;
            if (s == null) return;
            string note = Conflicts.Apply(cat, s, it, o.Id);
            BuildPicker();
            RefreshLive(note ?? it.Name + ": " + o.Name);
            viz?.Notify(note);
        }

        // ---------------- catalog editing ----------------
        private void OpenItemMenu(Button btn, CatalogCategory c, CatalogItem it, ComboBox cb)
        {
            // Rename and Delete option are disabled when the combo shows the empty entry. Move up
            // and Move down are disabled at the ends of the category.
            string sel = (cb.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
            int idx = c.Items.IndexOf(it);
            var m = new ContextMenu();
            void Add(string header, bool enabled, Action f)
            {
                var mi = new MenuItem { Header = header, IsEnabled = enabled };
                mi.Click += (s, e) => f();
                m.Items.Add(mi);
            }
            Add("Add option...", true, () => AddOption(it));
            Add("Rename selected option...", sel.Length > 0, () => RenameOption(it, sel));
            Add("Delete selected option", sel.Length > 0, () => DeleteOption(it, sel));
            m.Items.Add(new Separator());
            Add("Rename item...", true, () => RenameItem(it));
            Add("Edit description...", true, () => EditItemInfo(it));
            Add("Move item up", idx > 0, () => MoveItem(c, it, -1));
            Add("Move item down", idx < c.Items.Count - 1, () => MoveItem(c, it, 1));
            Add("Delete item", true, () => DeleteItem(c, it));
            m.PlacementTarget = btn;
            m.IsOpen = true;
        }

        private string AskName(string prompt, string title, string defaultText = "", IEnumerable<string> taken = null)
        {
            // Returns null on cancel, on a blank name, or on a duplicate name. defaultText is left
            // out of the taken names, so a rename keeps its own name or changes its case. Example:
            // renaming "Closer" to "closer" passes because "Closer" is filtered out as the default
            // text.
            string raw = Dialogs.AskString(this, prompt, title, defaultText);
            string name = (raw ?? "").Trim();
            if (name.Length == 0) return null;
            if ((taken ?? new string[0]).Where(t => t != defaultText).Any(t => string.Equals(t, name, StringComparison.OrdinalIgnoreCase)))
            { Dialogs.Alert(this, "'" + name + "' already exists here."); return null; }
            return name;
        }

        private void SaveCatalog(string msg)
        {
            // Saves the catalog, then rebuilds the picker from it, then refreshes checks and saves
            // state, in that order, so the rows and checks see the edited catalog.
            Catalog.Save(cat);
            BuildPicker();
            RefreshLive(msg);
        }

        private void AddOption(CatalogItem it)
        {
            string name = AskName("New option for '" + it.Name + "':", "Add option", "", it.Options.Select(o => o.Name));
            if (name == null) return;
            // The new option gets a fresh id and becomes the current set's pick for this item.
            string oid = Catalog.NewId();
            it.Options.Add(new CatalogOption { Id = oid, Name = name });
            if (current != null) current.Picks[it.Id] = oid;
            SaveCatalog("Added '" + name + "' to " + it.Name + ".");
        }

        private void RenameOption(CatalogItem it, string oid)
        {
            string old = Catalog.OptionName(it, oid);
            string name = AskName("Rename option:", "Rename option", old, it.Options.Select(o => o.Name));
            if (name == null || name == old) return;
            // Sets store option ids, not names, so every set using this option shows the new name
            // without being touched.
            foreach (CatalogOption o in it.Options.Where(o => o.Id == oid)) o.Name = name;
            SaveCatalog("Renamed '" + old + "' to '" + name + "' (all sets using it follow).");
        }

        private void DeleteOption(CatalogItem it, string oid)
        {
            string old = Catalog.OptionName(it, oid);
            // The users are found before the confirmation so the message can say how many sets
            // lose this pick.
            var users = hwSets.Where(s => { string p; return s.Picks.TryGetValue(it.Id, out p) && p == oid; }).ToList();
            string msg = "Delete option '" + old + "' from " + it.Name + "?";
            if (users.Count > 0) msg += " " + users.Count + " set(s) use it and will show nothing for this item.";
            if (!Dialogs.Confirm(this, msg)) return;
            it.Options.RemoveAll(o => o.Id == oid);
            // The removed option's pick is dropped from each affected set, so no set keeps a
            // dangling id.
            foreach (HardwareSet s in users) s.Picks.Remove(it.Id);
            SaveCatalog("Deleted option '" + old + "'.");
        }

        private void AddItem(CatalogCategory c)
        {
            string name = AskName("New item type in " + c.Name + " (e.g. 'Electric strike'):", "Add item", "", c.Items.Select(i => i.Name));
            if (name == null) return;
            var it = new CatalogItem { Id = Catalog.NewId(), Name = name };
            c.Items.Add(it);
            // showUnused is turned on so the new item, which no set has picked yet, is visible in
            // the picker.
            showUnused = true;
            SaveCatalog("Added item '" + name + "' to " + c.Name + ".");
            // Asks for the first option right away; this runs SaveCatalog a second time if an
            // option is added.
            AddOption(it);  // prompts for the first option; Cancel leaves an empty item to fill later
        }

        private void RenameItem(CatalogItem it)
        {
            // Taken names come from the item's own category, so the same name can still exist in
            // another category.
            CatalogCategory category = Catalog.FindItem(cat, it.Id).category;
            string name = AskName("Rename item:", "Rename item", it.Name, category.Items.Select(i => i.Name));
            if (name == null || name == it.Name) return;
            string old = it.Name;
            it.Name = name;
            SaveCatalog("Renamed item '" + old + "' to '" + name + "'.");
        }

        private void EditItemInfo(CatalogItem it)
        {
            // The built-in description is found by asking HwInfo about a bare item with only the
            // name set. A blank entry, or text equal to the built-in one, stores null so the
            // built-in text keeps applying.
            string builtIn = HwInfo.ItemInfo(new CatalogItem { Name = it.Name }).info;
            string current = string.IsNullOrEmpty(it.Info) ? builtIn : it.Info;
            string s = Dialogs.AskString(this, "What is '" + it.Name + "'? (leave blank for the built-in text)", "Edit description", current);
            if (s == null) return;
            s = s.Trim();
            it.Info = (s.Length > 0 && s != builtIn) ? s : null;
            SaveCatalog("Description updated for '" + it.Name + "'.");
        }

        private void MoveItem(CatalogCategory c, CatalogItem it, int step)
        {
            int i = c.Items.IndexOf(it), j = i + step;
            if (j < 0 || j >= c.Items.Count) return;
            // Swaps the item with its neighbor. Example: index 2 with step -1 swaps positions 2
            // and 1. Out-of-range targets were rejected above.
            c.Items[i] = c.Items[j];
            c.Items[j] = it;
            SaveCatalog("Moved '" + it.Name + "'.");
        }

        private void DeleteItem(CatalogCategory c, CatalogItem it)
        {
            // Sets that pick any option of this item lose that pick once the deletion is
            // confirmed.
            var users = hwSets.Where(s => s.Picks.ContainsKey(it.Id)).ToList();
            string msg = "Delete item '" + it.Name + "' and its " + it.Options.Count + " options from " + c.Name + "?";
            if (users.Count > 0) msg += " " + users.Count + " set(s) use it.";
            if (!Dialogs.Confirm(this, msg)) return;
            c.Items.Remove(it);
            foreach (HardwareSet s in users) s.Picks.Remove(it.Id);
            SaveCatalog("Deleted item '" + it.Name + "'.");
        }

        // ---------------- preview ----------------
        private string DoorInfo(Door d)
        {
            // uidSet decides the set line, so the info text reads "(ungrouped)" for doors outside
            // every set.
            HardwareSet s;
            uidSet.TryGetValue(d.Uid, out s);
            return string.Join("\n", new[] {
                "Door " + (string.IsNullOrEmpty(d.Mark) ? "(no mark)" : d.Mark) + "  ·  " + d.TypeName,
                Units.SizeText(d) + "  ·  " + Checks.RatingLabel(d),
                (string.IsNullOrEmpty(d.FromRoom) ? "-" : d.FromRoom) + " > " + (string.IsNullOrEmpty(d.ToRoom) ? "-" : d.ToRoom),
                "Set: " + (s != null ? Storage.SetLabel(s) : "(ungrouped)"),
            });
        }

        private TextBox CommentBox(RoutedEventArgs e)
        {
            // Only TextBoxes whose Tag holds a known door Uid count as comment editors; key and
            // focus events from anywhere else in door_list return null.
            var tb = e.OriginalSource as TextBox;
            if (tb == null) return null;
            var uid = tb.Tag as string;
            return uid == null || !doorByUid.ContainsKey(uid) ? null : tb;
        }

        private void on_comment_key(object sender, KeyEventArgs e)
        {
            TextBox tb = CommentBox(e);
            if (tb == null) return;
            // Enter commits by moving focus away. Escape first restores the raw model value, so
            // the focus-loss handler finds no change and writes nothing.
            if (e.Key == Key.Return) { e.Handled = true; door_list.Focus(); }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                tb.Text = doorByUid[(string)tb.Tag].CommentsRaw ?? "";
                door_list.Focus();
            }
        }

        private void on_comment_lost_focus(object sender, KeyboardFocusChangedEventArgs e)
        {
            TextBox tb = CommentBox(e);
            if (tb == null) return;
            Door d = doorByUid[(string)tb.Tag];
            string newVal = tb.Text ?? "";
            // Nothing is written when the text equals the door's raw comments.
            if (newVal == (d.CommentsRaw ?? "")) return;
            // When the write succeeds, the preview info, checks and editor door list are refreshed
            // because comments appear in all three. On failure the box reverts to the model value.
            if (Doors.SetComments(doc, d, newVal))
            {
                if (pvDoor != null && pvDoor.Uid == d.Uid) preview_info.Text = DoorInfo(d);
                RefreshLive("Comments updated on door " + (string.IsNullOrEmpty(d.Mark) ? "?" : d.Mark) + ".");
                RefreshEditor();
            }
            else
            {
                tb.Text = d.CommentsRaw ?? "";
                UpdateStatus("Could not write Comments on door " + (string.IsNullOrEmpty(d.Mark) ? "?" : d.Mark) + " (read-only, or owned by another user).");
            }
        }

        // size-parameter fallback
        private void ShowSizeFix(Door d)
        {
            // The fix panel is hidden when both width and height are positive, or when there is no
            // door.
            if (d == null || (d.Width > 0 && d.Height > 0)) { size_fix.Visibility = Visibility.Collapsed; return; }
            var opts = Doors.LengthParams(d.Element);
            var stored = Storage.SizeParams();
            (string Width, string Height) pick;
            // A family with no saved mapping gets the default tuple of nulls, so only the name
            // guess applies.
            stored.TryGetValue(d.Family, out pick);
            size_fix_msg.Text = opts.Count > 0
                ? "Size not found for family '" + d.Family + "'. Choose which of its parameters hold the door width and height:"
                : "Family '" + d.Family + "' has no length parameters with values, so its size can't be read. Add Width/Height parameters to the family.";
            foreach (var pair in new[] {
                    new { Box = size_width_box, Key = "width", Cur = pick.Width },
                    new { Box = size_height_box, Key = "height", Cur = pick.Height } })
            {
                ComboBox box = pair.Box;
                box.Items.Clear();
                ComboBoxItem guess = null;
                foreach (var opt in opts)
                {
                    string optName = opt.Name;
                    var ci = new ComboBoxItem { Content = optName + "  (" + Units.FtIn(opt.Inches) + ")", Tag = optName };
                    box.Items.Add(ci);
                    // A saved parameter name always wins. Otherwise the first name containing
                    // "width" or "height" is chosen. Example: options "Rough Width" and "W" with
                    // "W" saved: "Rough Width" is guessed first, then "W" replaces it.
                    if (optName == pair.Cur || (guess == null && optName.ToLowerInvariant().Contains(pair.Key))) guess = ci;
                }
                if (guess != null) box.SelectedItem = guess;
            }
            size_fix.Visibility = Visibility.Visible;
        }

        private void on_size_fix_save(object sender, RoutedEventArgs e)
        {
            Door d = pvDoor;
            var w = size_width_box.SelectedItem as ComboBoxItem;
            var h = size_height_box.SelectedItem as ComboBoxItem;
            // Both combos must have a choice; one alone is not saved.
            if (d == null || w == null || h == null) { UpdateStatus("Choose both a width and a height parameter."); return; }
            // The mapping is saved per family name, not per project, so it applies to every
            // project.
            Storage.SaveSizeParams(d.Family, (string)w.Tag, (string)h.Tag);
            // Edits are committed before ReloadDoors re-reads sizes with the new mapping, and
            // RefreshAll then redraws everything.
            SyncPane();
            ReloadDoors();
            RefreshAll("Size parameters saved for family '" + d.Family + "' (all projects).");
        }

        private void ClearPreview(string msg)
        {
            // Clears the image and marker and shows msg in their place, used both for errors and
            // for progress text.
            preview_image.Source = null;
            preview_marker.Visibility = Visibility.Collapsed;
            preview_msg.Text = msg;
            preview_msg.Visibility = Visibility.Visible;
        }

        private void ShowPreview(Door d, bool? render = null)
        {
            pvDoor = d;
            preview_info.Text = DoorInfo(d);
            ShowSizeFix(d);
            // A failure to list candidates counts as no candidates.
            try { pvCands = renderer.Candidates(d); } catch { pvCands = new List<PlanCandidate>(); }
            pvBusy = true;
            try
            {
                preview_view_box.Items.Clear();
                foreach (PlanCandidate c in pvCands) preview_view_box.Items.Add(c.Label);
                if (pvCands.Count > 0)
                {
                    string pref;
                    prefView.TryGetValue(renderer.LevelKey(d), out pref);
                    // Uses the last view remembered for the door's level. FindLastIndex returns -1
                    // when nothing is remembered or the view is gone, and Math.Max turns that into
                    // the first candidate.
                    int idx = Math.Max(0, pvCands.FindLastIndex(c => c.Uid == pref));
                    preview_view_box.SelectedIndex = idx;
                }
            }
            finally { pvBusy = false; }
            if (pvCands.Count == 0) { ClearPreview("No sheeted floor plan on this door's level shows it."); return; }
            // render overrides the auto-preview checkbox when given; otherwise auto-preview
            // decides between rendering and a "Click Refresh" prompt.
            if (render ?? (auto_preview.IsChecked == true)) RenderCurrent();
            else ClearPreview("Click Refresh to render.");
        }

        private void RenderCurrent(bool force = false)
        {
            Door d = pvDoor;
            int idx = preview_view_box.SelectedIndex;
            // An index outside pvCands, e.g. -1 after the combo was cleared, renders nothing.
            if (d == null || idx < 0 || idx >= pvCands.Count) return;
            ClearPreview("Rendering preview...");
            // Repaint lets "Rendering preview..." show before the blocking render call.
            Repaint();
            try
            {
                string path = renderer.Render(d, pvCands[idx], force, (int)preview_size.Value);
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole file during EndInit so the image does not depend on the
                // file afterwards. Freeze makes the bitmap read-only.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(path);
                bmp.EndInit();
                bmp.Freeze();
                preview_image.Source = bmp;
                preview_marker.Visibility = Visibility.Visible;
                preview_msg.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex) { ClearPreview("Preview failed: " + ex.Message); }
        }

        private void on_preview_view_changed(object sender, SelectionChangedEventArgs e)
        {
            if (pvBusy || pvDoor == null) return;
            int idx = preview_view_box.SelectedIndex;
            if (idx >= 0 && idx < pvCands.Count)
            {
                // The chosen view is remembered for the door's level, so the next door on the same
                // level opens in the same view.
                prefView[renderer.LevelKey(pvDoor)] = pvCands[idx].Uid;  // remember per level
                RenderCurrent();
            }
        }

        private void on_preview_size_changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            int side = (int)e.NewValue;
            // The label is null-checked because the slider can raise this event during XAML
            // loading, before the label exists.
            if (preview_size_label != null) preview_size_label.Text = "Area: " + side + " x " + side + " ft";
            // Renders are skipped during construction and during a thumb drag; drag completion
            // renders once at the final size.
            if (!ready || pvDragging) return;               // drag end re-renders once
            if (pvDoor != null && auto_preview.IsChecked == true) RenderCurrent();
        }

        private void on_preview_size_drag_completed(object sender, DragCompletedEventArgs e)
        {
            pvDragging = false;
            if (pvDoor != null && auto_preview.IsChecked == true) RenderCurrent();
        }

        private void on_refresh_preview(object sender, RoutedEventArgs e)
        {
            if (pvDoor == null) { UpdateStatus("Select a door to preview it."); return; }
            // force is passed to the renderer, unlike the automatic renders.
            RenderCurrent(force: true);
        }

        // ---------------- params / refresh ----------------
        private void on_param_changed(object sender, SelectionChangedEventArgs e)
        {
            // Ignored during construction and while lists are being filled.
            if (!ready || busy) return;
            int i = param_box.SelectedIndex;
            if (i < 0 || i >= paramNames.Count) return;
            // Pending editor edits are committed first. Then the new parameter is saved for this
            // document title, and doors are reloaded so CurrentSet reflects the new parameter.
            // Finally values found there are imported before the full refresh.
            SyncPane();
            hwParam = paramNames[i];
            Storage.SaveParam(doc.Title, hwParam);
            ReloadDoors();
            ImportFromModel();
            RefreshAll("Now writing to '" + hwParam + "'.");
        }

        private void on_refresh(object sender, RoutedEventArgs e)
        {
            // Commits editor edits, reloads the model, prunes set and released Uids that no longer
            // exist, and reindexes before ImportFromModel so import sees the pruned membership.
            SyncPane();
            ReloadDoors();
            foreach (HardwareSet s in hwSets) s.Uids = s.Uids.Where(doorByUid.ContainsKey).ToList();
            released = new HashSet<string>(released.Where(doorByUid.ContainsKey));
            Reindex();
            ImportFromModel();
            RefreshAll("Reloaded from model.");
        }

        // ---------------- selection & grouping ----------------
        private void on_door_selection_changed(object sender, SelectionChangedEventArgs e)
        {
            // Only a single selected door drives the preview; multi-selection only updates the
            // count.
            if (busy) return;
            UpdateDoorCount();
            var sel = SelectedLeft();
            if (sel.Count == 1) ShowPreview(sel[0]);
        }

        private void on_clear_selection(object sender, RoutedEventArgs e) { door_list.UnselectAll(); }

        private void on_set_selection_changed(object sender, SelectionChangedEventArgs e)
        {
            if (busy) return;
            // The new selection is read first, then CommitPane writes the editor into the old
            // current, and only then does current switch. Reversing these steps would save one
            // set's typed edits into another.
            HardwareSet prev = SelectedSet();
            bool changed = CommitPane();
            current = prev;
            if (changed) { SortSets(); RefreshLive(); }
            ShowPane();
        }

        private void on_set_doors_selection_changed(object sender, SelectionChangedEventArgs e)
        {
            var items = set_doors_list.SelectedItems.Cast<ListBoxItem>().ToList();
            // Picking exactly one door in the set's Doors tab previews it.
            if (items.Count == 1)
            {
                var uid = items[0].Tag as string;
                Door d;
                if (uid != null && doorByUid.TryGetValue(uid, out d)) ShowPreview(d);
            }
        }

        private void MoveDoors(IEnumerable<Door> doors, HardwareSet target)
        {
            foreach (Door d in doors)
            {
                HardwareSet prev;
                // A door leaves its previous set before joining the target, and is no longer
                // released. uidSet is stale until the caller's RefreshAll reindexes it.
                if (uidSet.TryGetValue(d.Uid, out prev) && !object.ReferenceEquals(prev, target)) prev.Uids.Remove(d.Uid);
                if (!target.Uids.Contains(d.Uid)) target.Uids.Add(d.Uid);
                released.Remove(d.Uid);
            }
            SortUids(target);
        }

        // ---------------- set-level actions ----------------
        private void on_add_to_set_menu(object sender, RoutedEventArgs e)
        {
            // Commits editor edits before the menu so the set labels show current names and
            // numbers.
            SyncPane();
            List<Door> sel = SelectedLeft();
            if (sel.Count == 0) { UpdateStatus("Select doors in the list first (Ctrl or Shift for several)."); return; }
            var m = new ContextMenu();
            m.Items.Add(new MenuItem { Header = "Add " + Plural(sel.Count, "door") + " to:", IsEnabled = false });
            foreach (HardwareSet s in hwSets)
            {
                HardwareSet target = s;
                var item = new MenuItem { Header = Storage.SetLabel(s) + "   (" + s.Uids.Count + ")" };
                // Each menu item captures its own set through the local target.
                item.Click += (a, b) => AddSelectionTo(target);
                m.Items.Add(item);
            }
            m.Items.Add(new Separator());
            var newItem = new MenuItem { Header = "New set from selection..." };
            // Runs the same path as the New set button; that handler picks up the current door
            // selection itself.
            newItem.Click += (a, b) => on_new_set(null, null);
            m.Items.Add(newItem);
            var fromDefaults = new MenuItem { Header = "From valmeVo defaults..." };
            fromDefaults.Click += (a, b) => OnAddDefaultSets();
            m.Items.Add(fromDefaults);
            // The firm library entry is shown only when a location is configured.
            if (Storage.FirmLibrary().Length > 0)
            {
                var fromFirm = new MenuItem { Header = "From firm library..." };
                fromFirm.Click += (a, b) => OnAddFirmSets();
                m.Items.Add(fromFirm);
            }
            m.PlacementTarget = add_menu_btn;
            m.Placement = PlacementMode.Top;
            m.IsOpen = true;
        }

        private void AddSelectionTo(HardwareSet target)
        {
            List<Door> sel = SelectedLeft();
            if (sel.Count == 0) return;
            MoveDoors(sel, target);
            // current is set before RefreshAll so the editor refreshes for the target; SelectSet
            // afterwards highlights and shows it.
            current = target;
            RefreshAll("Added " + sel.Count + " doors to " + Storage.SetLabel(target) + ".");
            SelectSet(target);
        }

        private void on_new_set(object sender, RoutedEventArgs e)
        {
            SyncPane();
            string raw = Dialogs.AskString(this, "Hardware set name:", "New hardware set");
            string name = (raw ?? "").Trim();
            if (name.Length == 0) return;
            // Duplicate names are refused case-insensitively, the same rule the editor applies.
            if (FindSet(name) != null) { Dialogs.Alert(this, "A hardware set named '" + name + "' already exists."); return; }
            HardwareSet s = NewSet(name);
            hwSets.Add(s);
            List<Door> sel = SelectedLeft();
            // Selected doors move into the new set straight away, leaving their previous sets.
            if (sel.Count > 0) MoveDoors(sel, s);
            current = s;
            RefreshAll("Created " + Storage.SetLabel(s) + (sel.Count > 0 ? " with " + sel.Count + " doors" : "") + ".");
            SelectSet(s);
        }

        // ---------------- export schedule ----------------
        private void on_export_docx(object sender, RoutedEventArgs e)
        {
            // Empty sets are left out of the export. A set with a blank operation is exported as a
            // copy with a suggested operation, so the project's set keeps its blank text.
            SyncPane();
            var pairs = new List<(HardwareSet, IList<DoorData>)>();
            foreach (HardwareSet s in hwSets)
            {
                List<Door> grp = GroupDoors(s);
                if (grp.Count == 0) continue;
                HardwareSet set = s;
                if ((s.Operation ?? "").Trim().Length == 0)   // draft an operation statement from the hardware
                    set = new HardwareSet { Name = s.Name, Number = s.Number, Uids = s.Uids, Picks = s.Picks,
                        Text = s.Text, Ignored = s.Ignored, Operation = Operation.Suggest(cat, s.Picks) };
                pairs.Add((set, grp.Cast<DoorData>().ToList()));
            }
            if (pairs.Count == 0) { Dialogs.Alert(this, "No hardware set has doors yet."); return; }
            string path = Dialogs.SaveFile(this, "docx", SafeTitle() + " - Door Hardware Schedule");
            if (path == null) return;
            try { ExportDocx.Write(path, cat, pairs); }
            catch (Exception ex) { Dialogs.Alert(this, "Export failed:\n" + ex.Message, "valmeVo - Export schedule"); return; }
            // Any set left out is empty, so the difference is reported as empty sets.
            int skipped = hwSets.Count - pairs.Count;
            string msg = "Exported " + pairs.Count + " hardware sets to " + Path.GetFileName(path) + ".";
            if (skipped > 0) msg += " (" + skipped + " empty set(s) left out.)";
            UpdateStatus(msg);
            if (Dialogs.Confirm(this, msg + "\n\nOpen it now?", "valmeVo - Export schedule"))
                try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch { }
        }
        // ---------------- library menu / defaults library ----------------
        private void OnAddDefaultSets()
        {
            // Only default names not already in the project are offered, compared
            // case-insensitively through FindSet.
            SyncPane();
            List<string> missing = Defaults.Names().Where(n => FindSet(n) == null).ToList();
            if (missing.Count == 0) { Dialogs.Alert(this, "All valmeVo default sets are already in this project."); return; }
            List<string> pick = Dialogs.SelectMany(this, missing, "valmeVo - Add default hardware sets");
            if (pick == null) return;
            // The library is rebuilt with Defaults.SeedLibrary before NewSet reads the picks, text
            // and operation of each chosen name from it.
            library = Defaults.SeedLibrary(cat);
            var made = new List<HardwareSet>();
            foreach (string n in pick) { HardwareSet s = NewSet(n); hwSets.Add(s); made.Add(s); }
            FinishAdded(made, "valmeVo default");
        }

        /// <summary>Refresh after sets were added; a single new set takes the selected doors and is selected.</summary>
        private void FinishAdded(List<HardwareSet> made, string kind)
        {
            // A single new set takes the selected doors and becomes current. Several new sets are
            // added empty and none is selected.
            List<Door> sel = SelectedLeft();
            string msg = "Added " + made.Count + " " + kind + " set(s).";
            if (sel.Count > 0 && made.Count == 1) { MoveDoors(sel, made[0]); msg = "Added '" + made[0].Name + "' with " + sel.Count + " doors."; }
            if (made.Count == 1) current = made[0];
            RefreshAll(msg);
            if (made.Count == 1) SelectSet(made[0]);
        }

        private void on_library_menu(object sender, RoutedEventArgs e)
        {
            SyncPane();
            string firm = Storage.FirmLibrary();
            var m = new ContextMenu();
            m.Items.Add(new MenuItem { Header = "Add sets to this project", IsEnabled = false });
            Action<string, Action, bool, string> Add = (header, handler, enabled, tip) => {
                var mi = new MenuItem { Header = header, IsEnabled = enabled };
                if (tip != null) mi.ToolTip = tip;
                mi.Click += (s, ev) => handler();
                m.Items.Add(mi);
            };
            Add("From valmeVo defaults...", OnAddDefaultSets, true, null);
            // Disabled entries still show a tooltip saying why, e.g. that no firm library location
            // is set.
            Add("From firm library...", OnAddFirmSets, firm.Length > 0, firm.Length > 0 ? firm : "Set a firm library location first");
            Add("Import from file...", OnImportSets, true, null);
            m.Items.Add(new Separator());
            Add("Export sets to file...", () => OnExportSets(false), true, null);
            // Publishing needs the firm location to be an existing folder; a single-file location
            // disables it.
            Add("Publish to firm library...", () => OnExportSets(true), firm.Length > 0 && Directory.Exists(firm), Directory.Exists(firm) ? firm : "The firm library must be a folder");
            m.Items.Add(new Separator());
            Add("Firm library location...", OnFirmLocation, true, firm.Length > 0 ? firm : "Not set");
            m.PlacementTarget = (UIElement)sender;
            m.Placement = PlacementMode.Bottom;
            m.IsOpen = true;
        }

        /// <summary>Add portable sets, skipping names the project already has (case-insensitive).</summary>
        private void AddEntries(List<PortableSet> entries, string kind)
        {
            // Entries whose trimmed name the project already has, case-insensitively, are dropped
            // before the choice dialog.
            var free = entries.Where(x => FindSet(x.Name.Trim()) == null).ToList();
            if (free.Count == 0)
            { Dialogs.Alert(this, "All " + entries.Count + " " + kind + " sets are already in this project."); return; }
            var byLabel = new Dictionary<string, PortableSet>();
            // Entries are offered by label; when two entries share a label, the later one wins.
            foreach (PortableSet x in free) byLabel[x.Label] = x;
            List<string> labels = byLabel.Keys.OrderBy(k => k, NaturalComparer.Instance).ToList();
            List<string> pick = Dialogs.SelectMany(this, labels, "valmeVo - Add " + kind + " sets");
            if (pick == null) return;
            var made = new List<HardwareSet>();
            foreach (var (x, picks) in Library.ResolveAll(cat, pick.Select(p => byLabel[p])))
            {
                string num = (x.Number ?? "").Trim();
                // A blank or already-used number is replaced by automatic numbering. Example:
                // importing "4" when a set already has "4" lets NextNumber choose instead.
                if (num.Length == 0 || hwSets.Any(h => (h.Number ?? "").Trim() == num)) num = null;   // clash: the app numbers it
                HardwareSet s = NewSet(x.Name.Trim(), num);
                // NewSet has already applied any library entry for the name; the imported picks,
                // text and operation then replace it.
                s.Picks = Catalog.CleanPicks(cat, picks);
                s.Text = x.Text ?? "";
                s.Operation = x.Operation ?? "";
                hwSets.Add(s);
                made.Add(s);
            }
            FinishAdded(made, kind);
        }

        private void OnAddFirmSets()
        {
            string firm = Storage.FirmLibrary();
            (List<PortableSet> entries, List<string> errors) = Library.FirmSets(firm);
            // Unreadable files are reported but do not stop the readable sets from being offered.
            if (errors.Count > 0) Dialogs.Alert(this, "Some firm library files couldn't be read:\n\n" + string.Join("\n", errors), "valmeVo - Firm library");
            if (entries.Count == 0)
                { if (errors.Count == 0) Dialogs.Alert(this, "No hardware sets found in the firm library:\n" + firm + "\n\nUse Library > Publish to firm library to add some.", "valmeVo - Firm library"); return; }
            AddEntries(entries, "firm library");
        }

        /// <summary>Hardware sets out of any .drvtsets file.</summary>
        private void OnImportSets()
        {
            // A cancelled file dialog returns null and nothing happens.
            string path = Dialogs.PickFile(this, Library.Ext, "Import valmeVo hardware sets");
            if (path == null) return;
            List<PortableSet> entries;
            try { entries = Library.Read(path); }
            catch (Exception e) { Dialogs.Alert(this, "Couldn't read the file:\n" + e.Message, "valmeVo - Import sets"); return; }
            if (entries.Count == 0) { Dialogs.Alert(this, "That file has no hardware sets.", "valmeVo - Import sets"); return; }
            AddEntries(entries, "imported");
        }

        /// <summary>Choose sets and save them as a .drvtsets file; with toFirm the save dialog starts in the firm library folder.</summary>
        private void OnExportSets(bool toFirm)
        {
            // Sorting first makes the "choose" list and the written file follow set order.
            if (hwSets.Count == 0) { Dialogs.Alert(this, "This project has no hardware sets yet."); return; }
            SortSets();
            var all = hwSets.ToList();
            string allChoice = "All " + all.Count + " sets";
            string mode = Dialogs.Choose(this, "Export which hardware sets?", new[] { allChoice, "Choose sets..." }, "valmeVo - Export sets");
            if (mode == null) return;
            List<HardwareSet> chosen = all;
            if (mode != allChoice)
            {
                var byLabel = new Dictionary<string, HardwareSet>();
                // Sets are chosen by label; the dialog returns labels, and they are mapped back
                // here.
                foreach (HardwareSet s in all) byLabel[Storage.SetLabel(s)] = s;
                List<string> pick = Dialogs.SelectMany(this, all.Select(Storage.SetLabel).ToList(), "valmeVo - Export sets", "Export");
                if (pick == null) return;
                chosen = pick.Select(p => byLabel[p]).ToList();
            }
            // With toFirm the save dialog starts in the firm library location; otherwise no start
            // folder is given.
            string path = Dialogs.SaveFile(this, Library.Ext, SafeTitle() + " - Hardware Sets", toFirm ? Storage.FirmLibrary() : "");
            if (path == null) return;
            try { Library.Write(path, cat, chosen, doc.Title ?? ""); }
            catch (Exception e) { Dialogs.Alert(this, "Export failed:\n" + e.Message + "\n\nIf this is a shared folder, check that you can write to it.", "valmeVo - Export sets"); return; }
            UpdateStatus("Exported " + chosen.Count + " hardware sets to " + (toFirm ? "the firm library" : Path.GetFileName(path)) + ".");
        }

        private void OnFirmLocation()
        {
            string cur = Storage.FirmLibrary();
            var choices = new List<string> { "Choose folder...", "Choose a single file..." };
            if (cur.Length > 0) choices.Add("Stop using firm library");
            string pick = Dialogs.Choose(this, "Point valmeVo at your firm's shared hardware sets - a folder of .drvtsets files, usually on a network drive or synced SharePoint folder.\n\nCurrent: " + (cur.Length > 0 ? cur : "(not set)"), choices, "valmeVo - Firm library");
            if (pick == null) return;
            string path;
            // The choice is matched by its text prefix. An empty path means the firm library is
            // turned off, while null from a picker means cancel.
            if (pick.StartsWith("Stop")) path = "";
            else if (pick.StartsWith("Choose folder")) path = Dialogs.PickFolder(this, "Firm library folder");
            else path = Dialogs.PickFile(this, Library.Ext, "Firm library file");
            if (path == null) return;
            Storage.SaveFirmLibrary(path);
            if (path.Length == 0) { UpdateStatus("Firm library turned off."); return; }
            (List<PortableSet> entries, List<string> errors) = Library.FirmSets(path);
            UpdateStatus("Firm library: " + entries.Count + " sets in " + path + (errors.Count > 0 ? " (" + errors.Count + " unreadable file(s))" : "") + ".");
        }

        // ---------------- door-set editor pane ----------------
        private void on_remove_doors(object sender, RoutedEventArgs e)
        {
            HardwareSet s = current;
            // Tags are the door Uids set by RefreshEditor.
            List<string> uids = set_doors_list.SelectedItems.Cast<ListBoxItem>().Select(i => i.Tag as string).Where(t => t != null).ToList();
            if (s == null || uids.Count == 0) { UpdateStatus("Select doors in the Doors tab first."); return; }
            // Removed Uids go into released so Apply clears their parameter and ImportFromModel
            // does not pull them straight back.
            foreach (string u in uids) { s.Uids.Remove(u); released.Add(u); }
            RefreshAll("Removed " + uids.Count + " doors from " + Storage.SetLabel(s) + ".");
        }

        private void OnDeleteSet()
        {
            HardwareSet s = current;
            if (s == null) return;
            if (!Dialogs.Confirm(this, "Delete set " + Storage.SetLabel(s) + "? Its " + s.Uids.Count + " doors go back to the Doors list, and their parameter is cleared on the next Apply.")) return;
            // Every door of the deleted set is released, so Apply clears its parameter.
            foreach (string u in s.Uids) released.Add(u);
            hwSets.Remove(s);
            current = null;
            // current is cleared before RefreshAll, and ShowPane then shows the empty editor.
            RefreshAll("Deleted " + Storage.SetLabel(s) + ".");
            ShowPane();
        }

        // ---------------- AI suggest ----------------
        private void on_suggest(object sender, RoutedEventArgs e)
        {
            SyncPane();
            // Only sets with doors can be drafted. When the current set has doors, the user
            // chooses between it alone and all such sets.
            List<HardwareSet> withDoors = hwSets.Where(s => s.Uids.Count > 0).ToList();
            if (withDoors.Count == 0) { Dialogs.Alert(this, "Create a hardware set and add doors to it first."); return; }
            List<HardwareSet> targets = withDoors;
            if (current != null && current.Uids.Count > 0)
            {
                string only = "Just " + Storage.SetLabel(current), all = "All " + withDoors.Count + " sets with doors";
                string pick = Dialogs.Choose(this, "Draft hardware with AI for:", new[] { only, all }, "valmeVo - Suggest with AI");
                if (pick == null) return;
                if (pick == only) targets = new List<HardwareSet> { current };
            }
            // Asks before replacing any set that already has picks or text.
            if (targets.Any(s => s.Picks.Count > 0 || (s.Text ?? "").Trim().Length > 0) && !Dialogs.Confirm(this, "Replace the existing hardware of the sets that already have some?")) return;
            // The status text is painted before the blocking request through Repaint.
            status.Text = "Asking Claude about " + targets.Count + " sets...";
            Repaint();
            var byId = new Dictionary<string, HardwareSet>();
            var groups = new List<JObject>();
            for (int i = 0; i < targets.Count; i++)
            {
                // Sets are sent under the ids "G1", "G2" and so on, and byId maps answers back.
                // Example: three targets give G1 to G3.
                string gid = "G" + (i + 1);
                byId[gid] = targets[i];
                groups.Add(Ai.Describe(gid, targets[i].Name, GroupDoors(targets[i]).Cast<DoorData>().ToList()));
            }
            JObject data;
            try { data = Ai.Suggest(groups, notes.Text, Ai.CatalogForAi(cat)); }
            catch (Exception ex) { UpdateStatus("AI request failed."); Dialogs.Alert(this, ex.Message, "valmeVo - AI error"); return; }
            int done = 0;
            // A missing "sets" array counts as empty. Entries with an unknown or missing group_id
            // are skipped, so done can be lower than the number of targets.
            foreach (JObject entry in ((data["sets"] as JArray) ?? new JArray()).OfType<JObject>())
            {
                HardwareSet s;
                if (!byId.TryGetValue((string)entry["group_id"] ?? "", out s)) continue;
                // Suggested picks are cleaned against the catalog before they replace the set's
                // picks.
                s.Picks = Catalog.CleanPicks(cat, Ai.Picks(entry));
                s.Text = Ai.FormatSet(entry);
                done++;
            }
            RefreshAll("Drafted " + done + " of " + targets.Count + " sets. Review the checks and notes, then Apply to model.");
            ShowPane();
        }

        // ---------------- apply ----------------
        private void on_apply(object sender, RoutedEventArgs e)
        {
            // Edits are committed first so PendingChanges sees them.
            SyncPane();
            if (hwParam == null) { Dialogs.Alert(this, "Pick a parameter under 'Writes to' first."); return; }
            var (assign, clear) = PendingChanges();
            if (assign.Count == 0 && clear.Count == 0) { Dialogs.Alert(this, "The model already matches your hardware sets."); return; }
            string verb = "Write set numbers to '" + hwParam + "' on " + assign.Count + " doors";
            if (clear.Count > 0) verb += " and clear it on " + clear.Count + " doors removed from sets";
            if (!Dialogs.Confirm(this, verb + "?")) return;
            (int n, List<Door> failed) = Doors.Assign(doc, assign.Concat(clear), hwParam);
            var failedUids = new HashSet<string>(failed.Select(d => d.Uid));
            // Released Uids are kept only when clearing them failed, so the next Apply retries
            // them. Released doors whose clear worked are forgotten.
            released = new HashSet<string>(released.Where(failedUids.Contains));
            foreach (HardwareSet s in hwSets)
            {
                // Sets with no picks and blank text are left out. The rest overwrite the library
                // entry under their name, which NewSet reads for later sets with that name.
                if (s.Picks.Count == 0 && (s.Text ?? "").Trim().Length == 0) continue;
                library[s.Name] = new JObject {
                    { "picks", JObject.FromObject(s.Picks) }, { "text", s.Text }, { "operation", s.Operation ?? "" }
                };
            }
            Storage.SaveLibrary(library);
            // Invariant culture gives an abbreviated month, the day and a 12-hour time with AM/PM,
            // whatever the machine's locale.
            lastApplied = DateTime.Now.ToString("MMM d, h:mm tt", CultureInfo.InvariantCulture);
            // Reloading makes every door's CurrentSet match what was written, so PendingChanges
            // and the KPIs drop the applied doors.
            ReloadDoors();
            string msg = "Wrote " + n + " doors.";
            if (failed.Count > 0) msg += "  " + failed.Count + " failed (parameter not writable on those doors, or locked by another user).";
            RefreshAll(msg);
        }

        // ---------------- 3d view ----------------
        private void on_toggle_3d(object sender, RoutedEventArgs e) { Set3D(!show3d); }

        private void Set3D(bool on)
        {
            // Commits editor edits, then creates the 3D view once and keeps it when hidden. Its
            // pick events go to OnVizPick.
            SyncPane();
            show3d = on;
            if (on && viz == null)
            {
                viz = new VALMEVO.Visualizer.VisualizerView(cat, 340);
                viz.PickRequested += OnVizPick;
                viz_host.Content = viz;
            }
            // Hiding collapses the pane and zeroes its columns instead of removing the view.
            viz_pane.Visibility = viz_splitter.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            col_gap3.Width = new GridLength(on ? 14 : 0);
            col_viz.Width = on ? new GridLength(1.6, GridUnitType.Star) : new GridLength(0);
            col_viz.MinWidth = on ? 380 : 0;
            view_3d_btn.Content = on ? "Hide 3D" : "3D view ▸";
            // A normal window narrower than 1650 is maximized when 3D opens so the extra column
            // fits.
            if (on && WindowState == WindowState.Normal && ActualWidth < 1650) WindowState = WindowState.Maximized;
            UpdateViz();
        }

        private void UpdateViz()
        {
            // Does nothing while the 3D pane is hidden. With no current set it shows "no set
            // selected" and passes null doors.
            if (!show3d || viz == null) return;
            viz_title.Text = current != null ? Storage.SetLabel(current) : "no set selected";
            viz.Show(current, current != null ? GroupDoors(current).Cast<DoorData>().ToList() : null);
        }

        private void on_license_click(object sender, MouseButtonEventArgs e)
        {
            var key = License.ChangeKey(new LicenseDialogs(this));
            // A null key means the dialog was cancelled, and the license stays as it was.
            if (key == null) return;
            lic = key;
            license_text.Text = License.Label(key);
            Dialogs.Alert(this, "New license key saved.", "valmeVo - License");
        }
    }
}
