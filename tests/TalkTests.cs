/*
 * Tests the typed conversation flow against the local provider server, which answers each message
 * with "You said: " followed by that message. The title "You" with the input prompt means the game
 * waits for the player's text; the follower's name as title means a reply is shown. Return sends
 * the text, finishes the typewriter or goes back to input, depending on the state. While a test
 * holds the lock on Server.Requests, the answer is held back, which lets it check what happens
 * while a reply is pending. Each test also checks the follower's state and memory afterwards.
 */
using System.Linq;
using Lamb.UI;
using Newtonsoft.Json.Linq;
using StubHost;
using UnityEngine;
using Xunit;

namespace FollowerTalk.Tests
{
    public class TalkTests : HostTest
    {
        /// <summary>
        /// The input screen's text starts with this prompt.
        /// </summary>
        private const string Prompt = "Type a message and press Enter";

        [Fact]
        public void TypedMessageGetsTheRepliesAndTheHistoryKeepsEveryTurn()
        {
            Follower mirel = Follower("Mirel");
            OpenTalk(mirel);
            Assert.Equal("You", Convo.Title);
            Assert.StartsWith(Prompt, Convo.ShownText);
            // The follower's simulation is paused while the talk is open.
            Assert.Contains("simulation paused", Cult.Status(mirel));

            Say("Hello there");
            Assert.Equal("Mirel", Convo.Title);
            Assert.Equal("You said: Hello there", Convo.ShownText);
            // Return on a fully shown reply goes back to the input screen.
            Press(KeyCode.Return);
            Assert.Equal("You", Convo.Title);
            Assert.StartsWith(Prompt, Convo.ShownText);

            Say("How are you");
            Assert.Equal("You said: How are you", Convo.ShownText);
            // messages[0] is skipped; the rest must be the whole history in order, ending with the
            // new message.
            JArray sent = (JArray)JObject.Parse(LastRequest.Body)["messages"];
            Assert.Equal(new[] { "user: Hello there", "assistant: You said: Hello there", "user: How are you" },
                sent.Skip(1).Select(m => m["role"] + ": " + m["content"]));
            Assert.Equal(new[] { "Hello there", "You said: Hello there", "How are you", "You said: How are you" },
                Plugin.Memory.History(mirel).Select(turn => turn.Text));
        }

        [Fact]
        public void ReturnWaitsForTheReplyAndASecondReturnOnlyCompletesTheTypewriter()
        {
            Follower mirel = Follower("Mirel");
            OpenTalk(mirel);
            // While the test holds the lock on the stand-in's request list, its answer is held back.
            lock (Server.Requests)
            {
                Keyboard.Type("Hello");
                Frames.Step();
                // Both presses come while the answer is held back; the second must send nothing
                // more, and the text stays at one to three dots.
                Press(KeyCode.Return);
                Press(KeyCode.Return);
                Assert.True(Convo.IsOpen);
                Assert.Equal("You", Convo.Title);
                Assert.Matches("^\\.{1,3}$", Convo.ShownText);
            }
            // Once the lock is released, the reply starts typing out and the follower's mouth
            // animation track is active.
            Assert.True(Frames.RunUntil(() => Convo.Title == "Mirel" && Convo.Typing && Convo.ShownText.Length > 0, 5f));
            Assert.Contains("mouth track FollowerTalk/mouth at", FollowerSkeleton.Describe(mirel.Spine));
            // Return during the typewriter only completes the text; the reply stays on screen.
            Keyboard.Press(KeyCode.Return);
            Frames.Step();
            Assert.False(Convo.Typing);
            Assert.Equal("Mirel", Convo.Title);
            Assert.Equal("You said: Hello", Convo.ShownText);
            // Only one request was sent, despite the extra Return.
            Assert.Equal(1, RequestCount);
            Assert.Equal(2, Plugin.Memory.History(mirel).Count);
            Press(KeyCode.Return);
            Assert.Equal("You", Convo.Title);
        }

        [Fact]
        public void EscapeEndsTheTalkAndReleasesTheFollowerWithoutThePauseMenu()
        {
            Follower mirel = Follower("Mirel");
            OpenTalk(mirel);
            Say("Hello");
            Press(KeyCode.Escape);
            Frames.Run(0.5f);

            Assert.False(Convo.IsOpen);
            Assert.Contains("held no", Cult.Status(mirel));
            Assert.Contains("simulation running", Cult.Status(mirel));
            // Escape closes the talk without opening the game's pause menu.
            Assert.Null(UIManager.GetActiveMenu<UIPauseMenuController>());
            Assert.Equal(2, Plugin.Memory.History(mirel).Count);

            // Escape while the reply is still on its way: the next talk still takes messages.
            OpenTalk(mirel);
            // Escape is pressed while the reply is still pending; a talk with another follower
            // must still get its reply afterwards.
            lock (Server.Requests)
            {
                Keyboard.Type("Wait");
                Frames.Step();
                Press(KeyCode.Return);
                Press(KeyCode.Escape);
            }
            Frames.Run(0.5f);
            OpenTalk(Follower("Tobbin"));
            Say("Hello");
            Assert.Equal("You said: Hello", Convo.ShownText);
        }

        [Fact]
        public void AReplyWithAnAgreedActionEndsTheTalkOnReturn()
        {
            Follower mirel = Follower("Mirel");
            OpenTalk(mirel);
            Say("Can I pet you");
            Assert.Equal("Mirel", Convo.Title);
            Press(KeyCode.Return);
            Frames.Run(0.5f);

            Assert.False(Convo.IsOpen);
            string status = Cult.Status(mirel);
            Assert.Contains("held no", status);
            Assert.Contains("simulation running", status);
            // The agreed pet action was carried out when the talk ended, raising adoration to 10.
            Assert.Contains("adoration 10/", status);
        }
    }
}
