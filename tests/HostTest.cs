using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BepInEx;
using FollowerTalk;
using StubHost;
using StubProvider;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FollowerTalk.Tests
{
    /// <summary>
    /// Loads the plug-in as the host example does: a fresh config folder, the default cult and the
    /// provider stand-in, reached as "OpenAI-compatible" at a local address.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        protected static readonly ProviderServer Server = StartServer(null);
        protected readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "followertalk-" + Guid.NewGuid().ToString("N"));
        protected Plugin Plugin;

        protected HostTest()
        {
            Frames.Reset();
            lock (Server.Requests) Server.Requests.Clear();
            Directory.CreateDirectory(ConfigFolder);
            Paths.ConfigPath = ConfigFolder;
            Cult.CreateDefault();
            Plugin = StartPlugin();
            Plugin.Provider.Value = Plugin.Compatible;
            Plugin.CompatibleEndpoint.Value = Endpoint;
        }

        protected static string Endpoint => "http://127.0.0.1:" + Server.Port + "/v1";

        /// <summary>Starts a provider stand-in on a free local port; a key makes it refuse any other.</summary>
        protected static ProviderServer StartServer(string key)
        {
            ProviderServer server = new ProviderServer(FreePort(), key) { Print = false };
            server.Start();
            return server;
        }

        protected static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>Starts the plug-in as the mod loader does, replacing a running one.</summary>
        protected Plugin StartPlugin()
        {
            if (Plugin != null) { UnityEngine.Object.Destroy(Plugin.gameObject); Frames.Step(); }
            Plugin = new GameObject("FollowerTalk").AddComponent<Plugin>();
            Frames.Step();
            return Plugin;
        }

        protected static Follower Follower(string name) => Cult.Find(name);

        /// <summary>Opens the follower's command wheel, picks Talk and waits for the typing prompt.</summary>
        protected static void OpenTalk(Follower follower)
        {
            Cult.Interact(follower);
            Frames.Step();
            Assert.True(Cult.Choose("Talk"));
            Assert.True(Frames.RunUntil(() => Convo.IsOpen && !Convo.Typing, 5f));
        }

        /// <summary>Types a message, presses Return and waits until the reply is fully shown, with its next arrow.</summary>
        protected static void Say(string message)
        {
            int before = RequestCount;
            Keyboard.Type(message);
            Frames.Step();
            Keyboard.Press(KeyCode.Return);
            Frames.Step();
            Assert.True(Frames.RunUntil(() => RequestCount > before && !Convo.Typing && MMTools.MMConversation.mmConversation.NextArrowContainer.activeSelf, 10f));
            Frames.Run(0.2f);
        }

        protected static void Press(params KeyCode[] keys)
        {
            Keyboard.Press(keys);
            Frames.Step();
            Frames.Run(0.2f);
        }

        protected static int RequestCount { get { lock (Server.Requests) return Server.Requests.Count; } }

        protected static ProviderRequest LastRequest { get { lock (Server.Requests) return Server.Requests.Last(); } }

        public void Dispose()
        {
            Frames.Reset();
            try { Directory.Delete(ConfigFolder, true); } catch (IOException) { }
        }
    }
}
