/*
 * Tests pure helpers: the feet-inch formatter, the mark comparer and rating-based explanations.
 */
using System.Collections.Generic;
using System.Linq;
using VALMEVO.Core;
using VALMEVO.Visualizer;
using Xunit;

namespace VALMEVO.Tests
{
    public class UnitsTests
    {
        [Fact]
        public void FtIn_RoundsToAnEighthAndReducesTheFraction()
        {
            // Inches round to the nearest eighth. 35.99 carries up to 3'-0", 4/8 reduces to 1/2,
            // and 0 prints '?'.
            Assert.Equal(new[] { "?", "3'-6\"", "1'-6 1/2\"", "0'-11 7/8\"", "3'-0\"", "0'-0 1/4\"" },
                new[] { 0, 42, 18.5, 11.875, 35.99, 0.25 }.Select(Units.FtIn));
        }

        [Fact]
        public void NaturalComparer_NumbersByValueBlanksLast()
        {
            var marks = new List<string> { "", "S10", "10", "h-1000", "S2", "2", "H-101", "007", "A" };
            // Digit runs compare by value, so 2 < 007 < 10 and S2 < S10. Letters ignore case,
            // which puts H-101 before h-1000, and the blank goes last.
            marks.Sort(NaturalComparer.Instance);

            Assert.Equal(new[] { "2", "007", "10", "A", "H-101", "h-1000", "S2", "S10", "" }, marks);
        }

        [Fact]
        public void ExplainReasons_DependOnTheDoorsRating()
        {
            var rated = new List<DoorData> { Pick.Door("1", rating: "60 MIN"), Pick.Door("2", rating: "60 MIN") };
            var plain = new List<DoorData> { Pick.Door("3") };
            var holder = new Dictionary<string, string> { ["stop / holder"] = "overhead stop / holder" };

            // Rated doors make an exit device 'required' and a holder an 'issue'. Plain doors make
            // the exit device only 'often' needed.
            Assert.Equal("2 doors are rated 60 MIN: rated doors must positively latch, so fire pressure can't push them open.",
                Explain.Reasons("Exit device", null, rated, null).Single(r => r.Kind == "required").Text);
            Assert.Equal("often", Explain.Reasons("exit device", null, plain, null).Single().Kind);
            Assert.Equal("issue", Explain.Reasons("stop / holder", holder, rated, null).Single().Kind);
            Assert.Empty(Explain.Reasons("stop / holder", holder, plain, null));
        }
    }
}
