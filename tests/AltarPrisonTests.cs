/*
 * Checks the talk entry points that the mod adds to the altar and prisoner menus. The altar gains
 * an Announcement button whose text is stored and shown to later talks. The prisoner menu gains a
 * Talk button that opens a talk with that prisoner. The tests also check that each button is added
 * only once however often a menu opens, and that a talk asked for while the prisoner menu is still
 * open never appears.
 */
using Lamb.UI.AltarMenu;
using Lamb.UI.PrisonerMenu;
using StubHost;
using UnityEngine;
using Xunit;

namespace FollowerTalk.Tests
{
    public class AltarPrisonTests : HostTest
    {
        [Fact]
        public void AnnouncementAtTheAltarIsStoredAndReachesTheNextTalkWithTheFormOfAddress()
        {
            UIAltarMenuController altar = Menus.OpenAltar();
            Frames.Step();
            // Six buttons means the altar's own buttons plus exactly one Announcement button.
            Assert.Equal(6, altar.GetComponentsInChildren<MMButton>().Length);
            Assert.Contains("[Announcement]", Menus.Describe());

            OpenAnnouncement();
            Keyboard.Type("Call me Great One. Work hard.");
            Frames.Step();
            Press(KeyCode.Return);
            // The announcement is echoed back once typing ends; the second Return closes the box
            // and returns to the altar menu, which stays active.
            Assert.True(Frames.RunUntil(() => !Convo.Typing && Convo.ShownText == "Call me Great One. Work hard.", 5f));
            Frames.Step();
            Press(KeyCode.Return);
            Assert.False(Convo.IsOpen);
            Assert.True(altar.gameObject.activeInHierarchy);

            OpenTalk(Follower("Mirel"));
            Say("Hello");
            Assert.Contains("Player's words addressed to the whole cult at the altar: Call me Great One. Work hard.", LastRequest.Body);
            // The stored text reaches the next follower's request, and the form of address is
            // taken from "Call me Great One".
            Assert.Contains("The player asked to be addressed as 'Great One'", LastRequest.Body);
        }

        [Fact]
        public void TalkButtonOfThePrisonerMenuOpensATalkWithThatPrisoner()
        {
            Plugin.ConflictMode.Value = "may_leave";
            Menus.OpenPrison(Follower("Tobbin"));
            Frames.Step();
            Assert.Contains("[Talk]", Menus.Describe());

            Assert.True(Menus.ClickButton("Talk"));
            Assert.True(Frames.RunUntil(() => Convo.IsOpen && !Convo.Typing, 5f));
            // The prisoner menu is closed before the talk is shown.
            Assert.Null(Object.FindObjectOfType<UIPrisonerMenuController>());
            Say("Hello");
            Assert.Equal("Tobbin", Convo.Title);
            Assert.Contains("Your name: Tobbin.", LastRequest.Body);
            // Even in may_leave mode the request tells the prisoner that leaving is not possible
            // now.
            Assert.Contains("You are imprisoned and cannot leave now.", LastRequest.Body);
        }

        [Fact]
        public void EachMenuGetsItsButtonOnceHoweverOftenItOpens()
        {
            UIAltarMenuController altar = Menus.OpenAltar();
            Frames.Step();
            OpenAnnouncement();
            Press(KeyCode.Escape);
            Assert.True(altar.gameObject.activeInHierarchy);
            Menus.OpenAltar();
            Frames.Step();
            Assert.Equal(6, altar.GetComponentsInChildren<MMButton>().Length);
            // Reopening still gives six buttons, not seven, and the added sixth button is scaled
            // to 0.84.
            Assert.Equal(0.84f, altar.GetComponentsInChildren<MMButton>()[5].transform.localScale.x, 3);

            UIPrisonerMenuController prison = Menus.OpenPrison(Follower("Quill"));
            Frames.Step();
            prison.Show(false);
            Frames.Step();
            // The prisoner menu likewise keeps four buttons after being shown again.
            Assert.Equal(4, prison.GetComponentsInChildren<MMButton>().Length);
        }

        [Fact]
        public void EmptyAnnouncementIsNotStored()
        {
            Menus.OpenAltar();
            Frames.Step();
            OpenAnnouncement();
            Keyboard.Type("   ");
            Frames.Step();
            Press(KeyCode.Return);

            // Whitespace-only text is not accepted: the input box stays open under the title
            // "You", and nothing about the altar reaches memory.
            Assert.True(Convo.IsOpen);
            Assert.Equal("You", Convo.Title);
            Assert.DoesNotContain("at the altar", Plugin.Memory.Context(Follower("Mirel"), "en"));
        }

        [Fact]
        public void PrisonerMenuStillOpenNeverOpensTheTalk()
        {
            UIPrisonerMenuController prison = Menus.OpenPrison(Follower("Tobbin"));
            Frames.Step();

            Plugin.OpenPrisonTalk(Follower("Tobbin").Brain.Info.ID, prison);
            Frames.Run(4.5f);
            Assert.False(Convo.IsOpen);
            prison.Hide(false);
            Frames.Run(1f);

            // The talk is not opened while the menu is showing, and it does not open later once
            // the menu hides either.
            Assert.False(Convo.IsOpen);
        }

        private static void OpenAnnouncement()
        {
            Assert.True(Menus.ClickButton("Announcement"));
            Assert.True(Frames.RunUntil(() => Convo.IsOpen && Convo.ShownText.StartsWith("Type a message"), 5f));
        }
    }
}
