/*
 * Turns door groups and the hardware catalog into JSON, sends them to a language-model messages
 * endpoint and reads suggested hardware sets from the reply. Describe builds one summary object
 * per group, and CatalogForAi builds the catalog tree; the caller passes both into Suggest.
 * Suggest needs an API key in the environment and returns one parsed JSON object. Picks and
 * FormatSet then each take one suggestion entry from that result, turning it into an
 * item-to-option map or display text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VALMEVO.Core
{
    /// <summary>
    /// Suggests the contents of hardware sets from a description of their doors, the hardware
    /// catalog and the project notes.
    ///
    /// The model must answer with JSON only so the response can be read by machine.
    /// </summary>
    public static class Ai
    {
        /// <summary>A short description of one group.</summary>
        public static JObject Describe(string groupId, string name, IList<DoorData> doors)
        {
            // door_count counts every door, but the lists are capped: the first 40 marks in input
            // order, and up to 6 types and 12 connections or comments. Those capped lists are
            // sorted ordinally before Take, so the entries kept are the first in sort order, not
            // in input order. An empty fire rating or room becomes "none", so a door from "101"
            // with no ToRoom gives "101 > none".
            return new JObject
            {
                ["group_id"] = groupId,
                ["group_name"] = name,
                ["door_count"] = doors.Count,
                ["door_marks"] = new JArray(doors.Take(40).Select(d => d.Mark)),
                ["types"] = new JArray(doors.Select(d => d.TypeName).Distinct().OrderBy(x => x,
                                System.StringComparer.Ordinal).Take(6)),
                ["fire_rating"] = new JArray(doors.Select(d => string.IsNullOrEmpty(d.FireRating)
                                ? "none" : d.FireRating).Distinct().OrderBy(x => x, System.StringComparer.Ordinal)),
                ["sizes"] = new JArray(doors.Select(Units.SizeText).Distinct()
                                .OrderBy(x => x, System.StringComparer.Ordinal)),
                ["room_connections"] = new JArray(doors.Select(d =>
                                (string.IsNullOrEmpty(d.FromRoom) ? "none" : d.FromRoom) + " > " +
                                (string.IsNullOrEmpty(d.ToRoom) ? "none" : d.ToRoom)).Distinct()
                                .OrderBy(x => x, System.StringComparer.Ordinal).Take(12)),
                ["comments"] = new JArray(doors.Where(d => !string.IsNullOrEmpty(d.Comments))
                                .Select(d => d.Comments).Distinct().OrderBy(x => x, System.StringComparer.Ordinal).Take(12)),
            };
        }

        /// <summary>The catalog, categories in document order, items with their ids.</summary>
        public static JArray CatalogForAi(HardwareCatalog cat)
        {
            // item_id and option_id are kept beside the names so the model can answer by id, and
            // Picks later reads those ids back.
            return new JArray(cat.Categories.Select(c => new JObject
            {
                ["category"] = c.Name,
                ["items"] = new JArray(c.Items.Select(it => new JObject
                {
                    ["item_id"] = it.Id,
                    ["item"] = it.Name,
                    ["options"] = new JArray(it.Options.Select(o => new JObject
                    {
                        ["option_id"] = o.Id,
                        ["option"] = o.Name,
                    })),
                })),
            }));
        }

        /// <summary>Returns { group_id, description, picks[], other_items[], notes[] }.</summary>
        public static JObject Suggest(IEnumerable<JObject> groups, string projectNotes, JArray catalogItems)
        {
            // The key is read on every call, so a missing or empty variable fails before any
            // request is built.
            string key = Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY");
            if (string.IsNullOrEmpty(key))
                throw new InvalidOperationException(
                    "ANTHROPIC_API_KEY environment variable not set. Set it, then restart Revit.");

            // OR-ing adds TLS 1.2 to the protocols already enabled without removing any; the
            // setting is process-wide.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // The user message content is one compact JSON string holding notes, catalog and
            // groups. Null notes become "" and a null catalog becomes an empty array. max_tokens
            // bounds the reply length, which the stop_reason check below depends on.
            var body = new JObject
            {
                ["model"] = AiData.Model,
                ["max_tokens"] = 4096,
                ["system"] = AiData.SystemPrompt,
                ["messages"] = new JArray
                {
                    new JObject { ["role"] = "user", ["content"] = new JObject
                    {
                        ["project_notes"] = projectNotes ?? "",
                        ["catalog"] = catalogItems ?? new JArray(),
                        ["groups"] = new JArray(groups),
                    }.ToString(Formatting.None) },
                },
            };

            string raw;
            using (var wc = new WebClient { Encoding = Encoding.UTF8 })
            {
                wc.Headers.Add("x-api-key", key);
                wc.Headers.Add("anthropic-version", "2023-06-01");
                wc.Headers.Add("content-type", "application/json");
                try
                {
                    raw = wc.UploadString(AiData.ApiUrl, "POST", body.ToString(Formatting.None));
                }
                catch (WebException ex)
                {
                    // The server's error body is appended to the message when it can be read; any
                    // failure while reading it is ignored, so the original message still surfaces.
                    string info = ex.Message;
                    try { using (var sr = new StreamReader(ex.Response.GetResponseStream())) info += " | " + sr.ReadToEnd(); }
                    catch (Exception) { }
                    throw new InvalidOperationException(info);
                }
            }

            // A max_tokens stop means the reply hit the 4096 limit and any JSON in it would be
            // incomplete.
            var msg = JObject.Parse(raw);
            if ((string)msg["stop_reason"] == "max_tokens")
                throw new InvalidOperationException("Response was cut off. Select fewer groups at once.");

            // All text blocks are joined and other block types are skipped. A missing content
            // array gives empty text, which then fails the brace check.
            string text = string.Concat(((msg["content"] as JArray) ?? new JArray())
                .Where(b => (string)b["type"] == "text").Select(b => (string)b["text"]));
            // Taking everything from the first '{' to the last '}' drops prose or fences around
            // the object: "Here:\n{...}\nDone" yields just "{...}".
            int start = text.IndexOf('{'), end = text.LastIndexOf('}');
            if (start < 0 || end < 0)
                throw new InvalidOperationException("AI did not return JSON:\r\n" + text.Substring(0, Math.Min(500, text.Length)));
            return JObject.Parse(text.Substring(start, end - start + 1));
        }

        /// <summary>Map of item_id -> option_id from one suggestion entry; incomplete picks are skipped.</summary>
        public static Dictionary<string, string> Picks(JObject s)
        {
            var dict = new Dictionary<string, string>();
            // A missing picks array gives an empty map, and non-object entries are ignored. For a
            // repeated item_id, the later pick overwrites the earlier one.
            foreach (var p in (s["picks"] as JArray ?? new JArray()).OfType<JObject>())
            {
                string item = (string)p["item_id"], option = (string)p["option_id"];
                if (!string.IsNullOrEmpty(item) && !string.IsNullOrEmpty(option)) dict[item] = option;
            }
            return dict;
        }

        /// <summary>A readable rendering of one set: description, other items, verification notes.</summary>
        public static string FormatSet(JObject s)
        {
            // Each section is added only when present and non-empty, with a blank line before its
            // heading. A description plus one note gives "desc\r\n\r\nVERIFY:\r\n- note".
            var lines = new List<string>();
            if (!string.IsNullOrEmpty((string)s["description"])) lines.Add((string)s["description"]);
            var other = s["other_items"] as JArray;
            if (other != null && other.Count > 0)
            {
                lines.Add("");
                lines.Add("OTHER ITEMS:");
                lines.AddRange(other.Select(x => "- " + (string)x));
            }
            var notes = s["notes"] as JArray;
            if (notes != null && notes.Count > 0)
            {
                lines.Add("");
                lines.Add("VERIFY:");
                lines.AddRange(notes.Select(x => "- " + (string)x));
            }
            return string.Join("\r\n", lines);
        }
    }
}
