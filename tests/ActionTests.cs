/*
 * Drives talks with a follower through the test host and checks which game actions the spoken
 * words cause. Each test opens a talk, says a line, checks that the reply box echoes it as "You
 * said: ...", and closes the talk with Return or Escape. Effects are checked afterwards on the
 * follower's brain, on the inventory and on the simulation pause. An action asked for during a
 * talk is held back and only runs once the talk closes.
 */
using StubHost;
using UnityEngine;
using Xunit;

namespace FollowerTalk.Tests
{
    public class ActionTests : HostTest
    {
        [Fact]
        public void AFollowerAskedToFarmWithAFarmStationFarmsOnceTheTalkEnds()
        {
            Follower mirel = Follower("Mirel");
            OpenTalk(mirel);
            Ask("please farm");
            // While the box is open the follower stays in Talking. The farm task is applied only
            // after Return closes the talk, and the simulation must be unpaused again.
            Assert.Equal(FollowerTaskType.Talking, mirel.Brain.CurrentTaskType);

            Press(KeyCode.Return);

            Assert.False(Convo.IsOpen);
            Assert.Equal(FollowerTaskType.FarmerPlow, mirel.Brain.CurrentTaskType);
            Assert.False(SimulationManager.IsPaused);
        }

        [Fact]
        public void FollowStopFollowAndCancelChangeWhetherTheFollowerFollowsThePlayer()
        {
            Follower mirel = Follower("Mirel");
            Talk(mirel, "follow me");
            Assert.True(mirel.Brain.FollowingPlayer);
            Assert.Equal(FollowerTaskType.FollowPlayer, mirel.Brain.CurrentTaskType);

            Talk(mirel, "stop_follow");
            Assert.False(mirel.Brain.FollowingPlayer);
            // Stopping moves the follower to another task, so both the flag and the FollowPlayer
            // task are cleared.
            Assert.NotEqual(FollowerTaskType.FollowPlayer, mirel.Brain.CurrentTaskType);

            // Cancelling while following ends the following once the talk is closed.
            Talk(mirel, "follow me");
            OpenTalk(mirel);
            Ask("cancel");
            // Escape is used here instead of Return, so the cancel must also take effect when the
            // talk is dismissed.
            Press(KeyCode.Escape);
            Assert.False(mirel.Brain.FollowingPlayer);
        }

        [Fact]
        public void AnActionNotOnOfferIsAskedAgainWithTheGameReasonAndNothingRuns()
        {
            Follower mirel = Follower("Mirel");
            OpenTalk(mirel);
            int before = RequestCount;
            Ask("cook");
            // A refused action costs exactly two requests: the first reply, then a second request
            // that carries the game's reason so the follower can answer again.
            Assert.Equal(before + 2, RequestCount);

            Assert.Contains("No kitchen has been built, so there is nowhere to cook.", LastRequest.Body);
            Press(KeyCode.Return);
            Press(KeyCode.Escape);
            Assert.False(Convo.IsOpen);
            // Nothing ran, so the follower keeps the Pray task it had before the talk.
            Assert.Equal(FollowerTaskType.Pray, mirel.Brain.CurrentTaskType);
        }

        [Fact]
        public void AGiftGivenRaisesFaithByThreeAndBringsAReactionACancelledOneDoesNot()
        {
            Follower mirel = Follower("Mirel");
            Talk(mirel, "a gift for you");
            Assert.Contains("Small Gift x1", Cult.WheelOptions());
            Assert.True(Cult.Choose("Small Gift"));
            // Faith goes from 62 to 65, which is the +3 for a gift, and the one small gift in the
            // inventory is used up.
            Assert.True(Frames.RunUntil(() => Convo.ShownText == "You said: I gave you: Small Gift" && !Convo.Typing, 10f));
            Assert.Equal(65f, mirel.Brain.Info.Faith);
            Assert.Equal(0, Inventory.GetItemQuantity(InventoryItem.ITEM_TYPE.GIFT_SMALL));
            Press(KeyCode.Return);
            Press(KeyCode.Escape);

            Talk(mirel, "a gift for you");
            int requests = RequestCount;
            Assert.True(Cult.Choose("cancel"));
            Frames.Run(2f);
            Assert.False(Convo.IsOpen);
            // Cancelling the gift wheel sends no request, leaves faith at 65, keeps both red
            // flowers and unpauses the game.
            Assert.Equal(requests, RequestCount);
            Assert.Equal(65f, mirel.Brain.Info.Faith);
            Assert.Equal(2, Inventory.GetItemQuantity(InventoryItem.ITEM_TYPE.FLOWER_RED));
            Assert.False(SimulationManager.IsPaused);
        }

        [Fact]
        public void BlessRaisesFaithByTwoOnceTheBlessingEnds()
        {
            Follower mirel = Follower("Mirel");
            Talk(mirel, "bless");
            // Faith is still 62 right after the talk and rises by 2 to 64 only when the blessing
            // plays out, about half a second later.
            Assert.Equal(62f, mirel.Brain.Info.Faith);

            Frames.Run(0.5f);

            Assert.Equal(64f, mirel.Brain.Info.Faith);
            Assert.True(mirel.Brain.Stats.ReceivedBlessing);
        }

        [Fact]
        public void TitheGivesThePlayerCoinsAndTheTalkResumes()
        {
            Follower mirel = Follower("Mirel");
            Talk(mirel, "tithe");

            // The tithe runs first and the talk then reopens, so the test waits for the box to be
            // open and finished typing.
            Assert.True(Frames.RunUntil(() => Convo.IsOpen && !Convo.Typing, 5f));
            Assert.Equal(15, Inventory.GetItemQuantity(InventoryItem.ITEM_TYPE.BLACK_GOLD));
            Assert.True(mirel.Brain.Stats.PaidTithes);
            Ask("thank you");
        }

        [Fact]
        public void FriendlyTalkRaisesFaithByOneAtMostOnceADay()
        {
            Follower mirel = Follower("Mirel");
            OpenTalk(mirel);
            Ask("cheer up");
            // 62 + 1 = 63. A second friendly line on the same day adds nothing; after NextDay the
            // bonus is allowed again, giving 64.
            Assert.Equal(63f, mirel.Brain.Info.Faith);
            Press(KeyCode.Return);
            Ask("cheer up");
            Assert.Equal(63f, mirel.Brain.Info.Faith);

            Cult.NextDay();
            Press(KeyCode.Return);
            Ask("cheer up");
            Assert.Equal(64f, mirel.Brain.Info.Faith);
        }

        /// <summary>Says the message and checks that the box shows the stand-in's answer to it.</summary>
        private static void Ask(string message)
        {
            Say(message);
            // The check relies on the reply echoing the player's words.
            Assert.Equal("You said: " + message, Convo.ShownText);
        }

        /// <summary>Opens a talk, says the message and closes the talk with Return after the reply.</summary>
        private static void Talk(Follower follower, string message)
        {
            OpenTalk(follower);
            Ask(message);
            Press(KeyCode.Return);
            // Each Talk must leave the box closed, so any action queued in it has already run.
            Assert.False(Convo.IsOpen);
        }
    }
}
