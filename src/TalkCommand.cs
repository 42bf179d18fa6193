/*
 * Registers a follower command that opens a conversation with the follower and draws its own
 * speech-balloon icon. Execute snapshots the follower's activity, then tries to close the
 * interaction through its internal Close method. On success the interaction is handed to the talk
 * window. Otherwise the base command runs and null is handed over instead. ReleaseFollower lets
 * callers run the interaction's internal ResetFollower.
 */
using System.Reflection;
using UnityEngine;

namespace FollowerTalk
{
    internal sealed class TalkCommand : COTL_API.CustomFollowerCommand.CustomFollowerCommand
    {
        /// <summary>
        /// Resolved once by exact signature. It is null if no such three-bool overload exists, in
        /// which case Execute falls back to the base command.
        /// </summary>
        private static readonly MethodInfo CloseForConversation = typeof(interaction_FollowerInteraction).GetMethod(
            "Close", BindingFlags.Instance | BindingFlags.NonPublic, null, new[]
            {
                typeof(bool),
                typeof(bool),
                typeof(bool)
            }, null);
        private static readonly MethodInfo ResetFollower = typeof(interaction_FollowerInteraction)
            .GetMethod("ResetFollower", BindingFlags.Instance | BindingFlags.NonPublic);

        public TalkCommand()
        {
            // The icon is written straight into the base class's auto-property backing field; if
            // that field is absent, the ?. leaves the icon unset without an error.
            typeof(COTL_API.CustomFollowerCommand.CustomFollowerCommand)
                .GetField("<CommandIcon>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic)
                ?.SetValue(this, CreateSpeechIcon());
        }

        public override string InternalName => "FOLLOWER_TALK_PROTOTYPE";

        public override string GetTitle(Follower follower)
        {
            return UiText.Get(Plugin.Instance.UiLanguage, "talk.title");
        }

        public override string GetDescription(Follower follower)
        {
            return UiText.Get(Plugin.Instance.UiLanguage, "talk.description");
        }

        public override void Execute(interaction_FollowerInteraction interaction,
            FollowerCommands finalCommand = FollowerCommands.None)
        {
            Follower follower = interaction.follower;
            // Taken before Close runs, so it records the follower's state from before the
            // interaction is closed.
            FollowerActivity activity = FollowerContext.Snapshot(follower, interaction);
            bool playerActionStarted = false;
            try
            {
                // Returns control to the player through the interaction's internal
                // Close(boolean, boolean, boolean).
                if (CloseForConversation != null)
                {
                    CloseForConversation.Invoke(interaction, new object[] { false, false, false });
                    playerActionStarted = true;
                }
            }
            catch (System.Exception)
            {
                // Keep the vanilla interaction if this internal method changes.
            }

            if (!playerActionStarted)
            {
                // Reached when Close was not found or threw, which keeps the stock command
                // behaviour.
                base.Execute(interaction, finalCommand);
            }

            // The interaction is passed on only when Close succeeded; otherwise null is passed.
            Plugin.Instance.OpenTalk(follower, playerActionStarted ? interaction : null, activity);
        }

        internal static void ReleaseFollower(interaction_FollowerInteraction interaction)
        {
            if (interaction != null)
            {
                // Does nothing when ResetFollower was not found by reflection.
                ResetFollower?.Invoke(interaction, null);
            }
        }

        // A pixel-art speech balloon with no text.
        private static Sprite CreateSpeechIcon()
        {
            // Point filtering keeps the 32 by 32 pixels sharp when scaled.
            Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point
            };
            Color clear = new Color(0, 0, 0, 0);
            Color outline = new Color(0.05f, 0.02f, 0.04f);
            Color fill = new Color(1f, 0.94f, 0.78f);
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    // Texture y grows upward, so low y is the bottom. The body spans x 3–28 and y
                    // 10–26, and the inner fill is inset by two on each side, leaving a two-pixel
                    // outline.
                    bool bubble = x >= 3 && x <= 28 && y >= 10 && y <= 26;
                    // Triangular tail at the lower left, like a real comic balloon.
                    bool tail = x >= 7 && x <= 13 && y >= 5 && y <= 10 && x - y <= 4;
                    bool inner = x >= 5 && x <= 26 && y >= 12 && y <= 24;
                    // The tail lies below y 12, so all of it is outline. The x - y <= 4 test
                    // slants it: row 5 covers x 7–9 and row 9 covers x 7–13.
                    texture.SetPixel(x, y, (bubble || tail) ? (inner ? fill : outline) : clear);
                }
            }

            texture.Apply();
            // The pivot is at the centre, with 100 pixels per unit.
            return Sprite.Create(texture, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
