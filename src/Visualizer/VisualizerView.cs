/*
 * Shows a hardware set on an interactive 3D door in WPF, with a chip row of picked items, a
 * toolbar, a fold-out flag of conflicts and view notes, and a side card explaining the hovered
 * part. Show stores the set, its doors and its picks, then Redraw rebuilds the DoorScene and
 * resets camera, chips, toolbar and flag, and ShowCard fills the card. Hover, reached from chips,
 * hit-testing on the stage or callers, keeps highlight, chips, card and name tag in step through
 * the shared hovered key. Mouse drags orbit or pan, the wheel zooms, and every camera change
 * queues a debounced silhouette capture. A scene only exists after Show or SetView has called
 * Redraw, and Hover does nothing until then.
 */
using VALMEVO.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace VALMEVO.Visualizer
{
    /// <summary>The 3D tab: a live door built from the open set, with a card that
    /// explains whatever is hovered (and lets a pick be clicked in).</summary>
    public class VisualizerView : Grid
    {
        private static readonly Brush Charcoal = B("#434142");
        private static readonly Brush Green = B("#BBD95D");
        private static readonly Brush GreenDark = B("#6E8E1E");
        private static readonly Brush GreenTint = B("#F3F8E6");
        private static readonly Brush Muted = B("#6B6B6B");
        private static readonly Brush LineB = B("#E4E4E4");
        private static readonly Brush Red = B("#D92D20");
        private static readonly Brush Amber = B("#E0A21A");
        /// <summary>
        /// Parses a hex string through BrushConverter. The static brushes above are made once, but
        /// the one-off colours in the builders below call this on every rebuild and get a new brush
        /// each time.
        /// </summary>
        private static SolidColorBrush B(string hex) => (SolidColorBrush)new BrushConverter().ConvertFromString(hex);

        /// <summary>
        /// Used to turn lowercase pick keys back into catalog items and their categories.
        /// </summary>
        private readonly HardwareCatalog cat;
        /// <summary>
        /// Doors of the open set. When it is empty, Doors() substitutes a single sample door.
        /// </summary>
        private List<DoorData> doors = new List<DoorData>();
        /// <summary>
        /// Keys are trimmed, lowercased item names. Values are matched against trimmed, lowercased
        /// option names.
        /// </summary>
        private Dictionary<string, string> picks = new Dictionary<string, string>();
        private HardwareSet set;
        /// <summary>
        /// Null means single or pair is decided from door widths in IsPair. The Single and Pair
        /// chips or SetView set it, and Show clears it when a different set object arrives.
        /// </summary>
        private bool? pairOverride;
        private double openDeg;
        /// <summary>
        /// Lowercase key of the part being explained. Null makes the card show the set summary.
        /// </summary>
        private string hovered;
        private DoorScene scene;
        /// <summary>
        /// Degrees for the two angles. Zoom multiplies the view width, so smaller values are
        /// closer; the wheel keeps it within 0.15 to 2.5.
        /// </summary>
        private double azimuth = 38, elevation = 24, zoom = 1;
        /// <summary>
        /// Last mouse position of a drag in progress. While it is non-null, hover hit-testing and
        /// silhouette capture are skipped.
        /// </summary>
        private Point? dragFrom;
        /// <summary>
        /// Only the release of this button ends the drag.
        /// </summary>
        private MouseButton dragButton = MouseButton.Left;
        private bool panning;
        /// <summary>
        /// Offset added to the scene centre to give the camera target, in model units.
        /// </summary>
        private Vector3D pan = new Vector3D();
        /// <summary>
        /// Card column width; Arrange switches to the stacked layout below this plus 440 pixels.
        /// </summary>
        private double cardW;

        private readonly Viewport3D viewport = new Viewport3D { ClipToBounds = true };
        private readonly ModelVisual3D sceneVisual = new ModelVisual3D();
        /// <summary>
        /// The canvas holds the floating name tag and is not hit-testable, so the viewport beneath
        /// still receives mouse hits.
        /// </summary>
        private readonly Canvas overlay = new Canvas { IsHitTestVisible = false };
        private readonly Border tag = new Border
        {
            Background = Charcoal, CornerRadius = new CornerRadius(6),
            Padding = new Thickness(9, 4, 9, 4), Visibility = Visibility.Collapsed
        };
        private readonly TextBlock tagText = new TextBlock { Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, FontSize = 12 };
        private Border rightCard;
        private readonly StackPanel cardPanel = new StackPanel();
        private readonly WrapPanel chips = new WrapPanel { Margin = new Thickness(4, 8, 0, 0) };
        private readonly WrapPanel toolbar = new WrapPanel
        { Margin = new Thickness(8, 8, 8, 0), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        /// <summary>
        /// Top-right box listing conflicts and view notes. Clicking it toggles flagOpen and
        /// BuildFlag redraws it folded or open.
        /// </summary>
        private readonly Border flag = new Border
        {
            Visibility = Visibility.Collapsed, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(8, 46, 8, 8), MaxWidth = 330,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Cursor = Cursors.Hand
        };
        private bool flagOpen = true;
        /// <summary>
        /// Holds the captured door silhouette. It is unstretched and anchored top-left so its
        /// pixels line up with the viewport beneath.
        /// </summary>
        private readonly Image profile = new Image
        { IsHitTestVisible = false, Stretch = Stretch.None, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        /// <summary>
        /// Debounce for the silhouette. QueueProfile restarts it on every camera or size change, so
        /// capture runs once things have been still for 90 ms.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer profileTimer =
            new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(90) };
        /// <summary>
        /// Bottom-left message shown by Notify and hidden when noticeTimer fires.
        /// </summary>
        private readonly Border notice = new Border
        {
            Visibility = Visibility.Collapsed, Background = Charcoal, CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(8), MaxWidth = 520,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom,
            IsHitTestVisible = false
        };
        private readonly System.Windows.Threading.DispatcherTimer noticeTimer =
            new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(7) };

        /// <summary>Set a part inside the open set.</summary>
        public event Action<CatalogItem, CatalogOption> PickRequested;

        /// <summary>
        /// Layout runs first because it creates rightCard, which Arrange needs. The lights are
        /// added to the viewport once; Redraw only swaps sceneVisual's content.
        /// </summary>
        public VisualizerView(HardwareCatalog catalog, double cardWidth = 340)
        {
            cat = catalog;
            Layout(cardWidth);
            viewport.Children.Add(new ModelVisual3D { Content = DoorScene.Lights() });
            viewport.Children.Add(sceneVisual);
            // Layout adds its own SizeChanged handler for Arrange. This one re-places the tag and
            // re-captures the silhouette for the new viewport size.
            SizeChanged += (s, e) => { UpdateTag(); QueueProfile(); };
            profileTimer.Tick += (s, e) => UpdateProfile();
            noticeTimer.Tick += (s, e) => { noticeTimer.Stop(); notice.Visibility = Visibility.Collapsed; };
            flag.MouseLeftButtonUp += (s, e) => { flagOpen = !flagOpen; BuildFlag(); };
            // toolbar/flag mouse-downs must not reach the viewport (drag + hover)
            toolbar.MouseDown += (s, e) => e.Handled = true;
            flag.MouseDown += (s, e) => e.Handled = true;
        }

        /// <summary>
        /// The set is compared by reference, so showing the same set object again after an edit
        /// keeps the single/pair choice and the hovered part.
        /// </summary>
        public void Show(HardwareSet s, IEnumerable<DoorData> setDoors)
        {
            if (s != set) { pairOverride = null; hovered = null; }
            set = s;
            // A null sequence becomes an empty list, so Doors() falls back to the sample door.
            doors = setDoors != null ? setDoors.ToList() : new List<DoorData>();
            picks = s != null ? Catalog.PickedNames(cat, s.Picks) : new Dictionary<string, string>();
            // A hovered key survives a new set if it is still picked or still names a catalog
            // item; otherwise the card returns to the summary.
            if (hovered != null && !picks.ContainsKey(hovered) && FindItem(hovered).Item == null) hovered = null;
            Redraw();
            ShowCard(hovered);
        }

        /// <summary>
        /// Returns early when the key is unchanged or no scene is built yet. Null clears the
        /// highlight and shows the summary card. Chips are rebuilt after hovered changes so the
        /// chip's on state follows it.
        /// </summary>
        public void Hover(string key)
        {
            if (key == hovered || scene == null) return;
            hovered = key;
            scene.SetHighlight(key);
            BuildChips();
            ShowCard(key);
            UpdateTag();
        }

        /// <summary>
        /// Text up to and including the first ": " becomes a bold green label followed by two
        /// spaces, and the rest is plain. For example "Saved: 3 items" shows "Saved:" in bold, then
        /// "3 items". A colon at position 0 is not split.
        /// </summary>
        public void Notify(string msg)
        {
            if (string.IsNullOrEmpty(msg)) return;
            var t = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = Brushes.White };
            int k = msg.IndexOf(": ", StringComparison.Ordinal);
            if (k > 0)
            {
                t.Inlines.Add(new Run(msg.Substring(0, k + 1) + "  ") { FontWeight = FontWeights.Bold, Foreground = Green });
                t.Inlines.Add(new Run(msg.Substring(k + 2)));
            }
            else t.Inlines.Add(new Run(msg));
            notice.Child = t;
            notice.Visibility = Visibility.Visible;
            // Stopping before starting restarts the 7-second countdown, so each new message gets
            // its full time.
            noticeTimer.Stop();
            noticeTimer.Start();
        }

        /// <summary>Drive the view directly.</summary>
        public void SetView(double az, double open, bool? pairDoor, string hover, double el = 24)
        {
            // Pan and zoom are left as they are; only the angles, opening and single/pair override
            // change.
            azimuth = az; elevation = el; openDeg = open; pairOverride = pairDoor;
            Redraw();
            // Clearing hovered first stops Hover from short-circuiting when the key equals the
            // previous one, so highlight, chips, card and tag are always refreshed.
            hovered = null;
            Hover(hover);
            // Captures the silhouette at once instead of waiting for the 90 ms timer.
            UpdateProfile();
        }

        /// <summary>
        /// Wrapped text block that defaults to black normal weight; top becomes the top margin.
        /// </summary>
        private static TextBlock T(string text, double size = 13, FontWeight? weight = null, Brush fg = null, double top = 0)
        {
            return new TextBlock
            {
                Text = text, FontSize = size, FontWeight = weight ?? FontWeights.Normal,
                Foreground = fg ?? Brushes.Black, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, top, 0, 0)
            };
        }

        private static Border Card(UIElement child, double pad = 14)
        {
            return new Border
            {
                Background = Brushes.White, BorderBrush = LineB, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10), Padding = new Thickness(pad), Child = child
            };
        }

        /// <summary>
        /// On chips get the tinted background. Faint chips use muted italic text for parts with no
        /// 3D model. Without a click action the chip has no hand cursor and no handler.
        /// </summary>
        private static Border Chip(string text, bool on, Action click = null, bool faint = false)
        {
            var b = new Border
            {
                Background = on ? GreenTint : Brushes.White,
                BorderBrush = on ? B("#CFE3A0") : B("#D6D6D3"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14), Padding = new Thickness(11, 4, 11, 4),
                Margin = new Thickness(0, 0, 6, 6),
                Child = new TextBlock
                {
                    Text = text, FontSize = 12, FontWeight = FontWeights.SemiBold,
                    Foreground = faint ? Muted : Charcoal, FontStyle = faint ? FontStyles.Italic : FontStyles.Normal
                }
            };
            if (click != null)
            {
                b.Cursor = Cursors.Hand;
                // Marks the release handled before running the action, so parent MouseUp handlers
                // see it as handled.
                b.MouseLeftButtonUp += (s, e) => { e.Handled = true; click(); };
            }
            return b;
        }

        /// <summary>
        /// Small bold heading above a body element, spaced by top.
        /// </summary>
        private static UIElement Section(string head, UIElement body, double top = 14)
        {
            return new StackPanel
            {
                Margin = new Thickness(0, top, 0, 0),
                Children = { T(head, 10.5, FontWeights.Bold, GreenDark), body }
            };
        }

        // ---- layout: panes side by side, stacked when squeezed ----------------

        private void Arrange(double width)
        {
            // Wide mode lays out stage, a 10-pixel gap and the card in three columns. Narrow mode
            // moves the card into row 2, under a 10-pixel gap row, at 0.85 star height. With cardW
            // 340 the switch happens below 780 pixels. The early return skips work on resizes that
            // keep the same mode.
            bool narrow = width < cardW + 440;
            if (narrow == this.narrow) return;
            this.narrow = narrow;
            ColumnDefinitions[1].Width = new GridLength(narrow ? 0 : 10);
            ColumnDefinitions[2].Width = new GridLength(narrow ? 0 : cardW);
            RowDefinitions[1].Height = new GridLength(narrow ? 10 : 0);
            RowDefinitions[2].Height = narrow ? new GridLength(0.85, GridUnitType.Star) : new GridLength(0);
            Grid.SetColumn(rightCard, narrow ? 0 : 2);
            Grid.SetRow(rightCard, narrow ? 2 : 0);
        }

        /// <summary>
        /// Null until the first Arrange, so that first call always applies a layout.
        /// </summary>
        private bool? narrow;

        /// <summary>
        /// Builds a 3-column, 3-row grid. Rows 1 and 2 start at zero height because the wide layout
        /// does not use them.
        /// </summary>
        private void Layout(double cardWidth)
        {
            cardW = cardWidth;
            ColumnDefinitions.Add(new ColumnDefinition());
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(cardWidth) });
            RowDefinitions.Add(new RowDefinition());
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(0) });
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(0) });
            SizeChanged += (s, e) => Arrange(e.NewSize.Width);

            var left = new Grid();
            left.RowDefinitions.Add(new RowDefinition());
            left.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Children stack in this order: viewport, silhouette image, tag overlay, toolbar,
            // flag, notice, then the hint.
            var stage = new Grid { Background = Brushes.White, Cursor = Cursors.SizeAll, ClipToBounds = true };
            stage.Children.Add(viewport);
            stage.Children.Add(profile);
            overlay.Children.Add(tag);
            tag.Child = tagText;
            stage.Children.Add(overlay);
            stage.Children.Add(toolbar);
            stage.Children.Add(flag);
            stage.Children.Add(notice);
            stage.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(217, 255, 255, 255)), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(6, 2, 6, 2), HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(6), IsHitTestVisible = false,
                Child = new TextBlock
                {
                    Text = "Drag to orbit  ·  middle or right drag to pan  ·  scroll to zoom", FontSize = 11,
                    Foreground = B("#8A8A87")
                }
            });

            stage.MouseDown += (s, e) =>
            {
                // Other buttons pressed during a drag are ignored, so the drag keeps its first
                // button and mode.
                if (dragFrom != null) return;
                dragButton = e.ChangedButton;
                // Right or middle button, or Shift with the left button, pans. A plain left drag
                // orbits.
                panning = e.ChangedButton != MouseButton.Left || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
                dragFrom = e.GetPosition(stage);
                // Capturing the mouse keeps moves and the release arriving even when the pointer
                // leaves the stage.
                stage.CaptureMouse();
                e.Handled = true;
            };
            stage.MouseUp += (s, e) =>
            {
                if (dragFrom == null || e.ChangedButton != dragButton) return;
                dragFrom = null;
                stage.ReleaseMouseCapture();
                QueueProfile();              // recapture the silhouette at rest
                e.Handled = true;
            };
            stage.LostMouseCapture += (s, e) =>   // a drag cut short, e.g. the window lost focus first
            {
                // ReleaseMouseCapture in MouseUp also raises this event. By then dragFrom is null,
                // so the silhouette is not queued twice.
                if (dragFrom == null) return;
                dragFrom = null;
                QueueProfile();
            };
            stage.MouseMove += OnStageMove;
            stage.MouseLeave += (s, e) => tag.Visibility = Visibility.Collapsed;
            stage.MouseWheel += (s, e) =>
            {
                double oldScale = Scale();
                // Wheel up multiplies zoom by 0.9, which moves closer; wheel down multiplies by
                // 1.1.
                zoom = Math.Max(0.15, Math.Min(2.5, zoom * (e.Delta > 0 ? 0.9 : 1.1)));
                // zoom into the cursor so the door never drifts away from it
                var p = e.GetPosition(viewport);
                var (right, up) = ScreenAxes();
                // The difference in model units per pixel, times the cursor's pixel offset from
                // the centre, keeps the model point under the cursor fixed. Example: viewport 800
                // wide, view width 100, so scale is 0.125; zooming in gives 0.1125, a difference
                // of 0.0125; with the cursor 200 px right of centre, pan moves 2.5 units right.
                // Screen Y grows downward, hence the minus.
                double dScale = oldScale - Scale();
                pan += right * (p.X - viewport.ActualWidth / 2) * dScale
                     - up * (p.Y - viewport.ActualHeight / 2) * dScale;
                UpdateCamera();
            };

            left.Children.Add(stage);
            Grid.SetRow(chips, 1);
            left.Children.Add(chips);
            // The stage-and-chips card sits in the grid's default cell, row 0 and column 0.
            Children.Add(Card(left, 8));

            rightCard = Card(new ScrollViewer { Content = cardPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, 16);
            Children.Add(rightCard);
            // An infinite width forces the wide layout, since narrow is still null. The real width
            // then arrives through SizeChanged.
            Arrange(double.PositiveInfinity);
        }

        // ---- the scene --------------------------------------------------------

        private List<DoorData> Doors()
        {
            // The sample is 84 high, and 72 wide when viewed as a pair or 36 wide otherwise. It
            // has an empty fire rating.
            if (doors.Count > 0) return doors;
            return new List<DoorData> { new DoorData { Mark = "Sample", Width = IsPair() ? 72 : 36, Height = 84, FireRating = "" } };
        }

        private bool IsPair()
        {
            if (pairOverride.HasValue) return pairOverride.Value;
            // Without an override, the view is a pair when at least half the doors are PairMinIn
            // or wider. Example: 3 wide doors of 6 gives 6 ≥ 6, a pair; 2 of 5 gives 4 < 5,
            // singles.
            if (doors.Count > 0) return doors.Count(d => d.Width >= Checks.PairMinIn) * 2 >= doors.Count; // a few singles shouldn't blur a big pair group
            return false;
        }

        private (CatalogItem Item, CatalogCategory Category) FindItem(string lower)
        {
            // Linear scan that returns the first item whose trimmed, lowercased name equals the
            // key, or two nulls when none matches.
            foreach (var (cc, item) in Catalog.AllItems(cat))
                if (item.Name.Trim().ToLowerInvariant() == lower) return (item, cc);
            return (null, null);
        }

        private string ItemName(string lower)
        {
            var (item, _) = FindItem(lower);
            // Falls back to the key itself for names not in the catalog.
            return item?.Name ?? lower;
        }

        private List<CheckResult> CurrentChecks()
        {
            // With an open set but no doors, the checks run against the sample door.
            return set != null ? Checks.Run(cat, set, Doors()) : new List<CheckResult>();
        }

        private void BuildToolbar()
        {
            toolbar.Children.Clear();
            // Cosine of azimuth ≥ 0 marks the pull side as current. The default 38° does, and 218°
            // does not, which is why the two chips jump to those angles.
            bool faceUp = Math.Cos(azimuth * Math.PI / 180) >= 0;
            toolbar.Children.Add(Chip("Pull side", faceUp, () => { azimuth = 38; UpdateCamera(); BuildToolbar(); }));
            toolbar.Children.Add(Chip("Push side", !faceUp, () => { azimuth = 218; UpdateCamera(); BuildToolbar(); }));
            toolbar.Children.Add(new Border { Width = 8 });
            bool pair = IsPair();
            toolbar.Children.Add(Chip("Single", !pair, () => SetPair(false)));
            toolbar.Children.Add(Chip("Pair", pair, () => SetPair(true)));
            toolbar.Children.Add(new Border { Width = 8 });
            var slider = new StackPanel { Orientation = Orientation.Horizontal };
            slider.Children.Add(new TextBlock { Text = "Open", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Charcoal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            // The slider is recreated on each rebuild and starts at the current openDeg.
            var openSlider = new Slider { Minimum = 0, Maximum = 90, Value = openDeg, Width = 90, VerticalAlignment = VerticalAlignment.Center };
            openSlider.ValueChanged += (s, e) => { openDeg = e.NewValue; Redraw(false); };   // keep the slider being dragged
            slider.Children.Add(openSlider);
            toolbar.Children.Add(new Border
            {
                Background = Brushes.White, BorderBrush = B("#D6D6D3"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14), Padding = new Thickness(11, 2, 8, 2), Margin = new Thickness(0, 0, 6, 6),
                Child = slider
            });
            // Resets angles, zoom and pan to the constructor defaults, then rebuilds so the side
            // chips' state matches.
            toolbar.Children.Add(Chip("Reset view", false, () => { azimuth = 38; elevation = 24; zoom = 1; pan = new Vector3D(); UpdateCamera(); BuildToolbar(); }));
        }

        private void SetPair(bool on)
        {
            pairOverride = on;
            // Switching single or pair reopens the flag.
            flagOpen = true; // pair assumptions are worth seeing
            Redraw();
            // Conflicts and reasons depend on IsPair, so the card is rebuilt too.
            ShowCard(hovered);
        }

        private void Redraw(bool withToolbar = true)
        {
            // Uses the first door with a positive width and height.
            var d = Doors().FirstOrDefault(x => x.Width > 0 && x.Height > 0);
            bool pair = IsPair();
            var cfg = new DoorConfig
            {
                Pair = pair,
                LeafWidth = d != null && doors.Count > 0 ? (d.Width >= Checks.PairMinIn ? d.Width / 2 : d.Width) : 36,
                Height = d != null && doors.Count > 0 ? d.Height : 84,
                OpenDegrees = openDeg,
                Picks = new Dictionary<string, string>(picks)
            };
            // Leaves outside 24 to 54 are drawn at 36. Example: a 120-wide pair gives a 60 leaf,
            // which becomes 36.
            if (cfg.LeafWidth < 24 || cfg.LeafWidth > 54) cfg.LeafWidth = 36;
            scene = DoorScene.Build(cfg);
            // The scene is rebuilt from scratch, so the current highlight has to be reapplied.
            scene.SetHighlight(hovered);
            sceneVisual.Content = scene.Root;
            UpdateCamera();
            BuildChips();
            if (withToolbar) BuildToolbar();
            BuildFlag();
        }

        private void UpdateCamera()
        {
            if (scene == null) return;
            // The camera aims at the scene centre plus the pan offset, spanning ViewWidth model
            // units across the viewport.
            viewport.Camera = DoorScene.Camera(scene.Center + pan, ViewWidth(), azimuth, elevation);
            UpdateTag();
            QueueProfile();
        }

        private double ViewWidth()
        {
            // Opening width plus a 44-unit margin, enlarged by a quarter, times zoom. Example: a
            // 36 opening at zoom 1 gives (36 + 44) × 1.25 = 100.
            return (scene.OpeningWidth + 44) * 1.25 * zoom;
        }

        private double Scale()
        {
            // Model units per viewport pixel. It is 0 before a scene exists or before layout, so
            // callers then move the pan by nothing.
            if (scene == null || viewport.ActualWidth < 1) return 0;
            return ViewWidth() / viewport.ActualWidth;
        }

        /// <summary>Screen right/up directions on the floor plane (always right-side up).</summary>
        private (Vector3D Right, Vector3D Up) ScreenAxes()
        {
            double az = azimuth * Math.PI / 180, el = elevation * Math.PI / 180;
            // Look direction from the two angles, negated so it points from the eye toward the
            // target.
            var look = -new Vector3D(Math.Sin(az) * Math.Cos(el), Math.Sin(el), Math.Cos(az) * Math.Cos(el));
            // Crossing with world Y keeps right horizontal, so pans never roll the view. Up is
            // then perpendicular to both right and look.
            var right = Vector3D.CrossProduct(look, new Vector3D(0, 1, 0));
            right.Normalize();
            return (right, Vector3D.CrossProduct(right, look));
        }

        private void BuildChips()
        {
            chips.Children.Clear();
            // Hard conflicts put both of their items in blocked and soft ones put theirs in odd.
            // Null partners, from single-item conflicts, are dropped.
            var foundConf = Conflicts.Find(picks, IsPair());
            var blocked = new HashSet<string>(
                foundConf.Where(c => !c.Soft).SelectMany(c => new[] { c.Item, c.Other }).Where(x => x != null));
            var odd = new HashSet<string>(
                foundConf.Where(c => c.Soft).SelectMany(c => new[] { c.Item, c.Other }).Where(x => x != null));
            if (picks.Count == 0)
                chips.Children.Add(T(set == null ? "Select a hardware set to see it on the door." : "Nothing picked in this set yet.", 12, null, Muted));
            // Chips follow catalog order. Picks whose key matches no catalog item get no chip.
            foreach (var (cc, item) in Catalog.AllItems(cat))
            {
                string key = item.Name.Trim().ToLowerInvariant();
                if (!picks.ContainsKey(key)) continue;
                // A picked part with no 3D model gets a faint chip and a card-only tooltip.
                bool drawn = scene.Parts.ContainsKey(key);
                var c = Chip(item.Name, key == hovered, () => Hover(key), !drawn);
                c.ToolTip = drawn ? "Show on the door" : "Not drawn in 3D (inside the door or the walls) - card only";
                if (blocked.Contains(key) || odd.Contains(key))
                {
                    // When an item is in both a hard and a soft conflict, the red border wins.
                    c.BorderBrush = blocked.Contains(key) ? Red : Amber;
                    c.BorderThickness = new Thickness(1.5);
                    c.ToolTip = blocked.Contains(key) ? "Can't go with other hardware on this door - hover for why" : "Odd with other hardware on this door - hover for why";
                }
                c.MouseEnter += (s, e) => Hover(key);
                chips.Children.Add(c);
            }
        }

        /// <summary>
        /// Plural(1, "pair") gives "1 pair"; Plural(2, "pair") gives "2 pairs".
        /// </summary>
        private static string Plural(int n, string word) => $"{n} {word}{(n == 1 ? "" : "s")}";

        /// <summary>Notes about the view itself: a mixed set, or pairs seen as singles. Shown only on the flag.</summary>
        private List<string> ViewNotes()
        {
            var notes = new List<string>();
            if (doors.Count == 0) return notes;
            // Counts doors at least PairMinIn wide as pairs. A mixed set gets the mixed note only;
            // the override mismatch note is checked only when all doors are one kind.
            int pairN = doors.Count(d => d.Width >= Checks.PairMinIn), singleN = doors.Count - pairN;
            if (pairN > 0 && singleN > 0)
                notes.Add("This set has " + Plural(singleN, "single") + " and " + Plural(pairN, "pair")
                    + ". Pair-only hardware (flush bolts, coordinator, astragal) only applies to the pairs; consider separate sets.");
            else if (pairOverride != null && pairOverride.Value != pairN > 0)
                notes.Add(pairOverride.Value
                    ? "Viewing as a pair, but " + (singleN == 1 ? "this set's door is a single" : "all " + singleN + " doors in this set are singles")
                        + ". The set is for singles; pair-only hardware won't apply to them."
                    : "Viewing as a single, but " + (pairN == 1 ? "this set's door is a pair" : "all " + pairN + " doors in this set are pairs")
                        + ". The set is for pairs; it still needs a way to hold the inactive leaf.");
            return notes;
        }

        private void BuildFlag()
        {
            // Any hard conflict switches the whole flag to the blocked colours; otherwise the
            // softer colours are used.
            var found = Conflicts.Find(picks, IsPair());
            var notes = ViewNotes();
            if (found.Count == 0 && notes.Count == 0) { flag.Visibility = Visibility.Collapsed; return; }
            bool blocked = found.Any(c => !c.Soft);
            flag.Background = blocked ? B("#FDECEA") : B("#FFF6E3");
            flag.BorderBrush = blocked ? B("#F3C4BE") : B("#F0D9A6");
            var panel = new StackPanel();
            var head = new TextBlock { FontSize = 12, FontWeight = FontWeights.Bold, Foreground = blocked ? B("#B42318") : B("#7A4A0B") };
            // The heading counts notes and conflicts together. A folded flag shows only this
            // heading and the arrow.
            int total = found.Count + notes.Count;
            head.Inlines.Add(new Run("⚠  " + (total == 1 ? "1 thing to check" : total + " things to check")));
            head.Inlines.Add(new Run(flagOpen ? "   ▴" : "   ▾") { Foreground = Muted });
            panel.Children.Add(head);
            if (flagOpen)
                foreach (var n in notes)
                {
                    var t = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11.5, Margin = new Thickness(0, 5, 0, 0), Foreground = B("#3A3A3A") };
                    t.Inlines.Add(new Run("Single / pair: ") { FontWeight = FontWeights.SemiBold, Foreground = B("#7A4A0B") });
                    t.Inlines.Add(new Run(n));
                    panel.Children.Add(t);
                }
            if (flagOpen)
                foreach (var c in found)
                {
                    var t = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11.5, Margin = new Thickness(0, 5, 0, 0), Foreground = B("#3A3A3A") };
                    // Labels a conflict with the item name, plus the partner's name when there is
                    // one. Only hard conflicts carry "can't go together".
                    string label = ItemName(c.Item) + (c.Other != null ? " + " + ItemName(c.Other) : "");
                    t.Inlines.Add(new Run(label + (c.Soft ? ": " : " - can't go together: ")) { FontWeight = FontWeights.SemiBold, Foreground = c.Soft ? B("#7A4A0B") : B("#B42318") });
                    t.Inlines.Add(new Run(c.Text));
                    panel.Children.Add(t);
                }
            flag.Child = panel;
            flag.ToolTip = flagOpen ? "Click to fold" : "Click to see what to check";
            flag.Visibility = Visibility.Visible;
        }

        // ---- picking / hovering ----------------------------------------------

        private void OnStageMove(object sender, MouseEventArgs e)
        {
            var stage = (FrameworkElement)sender;
            var pos = e.GetPosition(stage);
            // During a drag, the deltas are measured from the previous move, since dragFrom is
            // updated each time.
            if (dragFrom != null)
            {
                double dx = pos.X - dragFrom.Value.X, dy = pos.Y - dragFrom.Value.Y;
                if (panning)
                {
                    // move the door through space instead of turning around it
                    var (right, up) = ScreenAxes();
                    // Pan goes against the drag direction, so the door follows the cursor, scaled
                    // by units per pixel.
                    pan += (up * dy - right * dx) * Scale();
                }
                else
                {
                    // Orbiting turns 0.4° of azimuth per pixel, reversed from the drag direction,
                    // and 0.3° of elevation per pixel, kept between 4° and 70°.
                    azimuth -= dx * 0.4;
                    elevation = Math.Max(4, Math.Min(70, elevation + dy * 0.3));
                }
                dragFrom = pos;
                UpdateCamera();
                return;
            }
            if (scene == null) return;
            string hit = null;
            // Stops at the first mesh hit reported. A model missing from PartOf leaves hit null.
            VisualTreeHelper.HitTest(viewport, null, r =>
            {
                if (r is RayMeshGeometry3DHitTestResult m && m.ModelHit is GeometryModel3D g)
                { scene.PartOf.TryGetValue(g, out hit); return HitTestResultBehavior.Stop; }
                return HitTestResultBehavior.Continue;
            }, new PointHitTestParameters(e.GetPosition(viewport)));
            if (hit == "door") hit = null; // the door itself isn't a pickable part
            if (hit != null && hit != hovered) { Hover(hit); return; }
            // Moving over empty space hides the tag but keeps hovered and the card as they are.
            if (hit == null) { tag.Visibility = Visibility.Collapsed; return; }
            // Still over the same part: only re-places the tag, since the camera may have moved.
            UpdateTag();
        }

        /// <summary>Project a model-space point to canvas coords via the camera basis.</summary>
        private Point Project(Point3D p)
        {
            // The cast requires the viewport camera to be an OrthographicCamera.
            var cam = (OrthographicCamera)viewport.Camera;
            var look = cam.LookDirection;
            look.Normalize();
            var right = Vector3D.CrossProduct(look, cam.UpDirection);
            right.Normalize();
            var up = Vector3D.CrossProduct(right, look);
            // Pixels per model unit: the viewport width over the camera's view width. The Y offset
            // is subtracted because screen Y grows downward.
            double scale = viewport.ActualWidth / cam.Width;
            var d = p - (Point3D)cam.Position;
            return new Point(viewport.ActualWidth / 2 + Vector3D.DotProduct(d, right) * scale,
                             viewport.ActualHeight / 2 - Vector3D.DotProduct(d, up) * scale);
        }

        private void UpdateTag()
        {
            var b = scene?.Bounds(hovered) ?? Rect3D.Empty;
            // Hidden when nothing is hovered, when the hovered key has no bounds in the scene, or
            // before layout.
            if (hovered == null || b.IsEmpty || viewport.ActualWidth <= 0)
            { tag.Visibility = Visibility.Collapsed; return; }
            var item = FindItem(hovered).Item;
            var opt = picks.TryGetValue(hovered, out string p) ? p : "";
            var chosen = item != null ? item.Options.FirstOrDefault(o => o.Name.Trim().ToLowerInvariant() == opt) : null;
            string chosenName = chosen?.Name ?? opt;
            // Shows the item name plus the chosen option, lowercased. The raw picked string is
            // used when no option name matches.
            tagText.Text = (item?.Name ?? hovered) + (chosenName.Length > 0 ? "  ·  " + chosenName.ToLowerInvariant() : "");
            var topCentre = Project(new Point3D(b.X + b.SizeX / 2, b.Y + b.SizeY, b.Z + b.SizeZ / 2));
            tag.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Centres the tag over the projected top-middle of the part's bounds, kept 4 px inside
            // the viewport's sides. It sits 10 px above that point, but not closer than 4 px to
            // the top.
            Canvas.SetLeft(tag, Math.Max(4, Math.Min(viewport.ActualWidth - tag.DesiredSize.Width - 4, topCentre.X - tag.DesiredSize.Width / 2)));
            Canvas.SetTop(tag, Math.Max(4, topCentre.Y - tag.DesiredSize.Height - 10));
            tag.Visibility = Visibility.Visible;
        }

        /// <summary>Recapture the door silhouette after rotation settles (not while dragging).</summary>
        private void QueueProfile()
        {
            // The old silhouette is hidden at once because it no longer matches the camera. During
            // a drag the timer stays off, and the drag-end handlers queue it again.
            profile.Visibility = Visibility.Hidden;
            profileTimer.Stop();
            if (dragFrom == null) profileTimer.Start();
        }

        public void UpdateProfile()
        {
            profileTimer.Stop();
            // Skips while dragging, or when the view is attached to a presentation source but not
            // visible. A view with no source at all still renders.
            if (dragFrom != null || (!IsVisible && PresentationSource.FromVisual(this) != null)) return;
            try
            {
                // A failed capture clears the image and swallows the exception.
                profile.Source = Profile.Render(viewport, Color.FromRgb(0x33, 0x33, 0x31), 2.6);
                profile.Visibility = Visibility.Visible;
            }
            catch (Exception) { profile.Source = null; } // keep rendering even if the capture fails
        }

        // ---- the card ---------------------------------------------------------

        private void ShowCard(string key)
        {
            cardPanel.Children.Clear();
            // With no key, the card shows the set label, a usage hint, a sample-door note when the
            // set has no doors, and open issues. Issues at level "red" use the darker warning
            // colour.
            if (key == null)
            {
                cardPanel.Children.Add(T(set != null ? Storage.SetLabel(set) : "3D view", 20, FontWeights.SemiBold, Charcoal));
                cardPanel.Children.Add(new Border { Height = 2, Background = Green, Margin = new Thickness(0, 8, 0, 0) });
                cardPanel.Children.Add(T(set == null
                    ? "Select a hardware set to see it on a 3D door."
                    : "Hover any part of the door, a name under it or a row in the editor to see what it is, how it works, why it's needed here and its alternates. Click an alternate to use it in this set.",
                    12.5, null, Muted, 12));
                if (set != null && doors.Count == 0)
                    cardPanel.Children.Add(T("No doors in this set yet, so this is a sample 3'-0\" x 7'-0\" door.", 12, null, Muted, 8));
                var issues = Checks.OpenIssues(CurrentChecks());
                if (issues.Count > 0)
                {
                    var list = new StackPanel();
                    foreach (var r in issues)
                        list.Children.Add(T("• " + r.Text, 12.5, null, r.Level == "red" ? B("#B42318") : B("#7A4A0B"), 4));
                    cardPanel.Children.Add(Section("CHECKS ON THIS SET", list));
                }
                return;
            }
            var (item, category) = FindItem(key);
            // An unknown key still gets a card, titled with the key and showing no category chip
            // or options.
            string itemName = item?.Name ?? key;
            string picked = picks.TryGetValue(key, out string p) ? p : null;
            cardPanel.Children.Add(T(itemName, 22, FontWeights.SemiBold, Charcoal));
            var sub = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            string chosen = item?.Options.FirstOrDefault(o => o.Name.Trim().ToLowerInvariant() == picked)?.Name;
            sub.Children.Add(Chip(chosen ?? "Not in this set", chosen != null));
            if (category != null) sub.Children.Add(Chip(category.Name.ToUpperInvariant(), false));
            cardPanel.Children.Add(sub);
            cardPanel.Children.Add(new Border { Height = 2, Background = Green, Margin = new Thickness(0, 4, 0, 0) });

            var conf = Conflicts.For(key, picks, IsPair());
            // This part's conflicts come first. Hard ones with a partner are prefixed with the
            // partner's name, whichever of Item or Other is not this key. Explain's reasons
            // follow.
            var why = conf.Select(c => new Reason
            {
                Kind = c.Soft ? "odd" : "issue",
                Text = (c.Other != null && !c.Soft ? "Can't go with " + ItemName(c.Item == key ? c.Other : c.Item) + ". " : "") + c.Text
            }).Concat(Explain.Reasons(key, picks, Doors(), CurrentChecks()));

            foreach (var r in why)
            {
                bool warn = r.Kind == "issue";
                bool hot = r.Kind == "required" || r.Kind == "odd";
                var card = new Border
                {
                    Background = warn ? B("#FDECEA") : hot ? B("#FFF6E3") : GreenTint,
                    BorderBrush = warn ? B("#F3C4BE") : hot ? B("#F0D9A6") : B("#CFE3A0"),
                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 10, 0, 0)
                };
                var notice = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12.5 };
                // The kind picks the prefix and colours: "issue" gives Check, "odd" gives Worth a
                // look, and "required" gives Required or Needed depending on whether the item is
                // picked. Any other kind reads "Usually needed".
                string prefix = warn ? "Check: " : r.Kind == "odd" ? "Worth a look: " : r.Kind == "required" ? (picked != null ? "Required in this set. " : "Needed here. ") : "Usually needed. ";
                notice.Inlines.Add(new Run(prefix) { FontWeight = FontWeights.Bold, Foreground = warn ? B("#B42318") : hot ? B("#7A4A0B") : B("#3E5410") });
                notice.Inlines.Add(new Run(r.Text));
                card.Child = notice;
                cardPanel.Children.Add(card);
            }

            string info;
            Dictionary<string, (string Info, string Example)> optionMeta;
            // Unknown items get empty info and no option metadata.
            if (item == null) { info = ""; optionMeta = new Dictionary<string, (string Info, string Example)>(); }
            else
            {
                var extra = HwInfo.ItemInfo(item);
                info = extra.info;
                optionMeta = extra.opts;
            }
            if (!string.IsNullOrEmpty(info))
                cardPanel.Children.Add(Section("WHAT IT IS", T(info, 12.5, null, top: 3)));
            string desc = Explain.HowItWorks(key);
            if (desc.Length > 0)
                cardPanel.Children.Add(Section("HOW IT WORKS", T(desc, 12.5, null, top: 3)));

            // Parts drawn in the scene get a close-up. A picked part without a model gets a note
            // that depends on whether a hard conflict involves it. An unpicked part without a
            // model gets neither.
            if (scene.Parts.ContainsKey(key))
                cardPanel.Children.Add(Section("WHAT IT LOOKS LIKE", CloseUp(key)));
            else if (picked != null)
                cardPanel.Children.Add(Section("WHAT IT LOOKS LIKE",
                    T(conf.Any(c => !c.Soft) ? "Not drawn until the conflict above is fixed." : "Hidden inside the door, frame or wall, so it isn't drawn.",
                        12, null, Muted, 3)));

            if (item != null && item.Options.Count > 0)
            {
                var options = new StackPanel { Margin = new Thickness(0, 2, 0, 0) };
                // With no real doors this uses the sample door.
                bool doorRated = Doors().Any(Checks.IsRated);
                foreach (var opt in item.Options)
                {
                    string onk = opt.Name.Trim().ToLowerInvariant();
                    bool chosenOpt = onk == picked;
                    // A missing entry leaves meta as a pair of nulls, which the IsNullOrEmpty
                    // checks below skip.
                    optionMeta.TryGetValue(onk, out var meta);
                    var row = new Border
                    {
                        Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(-6, 2, 0, 0),
                        CornerRadius = new CornerRadius(6), Background = Brushes.Transparent
                    };
                    var line = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
                    line.Inlines.Add(new Run((chosenOpt ? "✔ " : "▸ ") + opt.Name)
                    { FontWeight = FontWeights.Bold, Foreground = chosenOpt ? B("#5E7F12") : Charcoal });
                    // Flags hold-open or holder options, exactly "dummy trim", and manual flush
                    // options, unless the name mentions magnetic or fire alarm. Example: "magnetic
                    // holder" is not flagged; "wall holder" is.
                    bool unrated = !onk.Contains("magnetic") && !onk.Contains("fire alarm")
                                   && (onk.Contains("hold-open") || onk.Contains("holder")
                                       || onk == "dummy trim" || onk.Contains("manual flush"));
                    if (doorRated && unrated)
                        line.Inlines.Add(new Run("  not for rated doors")
                        { Foreground = B("#B42318"), FontWeight = FontWeights.SemiBold });
                    // Lists picks that choosing this option would displace; the current choice
                    // displaces nothing.
                    var repl = chosenOpt ? new List<(string, string)>()
                        : Conflicts.WouldRemove(picks, key, onk);
                    if (repl.Count > 0)
                        line.Inlines.Add(new Run("  replaces " + string.Join(", ", repl.Select(d => ItemName(d.Item1))))
                            { Foreground = B("#9A5B00"), FontWeight = FontWeights.SemiBold });
                    if (!string.IsNullOrEmpty(meta.Info))
                        line.Inlines.Add(new Run(" - " + meta.Info) { Foreground = B("#3A3A3A") });
                    if (!string.IsNullOrEmpty(meta.Example))
                        line.Inlines.Add(new Run("  e.g. " + meta.Example) { Foreground = Muted, FontStyle = FontStyles.Italic });
                    row.Child = line;
                    // A row is clickable only when it is not the current choice, a set is open,
                    // and PickRequested has a handler.
                    if (!chosenOpt && set != null && PickRequested != null)
                    {
                        row.Cursor = Cursors.Hand;
                        row.MouseEnter += (s, e) => row.Background = B("#F6F6F4");
                        row.MouseLeave += (s, e) => row.Background = Brushes.Transparent;
                        row.ToolTip = "Click to use this in the set";
                        row.MouseLeftButtonUp += (s, e) => PickRequested?.Invoke(item, opt);
                    }
                    options.Children.Add(row);
                }
                // The heading reads as alternates when the item is already picked, and as options
                // to add otherwise.
                cardPanel.Children.Add(Section(picked != null ? "ALTERNATES  (click to use)" : "OPTIONS  (click to add)", options));
            }
        }

        /// <summary>Render just this part with the door for scale.</summary>
        private UIElement CloseUp(string key)
        {
            // Builds a separate scene from the current config, so highlighting it leaves the main
            // scene untouched. The camera aims at the centre of the part's bounds, spanning 1.6
            // times its largest side plus 10, kept between 18 and 90. Example: a part 8 tall gives
            // 22.8.
            var sceneOne = DoorScene.Build(scene.Config);
            sceneOne.SetHighlight(key);
            var b = sceneOne.Bounds(key);
            var target = new Point3D(b.X + b.SizeX / 2, b.Y + b.SizeY / 2, b.Z + b.SizeZ / 2);
            double width = Math.Max(18, Math.Min(90, Math.Max(b.SizeX, Math.Max(b.SizeY, b.SizeZ)) * 1.6 + 10));
            double az = azimuth;
            // Turns the camera 180° when the part sits on the side of the door away from the main
            // view. A positive cosine of azimuth is what the toolbar calls the pull side.
            if ((target.Z < -0.3 && Math.Cos(az * Math.PI / 180) > 0) || (target.Z > 0.3 && Math.Cos(az * Math.PI / 180) < 0)) az += 180;
            // Elevation is at least 18°, so the close-up looks down at the part even when the main
            // view is lower.
            var small = new Viewport3D { Camera = DoorScene.Camera(target, width, az, Math.Max(elevation, 18)) };
            small.Children.Add(new ModelVisual3D { Content = DoorScene.Lights() });
            small.Children.Add(new ModelVisual3D { Content = sceneOne.Root });
            return new Border
            {
                Height = 170, Margin = new Thickness(0, 6, 0, 0), CornerRadius = new CornerRadius(8),
                ClipToBounds = true, Background = B("#FAFAF9"), BorderBrush = LineB, BorderThickness = new Thickness(1),
                Child = small
            };
        }
    }
}
