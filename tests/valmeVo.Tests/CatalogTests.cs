/*
 * Checks how the catalog file in Storage.Dir is loaded and kept. On first run the defaults are
 * written. An older file gets the missing default items and options added once, and user deletions
 * survive later loads. The tests also cover Ensure's find-or-add lookup and CleanPicks' filtering
 * of dangling picks.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VALMEVO.Core;
using Xunit;

namespace VALMEVO.Tests
{
    public class CatalogTests : Saves
    {
        [Fact]
        public void Load_StocksAnOlderCatalogOnceAndADeletedOptionStaysDeleted()
        {
            Directory.CreateDirectory(Dir);
            // The older file has two Secure items, each with no options, and a category named
            // "Mine". That is enough to show both that missing defaults are added and where they
            // are placed.
            File.WriteAllText(Path.Combine(Dir, "catalog.json"),
                "{\"categories\":[{\"name\":\"Secure\",\"items\":[{\"id\":\"a\",\"name\":\"Electrified locking\",\"options\":[]}," +
                "{\"id\":\"b\",\"name\":\"Push / pull\",\"options\":[]}]},{\"name\":\"Mine\",\"items\":[]}]}");

            var cat = Catalog.Load();

            // After loading, the category names equal Catalog.Categories in name and order,
            // whatever categories the file listed.
            Assert.Equal(Catalog.Categories, cat.Categories.Select(c => c.Name));
            // The missing default "Access control" is placed between the two existing items
            // instead of being appended.
            Assert.Equal(new[] { "Electrified locking", "Access control", "Push / pull" }, cat.Categories[1].Items.Select(i => i.Name));
            Assert.Equal(new[] { "Card reader", "Card reader with keypad", "Keypad" }, cat.Categories[1].Items[1].Options.Select(o => o.Name));
            Assert.Equal("Electromagnetic lock (maglock)", cat.Categories[1].Items[0].Options.Single().Name);
            Assert.Equal(new[] { "Coordinator", "Closer" }, cat.Categories[2].Items.Select(i => i.Name));  // missing items go at the category's end
            Assert.Equal("Concealed coordinator", cat.Categories[2].Items[0].Options.Single().Name);

            // Removing the third option and saving must stick. Defaults are stocked only once, so
            // the next Load does not bring "Keypad" back.
            cat.Categories[1].Items[1].Options.RemoveAt(2);
            Catalog.Save(cat);
            Assert.Equal(2, Catalog.Load().Categories[1].Items[1].Options.Count);
        }

        [Fact]
        public void Load_OnFirstRunSavesTheDefaults()
        {
            var cat = Catalog.Load();

            Assert.True(File.Exists(Path.Combine(Dir, "catalog.json")));
            Assert.Equal(new[] { "Hinges", "Power transfer" }, cat.Categories[0].Items.Select(i => i.Name));
            // Loading twice gives the same item ids in the same order, so ids saved in picks keep
            // pointing at the same items.
            Assert.Equal(Catalog.AllItems(cat).Select(x => x.item.Id), Catalog.AllItems(Catalog.Load()).Select(x => x.item.Id));
        }

        [Fact]
        public void Ensure_FindsOrAddsTheItemAndOption()
        {
            var cat = Catalog.Load();
            bool changed = false;

            // Names match case-insensitively: "HINGES" and the lower-case option find the existing
            // entries, so changed stays false.
            var (hinges, heavy) = Catalog.Ensure(cat, "Hang", "HINGES", "butt hinges, heavy weight", ref changed);
            Assert.False(changed);
            Assert.Equal(Pick.Of(cat, "Hinges", "Butt hinges, heavy weight"), (Catalog.FindItem(cat, hinges).item, heavy));

            // The unknown category "Nowhere" still puts the new item under Hang, and adding an
            // item and an option sets changed to true.
            var (item, opt) = Catalog.Ensure(cat, "Nowhere", "Lead lining", "1/16\"", ref changed);
            Assert.True(changed);
            Assert.Equal("Hang", Catalog.FindItem(cat, item).category.Name);
            Assert.Equal("1/16\"", Catalog.OptionName(Catalog.FindItem(cat, item).item, opt));
        }

        [Fact]
        public void CleanPicks_DropsPicksThatPointNowhere()
        {
            var cat = Catalog.Load();
            var (it, o) = Pick.Of(cat, "Closer", "Floor closer");
            // There are three picks: a valid one, one whose item id "gone" does not exist, and a
            // real item whose option "gone" does not exist. Only the first survives.
            var picks = new Dictionary<string, string> { [it.Id] = o, ["gone"] = o, [Pick.Of(cat, "Hinges", "Spring hinges").item.Id] = "gone" };

            Assert.Equal(new Dictionary<string, string> { [it.Id] = o }, Catalog.CleanPicks(cat, picks));
        }
    }
}
