/*
 * Checks the per-follower memory that feeds later requests: notes, pending requests, mood,
 * grievance and turn history. Memory is saved to one JSON file per save and must survive a plugin
 * restart. Grievance is clamped to 0..100 and drives conflict: in may_leave mode a follower past
 * 75 who says they leave becomes a dissenter once the talk closes. A grievance that falls again
 * lowers reeducation and finally frees the follower.
 */
using System.IO;
using System.Linq;
using MMTools;
using StubHost;
using UnityEngine;
using Xunit;

namespace FollowerTalk.Tests
{
    public class MemoryTests : HostTest
    {
        [Fact]
        public void NoteSaidInOneTalkIsInTheNextTalksRequestAlsoAfterRestart()
        {
            Talk(Follower("Mirel"), "remember that I like red");
            Talk(Follower("Mirel"), "hello again");
            Assert.Contains("Important personal notes: that I like red", LastRequest.Body);
            // The note is stored without "remember", while the raw line still appears in the talk
            // history.
            Assert.Contains("remember that I like red", LastRequest.Body);

            StartPlugin();
            Talk(Follower("Mirel"), "what do you recall");
            Assert.Contains("Important personal notes: that I like red", LastRequest.Body);
            // After a restart the note is read back from the single memory file.
            Assert.Single(Directory.GetFiles(ConfigFolder, "FollowerTalk.memory.*.json"));
        }

        [Fact]
        public void LumberyardAskedForThenBuiltGivesLoyaltyOnceAndTheNextTalkMentionsIt()
        {
            Follower tobbin = Follower("Tobbin");
            Talk(tobbin, "please build_lumberyard");
            Frames.Run(1.5f);
            // Asking alone gives no adoration; the reward waits for the building.
            Assert.Equal(0f, tobbin.Brain.Stats.Adoration);

            Cult.Build("lumberyard");
            Frames.Run(1.5f);
            Assert.Equal(30f, tobbin.Brain.Stats.Adoration);
            Cult.Build("lumberyard");
            Frames.Run(2.5f);
            // Building gives 30 adoration once; a second lumberyard gives nothing more.
            Assert.Equal(30f, tobbin.Brain.Stats.Adoration);

            Talk(tobbin, "hello");
            Assert.Contains("after their request, a lumberyard was built", LastRequest.Body);
            Talk(tobbin, "hello twice");
            // The next talk mentions the fulfilled request once, after which no pending requests
            // remain.
            Assert.Contains("No pending personal requests", LastRequest.Body);
        }

        [Fact]
        public void FollowerHurtPast75InMayLeaveModeWhoSaysTheyLeaveIsADissenterAfterTheTalk()
        {
            Plugin.ConflictMode.Value = "may_leave";
            Follower mirel = Follower("Mirel");
            OpenTalk(mirel);
            // Three deep_hurt lines bring grievance to 60, since four give the 80 checked below.
            for (int i = 0; i < 3; i++) { Say("deep_hurt"); Press(KeyCode.Return); }
            Say("I leave you, leave");
            Press(KeyCode.Return);
            // At 60 the leave line does not end the talk, because the threshold is above 75.
            Assert.True(Convo.IsOpen);
            Say("deep_hurt");
            Press(KeyCode.Return);
            Assert.Equal(80, Plugin.Memory.Grievance(mirel));
            Say("I leave you, leave");
            // At 80 the leave line is accepted, but the dissenter state is applied only when the
            // talk closes.
            Assert.Equal(Thought.None, mirel.Brain.Info.CursedState);
            Press(KeyCode.Return);

            Assert.False(Convo.IsOpen);
            Assert.Equal(Thought.Dissenter, mirel.Brain.Info.CursedState);
            Assert.True(Plugin.Memory.IsConflictDissenter(mirel));
        }

        [Fact]
        public void TurnsAreLimitedAndAnUnansweredPlayerLineIsReplaced()
        {
            Follower mirel = Follower("Mirel");
            FollowerMemory memory = Plugin.Memory;
            for (int i = 0; i < 12; i++) memory.AddTurn(mirel, i % 2 == 0, "turn " + i);
            // History keeps the last 10 turns: of turns 0 to 11, the first two are dropped, so it
            // starts at "turn 2".
            Assert.Equal(10, memory.History(mirel).Count);
            Assert.Equal("turn 2", memory.History(mirel)[0].Text);

            memory.AddTurn(mirel, true, "unanswered");
            Assert.Equal(11, memory.History(mirel).Count);
            memory.AddTurn(mirel, true, "asked again");
            var history = memory.History(mirel);
            // A player line with no reply is replaced by the next player line instead of added, so
            // the count stays 11.
            Assert.Equal(11, history.Count);
            Assert.Equal("asked again", history.Last().Text);
            Assert.DoesNotContain(history, turn => turn.Text == "unanswered");
            memory.AddTurn(mirel, false, "reply");
            // The reply brings history back within the limit of 10.
            Assert.Equal(10, memory.History(mirel).Count);
        }

        [Fact]
        public void MoodLastsToTheEndOfTheDay()
        {
            Talk(Follower("Tobbin"), "that makes me angry");
            Talk(Follower("Tobbin"), "hello");
            Assert.Contains("Mood after a recent conversation: angry", LastRequest.Body);

            Cult.NextDay();
            Talk(Follower("Tobbin"), "hello");
            // The mood lasts only until the day ends.
            Assert.DoesNotContain("Mood after a recent conversation", LastRequest.Body);
        }

