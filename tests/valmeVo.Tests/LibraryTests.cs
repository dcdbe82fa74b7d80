using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using VALMEVO.Core;
using Xunit;

namespace VALMEVO.Tests
{
    public class LibraryTests : Saves
    {
        private string File(string name, string text)
        {
            string path = Path.Combine(Dir, "firm", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// The smallest valid file: the current format tag and sets that have only a name.
        /// </summary>
        private static string Sets(params string[] names) =>
            new JObject { ["format"] = Library.Format, ["sets"] = new JArray(names.Select(n => new JObject { ["name"] = n })) }.ToString();

        [Fact]
        public void Read_RefusesAnotherFormatAndSkipsIncompleteEntries()
        {
            // A file with any other format tag throws rather than being read.
            Assert.Throws<InvalidDataException>(() => Library.Read(File("other.drvtsets", "{\"format\":\"something-else\",\"sets\":[]}")));

            // The blank-named set is skipped. A pick with only two parts and a pick with an empty
            // item name are dropped, leaving one pick.
            var sets = Library.Read(File("mine.drvtsets", "{\"format\":\"valmevo-sets\",\"sets\":[{\"name\":\" \"}," +
                "{\"name\":\"Office\",\"number\":\"04\",\"picks\":[[\"Secure\",\"Lock / latch function\",\"Office / Entry\"],[\"Hang\",\"Hinges\"],[\"Hang\",\"\",\"x\"]]}]}"));

            var office = sets.Single();
            // Label is "number - name".
            Assert.Equal("04 - Office", office.Label);
            Assert.Equal("Lock / latch function", office.Picks.Single()[1]);
        }

        [Fact]
        public void FirmSets_ReadsEveryFileOnceEachNameAndListsTheUnreadable()
        {
            File("a.drvtsets", Sets("Office", "Stair"));
            File("b.drvtsets", Sets("OFFICE", "Privacy"));
            File("c.drvtsets", "not json");
            // Only files with the library extension are read, so this one is ignored.
            File("notes.txt", Sets("Ignored"));
            string folder = Path.Combine(Dir, "firm");

            var (sets, errors) = Library.FirmSets(folder);

            // Names are deduplicated regardless of case, and the first file read wins ("Office",
            // not "OFFICE").
            Assert.Equal(new[] { "Office", "Stair", "Privacy" }, sets.Select(s => s.Name));
            // An unreadable file is reported by its file name and does not stop the others.
            Assert.StartsWith("c.drvtsets: ", errors.Single());
            // A path to a single file reads just that file.
            Assert.Equal(2, Library.FirmSets(Path.Combine(folder, "a.drvtsets")).sets.Count);
            // A missing folder yields no files rather than throwing.
            Assert.Empty(Library.FirmFiles(Path.Combine(folder, "missing")));
        }

        [Fact]
        public void SeedLibrary_AddsOnlyTheMissingStarterSets()
        {
            var cat = Catalog.Load();
            var lib = Storage.LoadLibrary();
            // An entry can be a plain string, which LibEntry returns as the text.
            lib["valmeVo - Passage"] = "My own passage set";
            Storage.SaveLibrary(lib);

            // Existing entries are kept, and only the missing starter sets are added and saved.
            lib = Defaults.SeedLibrary(cat);

            Assert.Equal("My own passage set", Storage.LibEntry(lib, "valmeVo - Passage").Item2);
            Assert.All(Defaults.Names(), n => Assert.NotNull(Storage.LoadLibrary()[n]));
            var (picks, text) = Storage.LibEntry(lib, "valmeVo - Office");
            Assert.Equal("office / entry", Catalog.PickedNames(cat, picks)["lock / latch function"]);
            Assert.Equal("wall stop", Catalog.PickedNames(cat, picks)["stop / holder"]);
            // Starter text uses CRLF line breaks.
            Assert.StartsWith("Private office, lockable from inside, key outside.\r\n\r\nNOTES:\r\n- ", text);
        }
    }
}
