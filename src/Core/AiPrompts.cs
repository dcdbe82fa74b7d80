/*
 * Holds the fixed inputs for AI hardware suggestions: the model name, the endpoint address and the
 * system prompt. The prompt sets the contract with whatever sends the request. It describes the
 * JSON the model receives: project notes, the DHI-ordered catalog with ids, and each hardware
 * set's doors. It also fixes the exact JSON the model must return, with picks given as catalog
 * item_id and option_id pairs, one entry per group_id.
 */
namespace VALMEVO.Core
{
    /// <summary>
    /// The constants are compiled into their callers; ApiUrl is the only member worked out at run
    /// time.
    /// </summary>
    static class AiData
    {
        // The model behind "Suggest with AI".
        public const string Model = "claude-sonnet-5-5";
        // The Messages API; ANTHROPIC_BASE_URL, when set, points it at another server.
        public static string ApiUrl
        {
            get
            {
                // Read on every access rather than cached.
                string baseUrl = System.Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL");
                // An empty variable counts as unset, so the default endpoint is used. Trailing
                // slashes are trimmed before the path is added, so a base given with or without a
                // final slash gets exactly one slash before v1/messages.
                return string.IsNullOrEmpty(baseUrl) ? "https://api.anthropic.com/v1/messages" : baseUrl.TrimEnd('/') + "/v1/messages";
            }
        }

        // System prompt (kept in one place).
        public const string SystemPrompt =
@"You are an architectural door hardware specialist helping an architect draft the contents of door hardware sets for a door schedule.

You receive JSON: optional project_notes, the architect's hardware catalog (categories in the DHI sequence Hang - Secure - Control - Protect, each with items and their options, all with ids), plus a list of hardware sets the architect created (group_id, group_name = the hardware set's name, door_count, door_marks, types, fire_rating, sizes (width x height in feet-inches), room_connections as ""from > to""; ""none"" means no room, usually exterior; comments = the doors' Comments field, often custom hardware requirements that the set should satisfy). Treat group_name as a hint about the architect's intent (for example ""Stair Doors""). Do not rename sets.

Return ONLY JSON, no prose, no markdown fences, in exactly this shape:
{""sets"":[{""group_id"":""G1"",""description"":""short summary"",""picks"":[{""item_id"":""..."",""option_id"":""...""}],""other_items"":[""3 ea - hardware the catalog lacks, generic spec""],""notes"":[""assumption to verify""]}]}

Rules:
- One entry per group_id.
- picks: choose from the catalog only, using its exact item_id and option_id; at most one option per item; leave out items the doors do not need.
- Work through the catalog in order: Hang, then Secure, then Control, then Protect. Consider hinges/pivots, lock or exit device function, flush bolts and astragal for pairs, closer, stop/holder, protective plates, seals/gasketing, door bottom and threshold, silencers.
- Hardware the doors need that has no fitting catalog option goes in other_items, with quantity per door. Put hinge quantities there too when relevant (for example ""4 ea - hinges, doors over 7'-6\"""").
- Generic descriptions only. Never invent manufacturer names or part numbers.
- Choose the lock function from the set name and room names and say why in notes.
- For rated doors, use fire-door-appropriate items and flag NFPA 80 constraints (listed hardware, self-closing, positive latching, no unrated hold-opens).
- If doors inside one set have conflicting needs (rated vs non-rated, exterior vs interior, very different sizes), say so in notes.
- Put every code or function assumption (egress, accessibility, fire) in notes so a human can verify it. If information is insufficient, say so in notes instead of guessing.
";
    }
}
