/*
 * Builds the whole Word body in memory and creates the file only after it, one page per (set,
 * doors) pair in list order. Each page has a page break before every pair but the first, a 16 pt
 * bold set label and a bordered door table. Then come the set's free text, the catalog lines for
 * its picks under HARDWARE and its operation text under OPERATION. A section with no non-blank
 * lines is dropped along with its heading, and an empty list gives a document with an empty body.
 */
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace VALMEVO.Core
{
    /// <summary>The door hardware schedule as a Word file: one page per hardware set, with its doors,
    /// notes, hardware and operation.</summary>
    public static class ExportDocx
    {
        public static void Write(string path, HardwareCatalog cat, IList<(HardwareSet, IList<DoorData>)> pairs)
        {
            var body = new Body();
            bool first = true;
            foreach (var (s, doors) in pairs)
            {
                if (!first) body.Append(new Paragraph(new Run(new Break { Type = BreakValues.Page })));
                first = false;
                // 32 half-points is 16 pt; the section headings use 24, which is 12 pt.
                body.Append(Para(Storage.SetLabel(s), true, 32));
                body.Append(DoorTable(doors));
                Section(body, null, Lines(s.Text));
                Section(body, "HARDWARE", Catalog.ContentsLines(cat, s.Picks));
                Section(body, "OPERATION", Lines(s.Operation));
            }
            using (var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document))
                doc.AddMainDocumentPart().Document = new Document(body);
        }

        /// <summary>
        /// Null gives an empty list; blank lines are dropped and only the text's two ends are
        /// trimmed, so "a\r\n\r\n  b" gives "a" and "  b" with its indent kept.
        /// </summary>
        private static List<string> Lines(string text) =>
            (text ?? "").Trim().Replace("\r\n", "\n").Split('\n').Where(l => l.Trim().Length > 0).ToList();

        // A heading and its lines; a category heading of the hardware (no indent) is bold.
        private static void Section(Body body, string heading, List<string> lines)
        {
            if (lines.Count == 0) return;
            if (heading != null) body.Append(Para(heading, true, 24));
            foreach (string l in lines) body.Append(Para(l, heading == "HARDWARE" && !l.StartsWith(" ")));
        }

        private static Paragraph Para(string text, bool bold = false, int halfPoints = 0)
        {
            var props = new RunProperties();
            if (bold) props.Append(new Bold());
            if (halfPoints > 0) props.Append(new FontSize { Val = halfPoints.ToString() });
            // Preserve keeps the leading spaces that Word would otherwise drop, so indented lines
            // stay indented; halfPoints of 0 leaves the default font size.
            return new Paragraph(new Run(props, new Text(text ?? "") { Space = SpaceProcessingModeValues.Preserve }));
        }

        private static Table DoorTable(IList<DoorData> doors)
        {
            // Width 5000 in pct units is in fiftieths of a percent, so the table spans the full
            // text width; border size 4 is in eighths of a point, a half-point line.
            var table = new Table(new TableProperties(
                new TableWidth { Width = "5000", Type = TableWidthUnitValues.Pct },
                new TableBorders(
                    new TopBorder { Val = BorderValues.Single, Size = 4 }, new BottomBorder { Val = BorderValues.Single, Size = 4 },
                    new LeftBorder { Val = BorderValues.Single, Size = 4 }, new RightBorder { Val = BorderValues.Single, Size = 4 },
                    new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4 },
                    new InsideVerticalBorder { Val = BorderValues.Single, Size = 4 })));
            table.Append(Row(true, "Mark", "Type", "Size", "Rating", "Rooms"));
            foreach (var d in doors)
                table.Append(Row(false, d.Mark, d.TypeName, Units.SizeText(d), Checks.RatingLabel(d),
                    (string.IsNullOrEmpty(d.FromRoom) ? "-" : d.FromRoom) + " > " + (string.IsNullOrEmpty(d.ToRoom) ? "-" : d.ToRoom)));
            return table;
        }

        private static TableRow Row(bool header, params string[] cells) =>
            new TableRow(cells.Select(c => new TableCell(Para(c, header))));
    }
}
