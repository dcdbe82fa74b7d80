// Stand-in for the Anthropic Messages API (the AI service can't be had here): an HTTP server on
// 127.0.0.1 that answers POST /v1/messages in the API's shape. Its reply is computed from the request
// valmeVo sends (project_notes, catalog, groups): one set per group, picking for each catalog item the
// option whose name appears in the group's name or comments. Point valmeVo at it with
// ANTHROPIC_BASE_URL=http://127.0.0.1:PORT and any ANTHROPIC_API_KEY.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MessagesApi
{
    public sealed class MessagesServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public MessagesServer(int port)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(Serve);
        }

        public void Dispose() => listener.Close();

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            using (new MessagesServer(port))
            {
                Console.WriteLine("Messages API stand-in on http://127.0.0.1:" + port + "/v1/messages (Ctrl+C stops it)");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); }
                catch (Exception) { return; }                     // closed
                try { Answer(ctx); }
                catch (Exception ex) { Send(ctx, 500, Error("api_error", ex.Message)); }
            }
        }

        private static void Answer(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            // The real Messages API also requires an anthropic-version header and max_tokens, and
            // takes system as optional; this stub checks neither header nor max_tokens and rejects
            // a request without system.
            if (req.HttpMethod != "POST" || req.Url.AbsolutePath != "/v1/messages")
            { Send(ctx, 404, Error("not_found_error", "Not found: " + req.HttpMethod + " " + req.Url.AbsolutePath)); return; }
            if (string.IsNullOrEmpty(req.Headers["x-api-key"]))
            { Send(ctx, 401, Error("authentication_error", "x-api-key header is required")); return; }
            string text;
            using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) text = r.ReadToEnd();
            JObject body;
            try { body = JObject.Parse(text); }
            catch (JsonException) { Send(ctx, 400, Error("invalid_request_error", "The body is not JSON.")); return; }
            if (string.IsNullOrEmpty((string)body["model"]) || string.IsNullOrEmpty((string)body["system"]) || !(body["messages"] is JArray msgs) || msgs.Count == 0)
            { Send(ctx, 400, Error("invalid_request_error", "model, system and messages are required.")); return; }
            // Unlike the real API, no model runs here. The last message's content must be a string
            // holding JSON, so non-JSON text or content given as an array of blocks ends in the
            // 500 reply from Serve.
            var reply = Reply(JObject.Parse((string)msgs.Last()["content"]));
            // The real response also carries stop_sequence and a usage object with token counts;
            // this one leaves both out.
            Send(ctx, 200, new JObject
            {
                ["id"] = "msg_" + Guid.NewGuid().ToString("N"),
                ["type"] = "message",
                ["role"] = "assistant",
                ["model"] = body["model"],
                ["content"] = new JArray { new JObject { ["type"] = "text", ["text"] = reply.ToString(Formatting.None) } },
                ["stop_reason"] = "end_turn",
            });
        }

        /// <summary>The sets the system prompt asks for, worked out from the user message.</summary>
        private static JObject Reply(JObject user)
        {
            var items = (user["catalog"] as JArray ?? new JArray()).SelectMany(c => c["items"] as JArray ?? new JArray()).ToList();
            var sets = new JArray();
            foreach (var g in (user["groups"] as JArray ?? new JArray()).OfType<JObject>())
            {
                string name = (string)g["group_name"] ?? "";
                string words = (name + " " + string.Join(" ", (g["comments"] as JArray ?? new JArray()).Select(c => (string)c))).ToLowerInvariant();
                var picks = new JArray();
                foreach (var it in items)
                {
                    var opt = (it["options"] as JArray ?? new JArray())
                        .Where(o => words.Contains(((string)o["option"] ?? "").Trim().ToLowerInvariant()) && ((string)o["option"] ?? "").Trim().Length > 0)
                        .OrderByDescending(o => ((string)o["option"]).Length).FirstOrDefault();
                    if (opt != null) picks.Add(new JObject { ["item_id"] = it["item_id"], ["option_id"] = opt["option_id"] });
                }
                int count = (int?)g["door_count"] ?? 0;
                sets.Add(new JObject
                {
                    ["group_id"] = g["group_id"],
                    ["description"] = name + ": " + count + " door" + (count == 1 ? "" : "s"),
                    ["picks"] = picks,
                    ["other_items"] = new JArray(),
                    ["notes"] = new JArray("Drafted by the local stand-in for the Messages API, not by Claude: review every pick."),
                });
            }
            return new JObject { ["sets"] = sets };
        }

        private static JObject Error(string type, string message) =>
            new JObject { ["type"] = "error", ["error"] = new JObject { ["type"] = type, ["message"] = message } };

        private static void Send(HttpListenerContext ctx, int status, JObject body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }
}
