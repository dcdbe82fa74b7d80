/*
 * Writes a Word schedule with ExportDocx.Write for two sets and reads it back with the Open XML
 * SDK. It splits the body at page breaks into one plain-text string per page, so each set's
 * heading, door rows, hardware by category and operation can be checked on its own page.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using VALMEVO.Core;
using Xunit;

namespace VALMEVO.Tests
{
    public class ExportDocxTests : Saves
    {
        [Fact]
        public void Write_PutsEachSetOnItsOwnPage()
        {
            var cat = Catalog.Load();
            // Pick.Set numbers a set "01", so the office set keeps that number while the stair set
            // is renumbered "02".
            var office = Pick.Set(cat, "Hinges", "Butt hinges, standard weight", "Lock / latch function", "Office / Entry");
            office.Name = "Office";
            office.Text = "Keyed to the owner's system.";
            office.Operation = "Free egress at all times.";
            var stair = Pick.Set(cat, "Exit device", "Rim", "Closer", "Surface, parallel arm");
            stair.Name = "Stair";
            stair.Number = "02";
            stair.Operation = Operation.Suggest(cat, stair.Picks);
            // Each set goes with its own doors. Pick.Door leaves TypeName and the rooms empty,
            // which shows in the stair rows below.
            var pairs = new List<(HardwareSet, IList<DoorData>)>
            {
                (office, new List<DoorData> { new DoorData { Mark = "101", TypeName = "Single : 36x84", Width = 36, Height = 84, FromRoom = "Office" } }),
                (stair, new List<DoorData> { Pick.Door("S1", 36, "90 MIN"), Pick.Door("S2", 72, "90 MIN") }),
            };
            string path = Path.Combine(Dir, "schedule.docx");
            Directory.CreateDirectory(Dir);

            ExportDocx.Write(path, cat, pairs);

            List<string> pages;
            using (var doc = WordprocessingDocument.Open(path, false))
                pages = Pages(doc.MainDocumentPart.Document.Body);
            Assert.Equal(2, pages.Count);
            Assert.StartsWith("01 - Office\n", pages[0]);
            // A width of 36 and height of 84 in print as 3'-0" x 7'-0". An empty rating prints
            // "non-rated", and a missing room prints "-".
            Assert.Contains("101|Single : 36x84|3'-0\" x 7'-0\"|non-rated|Office > -", pages[0]);
            Assert.Contains("Keyed to the owner's system.\n", pages[0]);
            // Hardware is grouped under upper-case category headings, each pick indented as "Item:
            // Option".
            Assert.Contains("HANG\n  Hinges: Butt hinges, standard weight\nSECURE\n  Lock / latch function: Office / Entry\n", pages[0]);
            Assert.Contains("OPERATION\nFree egress at all times.", pages[0]);
            Assert.StartsWith("02 - Stair\n", pages[1]);
            // S2 has an empty type cell, and 72 in prints as 6'-0".
            Assert.Contains("S2||6'-0\" x 7'-0\"|90 MIN|- > -", pages[1]);
            Assert.Contains("  Exit device: Rim\n", pages[1]);
            Assert.Contains("Free egress at all times by exit device.", pages[1]);
            // The office door's mark must not leak onto the stair page.
            Assert.DoesNotContain("101", pages[1]);
        }

        // The text of each page: a line a paragraph, a table row's cells joined by '|'.
        private static List<string> Pages(Body body)
        {
            // Begins with one empty page so the text before the first break has a page to go on.
            var pages = new List<string> { "" };
            foreach (var el in body.Elements())
            {
                // An element containing a page break only opens the next page. Its own text is
                // dropped, so a break paragraph adds to neither page.
                if (el.Descendants<Break>().Any(b => b.Type != null && b.Type.Value == BreakValues.Page)) { pages.Add(""); continue; }
                if (el is Table t)
                    foreach (var row in t.Elements<TableRow>())
                        pages[pages.Count - 1] += string.Join("|", row.Elements<TableCell>().Select(c => c.InnerText)) + "\n";
                else if (el is Paragraph)
                    pages[pages.Count - 1] += el.InnerText + "\n";
            }
            return pages;
        }
    }
}
