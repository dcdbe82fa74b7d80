/*
 * Tests the static licence entry points: key parsing, the registration prompts when the server
 * can't be reached, the check of a saved key, and the expiry count and label. The fields capture
 * License.Server and License.Today at construction, and Dispose puts them back so later tests
 * don't inherit a changed server or clock.
 */
using System;
using System.IO;
using VALMEVO.Core;
using Xunit;

namespace VALMEVO.Tests
{
    /// <summary>The licence, behind its check: no key is made here, so no test gets past it.</summary>
    public class LicenseTests : Saves
    {
        private readonly string server = License.Server;
        private readonly Func<DateTime> today = License.Today;

        public override void Dispose()
        {
            License.Server = server;
            License.Today = today;
            base.Dispose();
        }

        [Fact]
        public void Parse_RefusesWhatIsNotAKeyAndAKeyWhoseSignatureFails()
        {
            // A text without the prefix gets the exact 'not a key' message. The next two have the
            // prefix, even with surrounding whitespace, so they fail later and only the start of
            // that message is pinned.
            Assert.Equal("That isn't a valmeVo license key.", Assert.Throws<FormatException>(() => License.Parse("ABC.def.ghi")).Message);
            Assert.StartsWith("That license key isn't valid.", Assert.Throws<FormatException>(() => License.Parse("VALMEVO1.eyJpZCI6IjEifQ.c2ln")).Message);
            Assert.StartsWith("That license key isn't valid.", Assert.Throws<FormatException>(() => License.Parse(" VALMEVO1.e30\n.!!")).Message);
        }

        [Fact]
        public void Register_WithTheServerUnreachable_AsksAgainSayingItIsOffline()
        {
            License.Server = "http://127.0.0.1:" + AiTests.FreePort() + "/";
            var ui = new LicenseUi();
            // Answers are taken in order. The email without '@' brings back the name-and-email
            // prompt, the full form meets the unreachable server, and HaveKey moves on to the
            // paste prompt, which is left unanswered.
            ui.Answers.Enqueue(new Registration { Name = "Ann", Email = "ann-at-firm" });
            ui.Answers.Enqueue(new Registration { Name = "Ann", Email = "ann@firm.com", Firm = "Firm" });
            ui.Answers.Enqueue(new Registration { HaveKey = true });

            Assert.Equal((null, false), License.Register("Welcome", ui, "ann", "2024"));
            Assert.Equal(new[] { "Welcome", "Enter your name and your email address.", License.MsgOffline, "Paste the license key you were sent." }, ui.Asked);
        }

        [Fact]
        public void Check_ASavedKeyThatIsNoKeyAsksToRegisterAgain()
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(Path.Combine(Dir, "license.json"), "{\"key\":\"VALMEVO1.e30.c2ln\"}");
            var ui = new LicenseUi();

            Assert.Null(License.Check(ui, "ann", "2024"));
            Assert.Equal("Your saved license isn't valid. Register again below.", ui.Asked[0]);
        }

        [Fact]
        public void DaysLeftAndLabel_CountToTheExpiryDate()
        {
            // With today pinned to Jan 10, Jan 11 counts as 1 and Jan 10 as 0, labelled 'last
            // day'. An unparsable date gives -1 and is printed as it stands.
            License.Today = () => new DateTime(2026, 1, 10);
            var lic = new LicenseInfo { Name = "Ann", Firm = "Firm", Expires = "2026-01-11" };

            Assert.Equal("Licensed to Ann, Firm  ·  1 day left (until Jan 11)", License.Label(lic));
            lic.Expires = "2026-01-10";
            Assert.Equal(0, License.DaysLeft(lic));
            Assert.EndsWith("last day (until Jan 10)", License.Label(lic));
            lic.Expires = "someday";
            Assert.Equal(-1, License.DaysLeft(lic));
            Assert.EndsWith("-1 days left (until someday)", License.Label(lic));
        }
    }
}
