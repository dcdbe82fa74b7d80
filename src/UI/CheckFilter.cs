using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace VALMEVO.UI;

// A category dropdown whose items are checkboxes: the button reads "Group: 3 of 5  ▾" and
// toggles a popup holding one check per value. Shared by the level and set filters, so both
// read and behave alike. All on means no filtering; all off shows nothing.
internal class CheckFilter
{
    private readonly string label;
    private readonly ToggleButton toggle;
    private readonly Panel panel;
    private readonly Action onChange;
    private bool bulk;

    /// <summary>
    /// Keyed by value text and kept across Build, so a rebuilt list keeps earlier unchecks and a
    /// new value starts checked.
    /// </summary>
    private HashSet<string> hidden = new HashSet<string>();

    public CheckFilter(string label, ToggleButton toggle, Panel panel, Action onChange)
    {
        this.label = label;
        this.toggle = toggle;
        this.panel = panel;
        this.onChange = onChange;
    }

    private IEnumerable<CheckBox> Boxes => panel.Children.OfType<CheckBox>();

    public void Build(IEnumerable<string> names)
    {
        panel.Children.Clear();
        foreach (var name in names)
        {
            var box = new CheckBox { Content = name, Margin = new Thickness(0, 2, 0, 2), IsChecked = !hidden.Contains(name) };
            box.Checked += Toggled;
            box.Unchecked += Toggled;
            panel.Children.Add(box);
        }

        UpdateLabel();
    }

    /// <summary>
    /// A value never listed counts as shown.
    /// </summary>
    public bool Shows(string value) => !hidden.Contains(value);

    public void SetAll(bool on)
    {
        // Suppresses the per-box handler so onChange fires once after the whole sweep, not once
        // per box.
        bulk = true;
        try
        {
            foreach (var box in Boxes)
                box.IsChecked = on;
        }
        finally { bulk = false; }
        Toggled(null, null);
    }

    private void Toggled(object sender, RoutedEventArgs e)
    {
        if (bulk) return;
        // Rebuilt from the boxes each time rather than updated by the one that changed.
        hidden = new HashSet<string>(Boxes.Where(cb => !cb.IsChecked.GetValueOrDefault()).Select(cb => (string)cb.Content));
        UpdateLabel();
        onChange();
    }

    private void UpdateLabel()
    {
        var all = Boxes.ToList();
        var on = all.Where(cb => cb.IsChecked.GetValueOrDefault()).Select(cb => (string)cb.Content).ToList();
        // Three of five on reads "3 of 5". One on shows that value's name. None reads "0 of 5",
        // and an empty list reads "All".
        string state = on.Count == all.Count ? "All" : on.Count == 1 ? on[0] : $"{on.Count} of {all.Count}";
        toggle.Content = $"{label}: {state}  ▾";
        toggle.IsChecked = on.Count != all.Count;    // accent the button until every value is on
    }
}
