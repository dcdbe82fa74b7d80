/*
 * Drives the AI suggestion path against a local MessagesServer on a free loopback port. Each
 * hardware set and its doors are described as a group with an id. The groups and the catalog go to
 * Ai.Suggest, and each entry in the reply is matched back to its set by group_id to fill that
 * set's picks and text. The key and base-URL environment variables are changed per test and put
 * back in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using MessagesApi;
using Newtonsoft.Json.Linq;
using VALMEVO.Core;
using Xunit;

namespace VALMEVO.Tests
{
    /// <summary>Suggest with AI, as on_suggest joins Ai, against the Messages API stand-in.</summary>
    public class AiTests : Saves
    {
        /// <summary>
        /// Read once when the test object is built, before any test changes them, so Dispose can
        /// restore both variables, including to null when they were unset.
        /// </summary>
        private readonly string oldKey = Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY");
        private readonly string oldUrl = Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL");

        public override void Dispose()
        {
            Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", oldKey);
            Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", oldUrl);
            base.Dispose();
        }

        /// <summary>
        /// Binding to port 0 makes the OS assign an unused port. The port number is read from the
        /// bound endpoint, and the listener is stopped so MessagesServer can bind that port next.
        /// </summary>
        internal static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void Suggest_FillsEachSetWithCatalogPicks()
        {
            var cat = Catalog.Load();
            var sets = new[]
            {
                new HardwareSet { Name = "Storeroom" },
                new HardwareSet { Name = "Stair" },
            };
            var doors = new[]
            {
                new List<DoorData> { Pick.Door("1"), Pick.Door("2") },
                new List<DoorData> { new DoorData { Mark = "3", Width = 36, Height = 84, Comments = "Closer-holder (fire alarm release) and kick plate" } },
            };
            int port = FreePort();
            // ANTHROPIC_BASE_URL sends Ai.Suggest's request to the server started on the next line
            // instead of the public endpoint.
            Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", "test-key");
            Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", "http://127.0.0.1:" + port);
            using (new MessagesServer(port))
            {
                var byId = new Dictionary<string, HardwareSet>();
                var groups = new List<JObject>();
                // Group ids are positional: G1 is sets[0] and G2 is sets[1]. byId lets each reply
                // entry find its set again by the group_id it carries.
                for (int i = 0; i < sets.Length; i++)
                {
                    byId["G" + (i + 1)] = sets[i];
                    groups.Add(Ai.Describe("G" + (i + 1), sets[i].Name, doors[i]));
                }
                var data = Ai.Suggest(groups, "School", Ai.CatalogForAi(cat));
                // Only JObject entries of the reply's "sets" array are used; OfType skips anything
                // else in that array.
                foreach (JObject entry in ((JArray)data["sets"]).OfType<JObject>())
                {
                    var s = byId[(string)entry["group_id"]];
                    // CleanPicks drops picks whose item id or option id is not in the catalog, so
                    // only real catalog entries reach the set.
                    s.Picks = Catalog.CleanPicks(cat, Ai.Picks(entry));
                    s.Text = Ai.FormatSet(entry);
                }
            }

            // Picks are compared as sorted "item:option" names in lower case, so the order of the
            // reply does not matter.
            Assert.Equal(new[] { "lock / latch function:storeroom" }, Names(cat, sets[0]));
            Assert.Equal(new[] { "closer:closer-holder (fire alarm release)", "protective plates:kick plate" }, Names(cat, sets[1]));
            // FormatSet opens the text with the set name and its door count, followed by a VERIFY
            // list, using CRLF line ends.
            Assert.StartsWith("Storeroom: 2 doors\r\n\r\nVERIFY:\r\n- ", sets[0].Text);
        }

        private static IEnumerable<string> Names(HardwareCatalog cat, HardwareSet s) =>
            Catalog.PickedNames(cat, s.Picks).Select(kv => kv.Key + ":" + kv.Value).OrderBy(x => x);

        [Fact]
        public void Suggest_WithoutAKey_ThrowsBeforeAnyRequest()
        {
            // The base URL points at a port where nothing listens. The expected
            // InvalidOperationException naming the key therefore shows that the key check comes
            // before any network call.
            Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", null);
            Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", "http://127.0.0.1:" + FreePort());

            var ex = Assert.Throws<InvalidOperationException>(() => Ai.Suggest(new JObject[0], "", new JArray()));
            Assert.StartsWith("ANTHROPIC_API_KEY", ex.Message);
        }
    }
}