        [Fact]
        public void EachSaveHasItsOwnFileAndAnUnreadableFileIsLeftAsItIs()
        {
            Talk(Follower("Mirel"), "remember that I like red");
            Cult.LoadSave("second-cult");
            Talk(Follower("Mirel"), "hello");
            Assert.Contains("No long-term personal or shared notes yet.", LastRequest.Body);
            // A new save starts with empty memory in its own file, making two files.
            Assert.Equal(2, Directory.GetFiles(ConfigFolder, "FollowerTalk.memory.*.json").Length);

            Cult.LoadSave("cult-save-1");
            string file = Directory.GetFiles(ConfigFolder, "FollowerTalk.memory.*.json")
                .Single(path => File.ReadAllText(path).Contains("like red"));
            File.WriteAllText(file, "{ not json");
            StartPlugin();
            Talk(Follower("Mirel"), "remember that I like blue");
            Talk(Follower("Mirel"), "hello");
            Assert.Contains("Important personal notes: that I like blue", LastRequest.Body);
            // The unreadable file is left byte for byte as it was, while the new note is still
            // stored and used.
            Assert.Equal("{ not json", File.ReadAllText(file));
        }

        [Fact]
        public void GrievanceIsClampedTo0To100()
        {
            Follower mirel = Follower("Mirel");
            for (int i = 0; i < 6; i++) Plugin.Memory.ApplyGrievance(mirel, "deep_hurt");
            // Six deep_hurt lines would give 120, which is held at 100; another hurt keeps it at
            // 100.
            Assert.Equal(100, Plugin.Memory.Grievance(mirel));
            Assert.Equal(100, Plugin.Memory.ApplyGrievance(mirel, "hurt"));
            for (int i = 0; i < 5; i++) Plugin.Memory.ApplyGrievance(mirel, "deep_repair");
            // Five deep_repair lines take it below zero, which is held at 0.
            Assert.Equal(0, Plugin.Memory.Grievance(mirel));

            string file = Directory.GetFiles(ConfigFolder, "FollowerTalk.memory.*.json").Single();
            File.WriteAllText(file, "{\"version\":1,\"followers\":{\"1\":{\"grievance\":250},\"2\":{\"grievance\":-30}}}");
            StartPlugin();
            // Values read from a file are clamped too: 250 becomes 100 and -30 becomes 0.
            Assert.Equal(100, Plugin.Memory.Grievance(mirel));
            Assert.Equal(0, Plugin.Memory.Grievance(Follower("Tobbin")));
        }

        [Fact]
        public void NoDepartureInFeelingsModeOrWhenImprisoned()
        {
            Follower mirel = Follower("Mirel"), tobbin = Follower("Tobbin");
            Plugin.ConflictMode.Value = "feelings";
            for (int i = 0; i < 4; i++) Plugin.Memory.ApplyGrievance(mirel, "deep_hurt");
            Talk(mirel, "I leave you, leave");
            // In feelings mode grievance never leads to departure.
            Assert.Equal(Thought.None, mirel.Brain.Info.CursedState);

            Plugin.ConflictMode.Value = "may_leave";
            for (int i = 0; i < 4; i++) Plugin.Memory.ApplyGrievance(tobbin, "deep_hurt");
            Cult.Imprison(tobbin);
            PrisonTalk(tobbin, "I leave you, leave");
            // Even in may_leave mode and past the threshold, an imprisoned follower does not
            // leave.
            Assert.Equal(Thought.None, tobbin.Brain.Info.CursedState);
        }

        [Fact]
        public void ImprisonedConflictDissenterLosesReeducationAsGrievanceFallsAndIsFreedAt0()
        {
            Plugin.ConflictMode.Value = "may_leave";
            Follower mirel = Follower("Mirel");
            for (int i = 0; i < 2; i++) Plugin.Memory.ApplyGrievance(mirel, "deep_hurt");
            mirel.Brain.MakeDissenter(false);
            Plugin.Memory.SetConflictDissenter(mirel, true);
            Cult.Imprison(mirel);
            mirel.Brain.Stats.Reeducation = 50f;

            PrisonTalk(mirel, "deep_repair", "sorry");
            Assert.Equal(16, Plugin.Memory.Grievance(mirel));
            // Grievance goes from 40 to 16, and reeducation falls by the same 24, from 50 to 26,
            // while the dissenter state stays.
            Assert.Equal(26f, mirel.Brain.Stats.Reeducation);
            Assert.Equal(Thought.Dissenter, mirel.Brain.Info.CursedState);

            PrisonTalk(mirel, "deep_repair");
            Assert.Equal(0, Plugin.Memory.Grievance(mirel));
            Assert.Equal(Thought.None, mirel.Brain.Info.CursedState);
            // Grievance falling to 0 frees the follower from dissent and clears the conflict mark.
            Assert.False(Plugin.Memory.IsConflictDissenter(mirel));
        }

        /// <summary>One talk: each line said and its reply dismissed, then the talk closed.</summary>
        private static void Talk(Follower follower, params string[] lines)
        {
            OpenTalk(follower);
            Converse(lines);
        }

        private static void PrisonTalk(Follower follower, params string[] lines)
        {
            // The talk is opened through the prisoner menu's Talk button, as a player would do it.
            Menus.OpenPrison(follower);
            Frames.Step();
            Assert.True(Menus.ClickButton("Talk"));
            Assert.True(Frames.RunUntil(() => Convo.IsOpen && !Convo.Typing, 5f));
            Converse(lines);
        }

        /// <summary>Says each line, closing each reply with Return, and then closes the talk.</summary>
        private static void Converse(string[] lines)
        {
            foreach (string line in lines) { Say(line); Press(KeyCode.Return); }
            // Return may already have closed the talk, so Escape is pressed only if it is still
            // open.
            if (Convo.IsOpen) Press(KeyCode.Escape);
            Assert.False(Convo.IsOpen);
        }
    }
}
