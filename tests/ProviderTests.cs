/*
 * Runs the plug-in's chat over real HTTP against two local listeners. Requests meant for the
 * fixed-address providers are sent, through the WEB_REQUEST_REDIRECT variable, to the shared keyed
 * ProviderServer. The compatible-endpoint provider is pointed at the Canned listener, which
 * returns whatever status and body the test chose. Each test picks a provider and key, opens a
 * talk, types a message and then checks the window's title and text or the captured request. Both
 * listeners are static, so they outlive single tests and their request lists keep growing; reads
 * of Requests take its lock because the server thread appends to it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using StubHost;
using StubProvider;
using UnityEngine;
using Xunit;

namespace FollowerTalk.Tests
{
    public class ProviderTests : HostTest, IDisposable
    {
        /// <summary>
        /// The keyed server is started with this key, so requests carrying any other key are
        /// answered as unauthorized.
        /// </summary>
        private const string Key = "sk-test-key";
        /// <summary>
        /// Some wire formats carry the schema inside prompt text; the JSON that follows this exact
        /// phrase is the schema.
        /// </summary>
        private const string Marker = "Return only one JSON object matching this schema: ";
        /// <summary>
        /// Built once for the whole class; every test that calls Redirect reaches this same
        /// instance and adds to its Requests.
        /// </summary>
        private static readonly ProviderServer Keyed = StartServer(Key);
        /// <summary>
        /// Shared by all tests; Answer resets both its reply and its hit count before each use.
        /// </summary>
        private static readonly Canned Fixed = new Canned();

        /// <summary>
        /// schemaAt is a JSON path into the request body; it points either to a schema object or to
        /// a string that embeds the schema after Marker.
        /// </summary>
        [Theory]
        [InlineData(FollowerTalk.Plugin.OpenAi, "/v1/responses", "Authorization", "Bearer " + Key, "gpt-5.6-luna", "text.format.schema")]
        [InlineData(FollowerTalk.Plugin.Gemini, "/v1beta/models/gemini-3.8-flash:generateContent", "x-goog-api-key", Key, "", "generationConfig.responseFormat.text.schema")]
        [InlineData(FollowerTalk.Plugin.Claude, "/v1/messages", "x-api-key", Key, "claude-sonnet-5-5", "system")]
        [InlineData(FollowerTalk.Plugin.DeepSeek, "/chat/completions", "Authorization", "Bearer " + Key, "deepseek-flash", "messages[0].content")]
        public void EachWireFormatCarriesItsKeyModelAndSchemaAndItsAnswerIsShown(string provider, string path, string header, string value, string model, string schemaAt)
        {
            Redirect();
            UseProvider(provider, Key);
            OpenTalk(Follower("Mirel"));
            Send("Hello");

            Assert.Equal("Mirel", Convo.Title);
            Assert.Equal("You said: Hello", Convo.ShownText);
            ProviderRequest request;
            // Only the newest request belongs to this test, since earlier tests left theirs in the
            // shared list.
            lock (Keyed.Requests) request = Keyed.Requests[Keyed.Requests.Count - 1];
            Assert.Equal(path, request.Path);
            Assert.Equal(value, request.Headers[header]);
            // This provider must also receive a fixed version header next to its key.
            if (provider == FollowerTalk.Plugin.Claude) Assert.Equal("2023-06-01", request.Headers["anthropic-version"]);
            JObject body = JObject.Parse(request.Body);
            // An empty model skips the body check; for that row the model is part of the request
            // path instead.
            if (model.Length > 0) Assert.Equal(model, (string)body["model"]);
            JToken schema = body.SelectToken(schemaAt);
            // For a string token, the text after the end of Marker is parsed. For "...schema:
            // {\"required\":[...]}", parsing starts at "{".
            if (schema.Type == JTokenType.String)
            {
                string text = (string)schema;
                schema = JToken.Parse(text.Substring(text.IndexOf(Marker, StringComparison.Ordinal) + Marker.Length));
            }
            // The required field names must match exactly, order included.
            Assert.Equal(new[] { "reply", "action", "request", "end_conversation", "faith_effect", "grievance_effect", "leave_intent", "emotion", "memory_note" },
                schema["required"].ToObject<string[]>());
            Assert.Contains("pet", schema["properties"]["action"]["enum"].ToObject<string[]>());
        }

        [Fact]
        public void AWrongKeyGivesTheApiErrorWithTheKeyRedacted()
        {
            Redirect();
            // The wrong key makes the keyed server refuse; the shown error must carry status 401
            // and must not show the key.
            UseProvider(FollowerTalk.Plugin.Claude, "sk-wrong-999");
            OpenTalk(Follower("Mirel"));
            Send("Hello");

            // The title "Connection" marks an error line, not a follower reply.
            Assert.Equal("Connection", Convo.Title);
            Assert.Equal(Ui("api.error") + "401). Incorrect API key: [redacted]", Convo.ShownText);
        }

        [Fact]
        public void AProviderThatNeedsAKeyAsksForOneAndSendsNothingWithoutIt()
        {
            Redirect();
            // The provider is set without Keys.Save, so no key is stored for it.
            Plugin.Provider.Value = FollowerTalk.Plugin.Claude;
            int before;
            // The count is taken before the talk; an unchanged count afterwards proves nothing was
            // sent.
            lock (Keyed.Requests) before = Keyed.Requests.Count;
            OpenTalk(Follower("Mirel"));
            Send("Hello");

            Assert.Equal("Connection", Convo.Title);
            Assert.Equal(Ui("key.required"), Convo.ShownText);
            lock (Keyed.Requests) Assert.Equal(before, Keyed.Requests.Count);
        }

        /// <summary>
        /// Status 503 is retried once, giving two hits; status 400 is not retried, giving one.
        /// </summary>
        [Theory]
        [InlineData(503, 2)]
        [InlineData(400, 1)]
        public void OnlyAPassingFailureIsTriedOnceMore(int status, int tries)
        {
            // The error message in the body ends up after the status in the shown text.
            Fixed.Answer(status, "{\"error\":{\"message\":\"refused\"}}");
            UseCanned();
            OpenTalk(Follower("Mirel"));
            Send("Hello");

            Assert.Equal(Ui("api.error") + status + "). refused", Convo.ShownText);
            Assert.Equal(tries, Fixed.Hits);
        }

        [Theory]
        [InlineData("{\"reply\":\"Hi\",\"action\":\"dance\",\"request\":\"none\",\"end_conversation\":false,\"faith_effect\":\"same\",\"grievance_effect\":\"same\",\"leave_intent\":\"stay\",\"emotion\":\"neutral\",\"memory_note\":\"\"}", "response.invalid")]
        [InlineData("Hi, I am not JSON", "response.read")]
        [InlineData("", "response.empty")]
        public void AnAnswerOutsideTheSchemaIsReportedAsSuch(string content, string error)
        {
            // The reply uses the choices[0].message.content shape. An action outside the enum
            // fails validation, plain text cannot be parsed and empty content is its own case.
            Fixed.Answer(200, new JObject { ["choices"] = new JArray(new JObject { ["message"] = new JObject { ["role"] = "assistant", ["content"] = content } }) }.ToString());
            UseCanned();
            OpenTalk(Follower("Mirel"));
            Send("Hello");

            Assert.Equal("Connection", Convo.Title);
            Assert.Equal(Ui(error), Convo.ShownText);
            // A rejected answer must leave no follower turn in the memory; only the player's turn
            // may remain.
            Assert.DoesNotContain(Plugin.Memory.History(Follower("Mirel")), turn => !turn.Player);
        }

        [Fact]
        public void AnEndpointThatIsNeitherHttpsNorLocalIsRefused()
        {
            UseProvider(FollowerTalk.Plugin.Compatible, Key);
            // A plain-http address that is not local is refused before anything is sent.
            Plugin.CompatibleEndpoint.Value = "http://example.com/v1";
            OpenTalk(Follower("Mirel"));
            Send("Hello");

            Assert.Equal(Ui("api.error") + " Invalid API URL", Convo.ShownText);
        }

        void IDisposable.Dispose()
        {
            // Clears the redirect so later tests are not sent to the keyed server, then runs the
            // base Dispose.
            Environment.SetEnvironmentVariable("WEB_REQUEST_REDIRECT", null);
            Dispose();
        }

        /// <summary>
        /// Expected texts come from the English text table, so the assertions follow any change to
        /// the wording.
        /// </summary>
        private static string Ui(string key) => UiText.Get("en", key);

        /// <summary>Sends the fixed-address providers to the keyed stand-in.</summary>
        private static void Redirect() => Environment.SetEnvironmentVariable("WEB_REQUEST_REDIRECT", "http://127.0.0.1:" + Keyed.Port);

        private void UseProvider(string provider, string key)
        {
            Plugin.Provider.Value = provider;
            // Saving must succeed; the message returned through out is discarded.
            Assert.True(Plugin.Keys.Save(provider, key, "en", out _));
        }

        private void UseCanned()
        {
            Plugin.Provider.Value = FollowerTalk.Plugin.Compatible;
            // Plain http is accepted here because the address is local.
            Plugin.CompatibleEndpoint.Value = "http://127.0.0.1:" + Fixed.Port + "/v1";
        }

        /// <summary>Types a message, presses Return and waits until the answer or the error line is fully shown.</summary>
        private static void Send(string message)
        {
            Keyboard.Type(message);
            Frames.Step();
            Keyboard.Press(KeyCode.Return);
            Frames.Step();
            // "You" is the title while the game waits for input, so a new title, a finished
            // typewriter and non-empty text mean the reply or error line has fully shown; 10
            // seconds is the limit.
            Assert.True(Frames.RunUntil(() => Convo.Title != "You" && !Convo.Typing && Convo.ShownText.Length > 0, 10f));
        }

        /// <summary>A provider-like listener that gives every request the same status and body, and counts them.</summary>
        private sealed class Canned
        {
            private readonly HttpListener listener = new HttpListener();
            /// <summary>
            /// Written by the test thread and read by the listener thread; hits changes only
            /// through Interlocked and is read through Volatile.
            /// </summary>
            private int status = 200, hits;
            private string body = "";
            public readonly int Port = FreePort();
            public int Hits => Volatile.Read(ref hits);

            public Canned()
            {
                listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
                listener.Start();
                // Serves one request at a time, forever; the background flag keeps this thread
                // from holding the test process open.
                new Thread(() =>
                {
                    while (true)
                    {
                        HttpListenerContext context = listener.GetContext();
                        // The request body is read to the end before the reply is written.
                        using (var reader = new StreamReader(context.Request.InputStream)) reader.ReadToEnd();
                        Interlocked.Increment(ref hits);
                        byte[] bytes = Encoding.UTF8.GetBytes(body);
                        context.Response.StatusCode = status;
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.OutputStream.Close();
                    }
                }) { IsBackground = true }.Start();
            }

            /// <summary>
            /// The hit count restarts at zero, so Hits counts only the tries made after this call.
            /// </summary>
            public void Answer(int status, string body) { this.status = status; this.body = body; Interlocked.Exchange(ref hits, 0); }
        }
    }
}
