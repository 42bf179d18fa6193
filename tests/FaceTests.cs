/*
 * Checks how a follower's face, mouth and talk sound follow a reply as it is typed out, and how
 * notifications cope with followers whose skins cannot be drawn. Face animations are read from
 * Spine track 0 and mouth animations from track 3. A mood set by a reply outlasts the talk until
 * the next day, while a face set before the talk comes back once it ends. Notifications fall back
 * to a usable portrait, or are skipped without error when there is none.
 */
using System.Linq;
using MMTools;
using StubHost;
using UnityEngine;
using Xunit;

namespace FollowerTalk.Tests
{
    public class FaceTests : HostTest
    {
        [Fact]
        public void AngryReplyShowsTheAngryFaceWhileSpeakingAndTheMoodStaysUntilTheNextDay()
        {
            OpenTalk(Follower("Mirel"));
            SendAndWaitForLetters("I am angry");
            Assert.Equal("Emotions/emotion-angry", Face("Mirel"));
            Assert.Equal("FollowerTalk/mouth", MouthTrack("Mirel"));
            // While letters are appearing, the angry face, the open-mouth track and exactly one
            // talk sound are active together.
            Assert.Equal(new[] { "  sound: event:/dialogue/talk playing, volume 1.00 (talk)" }, TalkSounds());

            Assert.True(Frames.RunUntil(() => !Convo.Typing, 10f));
            Press(KeyCode.Escape);
            Frames.Run(1f);
            Assert.False(Convo.IsOpen);
            // Closing the talk stops the sound, but the angry face stays, even after a task swap,
            // until NextDay resets it to normal.
            Assert.Empty(TalkSounds());
            Assert.Equal("Emotions/emotion-angry", Face("Mirel"));
            Follower("Mirel").Brain.HardSwapToTask(new FollowerTask(FollowerTaskType.Idle));
            Frames.Run(1f);
            Assert.Equal("Emotions/emotion-angry", Face("Mirel"));

            Cult.NextDay();
            Frames.Run(1f);
            Assert.Equal("Emotions/emotion-normal", Face("Mirel"));
        }

        [Fact]
        public void FaithNotificationForAFollowerWithABrokenSkinShowsWithoutPortrait()
        {
            string shown = Menus.ShowFaithNotification(Follower("Quill").Brain.Info);

            // A broken skin drops only the portrait; the notification still shows and records no
            // error.
            Assert.Equal("Faith +5: Notifications/FaithUp [no portrait] Positive", shown);
            Assert.Null(Menus.LastNotificationError);
        }

        [Fact]
        public void MouthClosesAtPausesWhenLettersStopAndAtTheEnd()
        {
            OpenTalk(Follower("Mirel"));
            SendAndWaitForLetters("Hello");
            Assert.True(Frames.RunUntil(() => Convo.ShownText == "You said:", 5f));
            Assert.Equal("FollowerTalk/mouth-closed", MouthTrack("Mirel"));
            // At the pause after "You said:" the mouth closes, then it opens again once letters
            // resume.
            Assert.True(Frames.RunUntil(() => MouthTrack("Mirel") == "FollowerTalk/mouth", 5f));

            MMConversation.mmConversation.TextPlayer.StopShowingText();
            Frames.Run(0.15f);
            // Stopping the text closes the mouth within 0.15 s, both on the mouth track and on the
            // skeleton's Mouth slot.
            Assert.Equal("FollowerTalk/mouth-closed", MouthTrack("Mirel"));
            Assert.Equal("Mouth/closed", Follower("Mirel").Spine.Skeleton.FindSlot("Mouth").AttachmentName);

            Press(KeyCode.Escape);
            OpenTalk(Follower("Mirel"));
            Say("Hello");
            Assert.Equal("FollowerTalk/mouth-closed", MouthTrack("Mirel"));
            Assert.Equal("Mouth/closed", Follower("Mirel").Spine.Skeleton.FindSlot("Mouth").AttachmentName);
            Frames.Run(0.5f);
            Assert.True(Convo.IsOpen);
            // The mouth is closed again at the end of the reply, and no talk sound is left
            // playing.
            Assert.Empty(TalkSounds());
        }

        [Fact]
        public void FaceFromBeforeTheTalkComesBackAfterIt()
        {
            OpenTalk(Follower("Mirel"));
            Say("I am uncertain");
            Assert.Equal("Emotions/emotion-unhappy", Face("Mirel"));
            Press(KeyCode.Escape);
            // The face from before the talk (normal) replaces the reply's unhappy face when the
            // talk closes.
            Assert.Equal("Emotions/emotion-normal", Face("Mirel"));

            Follower tobbin = Follower("Tobbin");
            tobbin.OverridingEmotions = true;
            tobbin.SetFaceAnimation("Emotions/emotion-scared", true);
            OpenTalk(tobbin);
            Say("I agree");
            Assert.Equal("Emotions/emotion-happy", Face("Tobbin"));
            Press(KeyCode.Escape);
            // A face set with OverridingEmotions is restored, and the override flag stays on.
            Assert.Equal("Emotions/emotion-scared", Face("Tobbin"));
            Assert.True(tobbin.OverridingEmotions);
        }

        [Fact]
        public void RelationshipNotificationFallsBackToAUsableSkinAndIsSkippedWithoutOne()
        {
            Assert.Equal("Relationship BecameFriends: Quill [portrait Deer #0, Happy] and Mirel [portrait Deer #0, Happy] Positive",
                Menus.ShowRelationshipNotification(Follower("Quill").Brain.Info, Follower("Mirel").Brain.Info));
            // The portrait falls back to Deer #0 for display only; the follower's own skin name is
            // left unchanged.
            Assert.Equal("ModdedSkin", Follower("Quill").Brain.Info.SkinName);

            WorshipperData.Instance.Characters.Clear();
            Assert.Null(Menus.ShowRelationshipNotification(Follower("Quill").Brain.Info, Follower("Mirel").Brain.Info));
            Assert.Null(Menus.LastNotificationError);
            // With no characters to fall back to, the notification is skipped and returns null
            // with no error; only the earlier notification is recorded.
            Assert.Single(Menus.Notifications);
        }

        private static void SendAndWaitForLetters(string message)
        {
            Keyboard.Type(message);
            Frames.Step();
            Keyboard.Press(KeyCode.Return);
            Frames.Step();
            // The reply has started once the title is no longer "You", typing is running and at
            // least three letters are shown.
            Assert.True(Frames.RunUntil(() => Convo.Title != "You" && Convo.Typing && Convo.ShownText.Length >= 3, 10f));
        }

        /// <summary>The talk sounds still playing, as the conversation box describes them.</summary>
        private static string[] TalkSounds() => Convo.Describe().Where(line => line.StartsWith("  sound:")).ToArray();

        /// <summary>
        /// Returns null when track 0 has no entry.
        /// </summary>
        private static string Face(string name) => Follower(name).Spine.AnimationState.GetCurrent(0)?.Animation.Name;

        /// <summary>
        /// Track 3 carries the mouth animation; null when it is empty.
        /// </summary>
        private static string MouthTrack(string name) => Follower(name).Spine.AnimationState.GetCurrent(3)?.Animation.Name;
    }
}
