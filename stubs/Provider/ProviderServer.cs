// Stand-in for the conversation services (the nine providers of src/ConversationApi.cs): a small local
// HTTP server that answers in the OpenAI Responses, Gemini, Claude and chat-completions shapes, computing
// each answer from the JSON schema and the last user message of the request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StubProvider
{
    /// <summary>One request as received: path, headers and body.</summary>
    public sealed class ProviderRequest
    {
        public string Path;
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Body;
    }

    public sealed class ProviderServer
    {
        private const string SchemaMarker = "Return only one JSON object matching this schema: ";
        private readonly HttpListener listener = new HttpListener();
        private readonly string key;
        private Thread thread;

        /// <summary>Every request received, in order (lock it while reading from another thread).</summary>
        public readonly List<ProviderRequest> Requests = new List<ProviderRequest>();
        /// <summary>Whether each request and answer is printed to standard output.</summary>
        public bool Print = true;
        public int Port { get; }

        /// <param name="key">When not null or empty, requests carrying another key get 401.</param>
        public ProviderServer(int port, string key)
        {
            Port = port;
            this.key = key;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            listener.Start();
            thread = new Thread(Loop) { IsBackground = true, Name = "Provider" };
            thread.Start();
        }

        public void Stop()
        {
            listener.Close();
            thread?.Join(2000);
        }

        private void Loop()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch { return; }
                try { Handle(context); }
                catch (Exception e) { Log("provider: " + e.Message); }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var record = new ProviderRequest { Path = context.Request.Url.AbsolutePath };
            foreach (string name in context.Request.Headers.AllKeys) record.Headers[name] = context.Request.Headers[name];
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) record.Body = reader.ReadToEnd();
            lock (Requests) Requests.Add(record);

            string path = record.Path;
            // The key is looked for only in these three headers, Authorization first. A key sent
            // as a key query parameter, which the real Gemini service accepts, counts as no key at
            // all here.
            string keyHeader = record.Headers.ContainsKey("Authorization") ? "Authorization"
                : record.Headers.ContainsKey("x-api-key") ? "x-api-key"
                : record.Headers.ContainsKey("x-goog-api-key") ? "x-goog-api-key" : "none";
            string sentKey = keyHeader == "none" ? "" : record.Headers[keyHeader];
            if (keyHeader == "Authorization" && sentKey.StartsWith("Bearer ")) sentKey = sentKey.Substring(7);

            JObject body;
            try { body = JObject.Parse(record.Body); }
            catch { body = new JObject(); }

            string shape = path.EndsWith("/responses") ? "responses"
                : path.EndsWith(":generateContent") && path.Contains("/models/") ? "gemini"
                : path.EndsWith("/messages") ? "claude"
                : path.EndsWith("/chat/completions") ? "chat" : null;
            string model = shape == "gemini"
                ? Uri.UnescapeDataString(path.Substring(path.LastIndexOf("/models/") + 8).Replace(":generateContent", ""))
                : body["model"]?.ToString() ?? "";

            // Instructions, schema and messages, as each shape carries them.
            string instructions = "";
            JToken schema = null;
            var messages = new List<KeyValuePair<string, string>>();
            if (shape == "responses")
            {
                instructions = body["instructions"]?.ToString() ?? "";
                schema = body["text"]?["format"]?["schema"];
                foreach (JToken m in body["input"] as JArray ?? new JArray()) messages.Add(Pair(m["role"], m["content"]));
            }
            else if (shape == "gemini")
            {
                instructions = Text(body["system_instruction"]?["parts"]);
                schema = body["generationConfig"]?["responseFormat"]?["text"]?["schema"];
                foreach (JToken m in body["contents"] as JArray ?? new JArray()) messages.Add(Pair(m["role"], m["parts"]));
            }
            else if (shape != null)
            {
                instructions = body["system"]?.ToString() ?? "";
                foreach (JToken m in body["messages"] as JArray ?? new JArray())
                {
                    if (m["role"]?.ToString() == "system") instructions += Text(m["content"]);
                    else messages.Add(Pair(m["role"], m["content"]));
                }
            }
            int marker = instructions.IndexOf(SchemaMarker, StringComparison.Ordinal);
            if (schema == null && marker >= 0)
            {
                try { schema = JToken.Parse(instructions.Substring(marker + SchemaMarker.Length)); }
                catch { schema = null; }
            }
            string lastUser = messages.LastOrDefault(m => m.Key == "user").Value ?? "";

            var log = new StringBuilder();
            log.AppendLine("POST " + path + "  model=" + model + "  key header=" + keyHeader);
            log.AppendLine("  instructions: " + instructions);
            foreach (var m in messages) log.AppendLine("  " + m.Key + ": " + m.Value);

            if (shape == null)
            {
                Finish(context, log, 404, new JObject { ["error"] = new JObject { ["message"] = "Unknown path: " + path } });
                return;
            }
            // With no key configured, every request passes, even one that sends no key, whereas
            // the real services refuse a request without a valid key. A configured key is compared
            // exactly, and a mismatch gets 401 with the sent key echoed back.
            if (!string.IsNullOrEmpty(key) && sentKey != key)
            {
                Finish(context, log, 401, new JObject { ["error"] = new JObject { ["message"] = "Incorrect API key: " + sentKey } });
                return;
            }
            if (schema == null)
            {
                Finish(context, log, 400, new JObject { ["error"] = new JObject { ["message"] = "The request carries no JSON schema." } });
                return;
            }

            string answer = Fill(schema, lastUser).ToString(Formatting.None);
            // Each reply holds only the fields built below; the real services also return an id
            // and token usage figures, which clients of this stub never receive.
            JObject reply;
            if (shape == "responses")
            {
                reply = new JObject
                {
                    ["object"] = "response",
                    ["model"] = model,
                    ["status"] = "completed",
                    ["output"] = new JArray(new JObject
                    {
                        ["type"] = "message",
                        ["role"] = "assistant",
                        ["content"] = new JArray(new JObject { ["type"] = "output_text", ["text"] = answer })
                    })
                };
            }
            else if (shape == "gemini")
            {
                reply = new JObject
                {
                    ["candidates"] = new JArray(new JObject
                    {
                        ["content"] = new JObject { ["role"] = "model", ["parts"] = new JArray(new JObject { ["text"] = answer }) },
                        ["finishReason"] = "STOP"
                    })
                };
            }
            else if (shape == "claude")
            {
                reply = new JObject
                {
                    ["type"] = "message",
                    ["role"] = "assistant",
                    ["model"] = model,
                    ["content"] = new JArray(new JObject { ["type"] = "text", ["text"] = answer }),
                    ["stop_reason"] = "end_turn"
                };
            }
            else
            {
                reply = new JObject
                {
                    ["object"] = "chat.completion",
                    ["model"] = model,
                    ["choices"] = new JArray(new JObject
                    {
                        ["index"] = 0,
                        ["message"] = new JObject { ["role"] = "assistant", ["content"] = answer },
                        ["finish_reason"] = "stop"
                    })
                };
            }
            log.AppendLine("  answer: " + answer);
            Finish(context, log, 200, reply);
        }

        /// <summary>Fills a JSON schema with values taken from the last user message.</summary>
        public static JToken Fill(JToken schema, string lastUser)
        {
            // Where a real model would choose, an enum here takes the first word of the lowercased
            // last user message that equals one of its values, ignoring case. Failing that, it
            // takes the first of none, same, stay or neutral that the list holds, and failing
            // that, its first value. For example, values [go, stay] with the message "Please go
            // now" give go, while "hello" gives stay.
            JArray values = schema["enum"] as JArray;
            if (values != null && values.Count > 0)
            {
                var words = Regex.Matches(lastUser.ToLowerInvariant(), @"[\p{L}\p{N}_]+").Cast<Match>().Select(m => m.Value);
                foreach (string word in words)
                {
                    JToken named = values.FirstOrDefault(v => v.ToString().ToLowerInvariant() == word);
                    if (named != null) return named.DeepClone();
                }
                foreach (string plain in new[] { "none", "same", "stay", "neutral" })
                {
                    JToken found = values.FirstOrDefault(v => v.ToString() == plain);
                    if (found != null) return found.DeepClone();
                }
                return values[0].DeepClone();
            }
            JToken typeToken = schema["type"];
            string type = typeToken is JArray types
                ? types.Select(t => t.ToString()).FirstOrDefault(t => t != "null") ?? "null"
                : typeToken?.ToString() ?? (schema["properties"] != null ? "object" : "string");
            switch (type)
            {
                // Objects are filled property by property, except that reply always echoes the
                // message after "You said: ", and memory_note takes the trimmed text after the
                // first "remember ", or is empty when there is none; a real model writes both
                // freely.
                case "object":
                    var result = new JObject();
                    foreach (JProperty property in (schema["properties"] as JObject ?? new JObject()).Properties())
                    {
                        if (property.Name == "reply") result["reply"] = "You said: " + lastUser;
                        else if (property.Name == "memory_note") result["memory_note"] = Remembered(lastUser);
                        else result[property.Name] = Fill(property.Value, lastUser);
                    }
                    // end_conversation is then overwritten: it is true only when a filled action
                    // exists and is not none, so it follows the action rather than its own schema.
                    if (result["end_conversation"] != null)
                    {
                        string action = result["action"]?.ToString();
                        result["end_conversation"] = action != null && action != "none";
                    }
                    return result;
                // An array always gets exactly one element filled from items. Scalars get fixed
                // values: false, 0, 0.0, null, and "text" for strings or unknown types.
                case "array":
                    return schema["items"] != null ? new JArray(Fill(schema["items"], lastUser)) : new JArray();
                case "boolean": return false;
                case "integer": return 0;
                case "number": return 0.0;
                case "null": return JValue.CreateNull();
                default: return "text";
            }
        }

        private static string Remembered(string message)
        {
            int at = message.IndexOf("remember ", StringComparison.OrdinalIgnoreCase);
            return at < 0 ? "" : message.Substring(at + "remember ".Length).Trim();
        }

        private static KeyValuePair<string, string> Pair(JToken role, JToken content)
        {
            return new KeyValuePair<string, string>(role?.ToString() ?? "", Text(content));
        }

        /// <summary>A string, or the joined "text" of an array of parts.</summary>
        private static string Text(JToken content)
        {
            if (content == null) return "";
            if (content.Type != JTokenType.Array) return content.ToString();
            return string.Concat(content.Select(part => part.Type == JTokenType.String ? part.ToString() : part["text"]?.ToString() ?? ""));
        }

        private void Finish(HttpListenerContext context, StringBuilder log, int status, JObject reply)
        {
            log.Append("  -> " + status);
            Log(log.ToString());
            byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.OutputStream.Close();
        }

        private void Log(string text)
        {
            if (!Print) return;
            Console.WriteLine(text);
            Console.Out.Flush();
        }
    }
}
