// Stand-in harness for the game's conversation box and follower skeletons: what the host example and
// tests use to see the box and to give followers their small skeleton. Written for driving what src/ calls.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MMTools;
using Spine;
using Spine.Unity;
using UnityEngine;

namespace StubHost
{
    public static class Convo
    {
        /// <summary>True while a conversation is current and its box is shown.</summary>
        public static bool IsOpen => MMConversation.CURRENT_CONVERSATION != null && MMConversation.mmConversation != null
            && MMConversation.mmConversation.gameObject.activeInHierarchy;

        /// <summary>The box's title (the speaker's name), or "" when closed.</summary>
        public static string Title => IsOpen ? MMConversation.mmConversation.TitleText.text : "";

        /// <summary>The text shown so far, without rich-text tags, or "" when closed.</summary>
        public static string ShownText => IsOpen ? MMConversation.mmConversation.TextPlayer.GetComponent<TMPro.TextMeshProUGUI>().VisibleText : "";

        /// <summary>True while the typewriter is still revealing the line.</summary>
        public static bool Typing => IsOpen && !MMConversation.mmConversation.TextPlayer.textAnimator.allLettersShown;

        /// <summary>The conversation box as lines: title, speaker, text shown so far, next arrow, and each
        /// talk sound still playing with its volume.</summary>
        public static string[] Describe()
        {
            var lines = new List<string>();
            if (!IsOpen)
            {
                lines.Add("Conversation box: closed");
                return lines.ToArray();
            }
            MMConversation box = MMConversation.mmConversation;
            ConversationObject conversation = MMConversation.CURRENT_CONVERSATION;
            int position = MMConversation.Position;
            ConversationEntry entry = position >= 0 && position < conversation.Entries.Count ? conversation.Entries[position] : null;
            lines.Add("Conversation box: " + Title);
            if (entry != null)
                lines.Add("  speaker: " + (entry.Speaker != null ? entry.Speaker.name : "none") + (entry.SpeakerIsPlayer ? " (player)" : "")
                    + ", line " + (position + 1) + " of " + conversation.Entries.Count);
            lines.Add("  text: " + ShownText + (Typing ? " …" : ""));
            lines.Add("  next arrow: " + (box.NextArrowContainer != null && box.NextArrowContainer.activeSelf ? "shown" : "hidden"));
            foreach (FMOD.Studio.EventInstance sound in AudioManager.Instance.Loops.Where(s => s.isValid()))
            {
                sound.getVolume(out float volume);
                lines.Add("  sound: " + sound.state.Path + (sound.state.Playing ? " playing" : " stopped")
                    + ", volume " + volume.ToString("0.00", CultureInfo.InvariantCulture)
                    + (sound.Equals(box.TalkSound) ? " (talk)" : ""));
            }
            return lines.ToArray();
        }

        /// <summary>Forgets the box, the current conversation and every sound.</summary>
        public static void Reset()
        {
            if (MMConversation.mmConversation != null) Object.Destroy(MMConversation.mmConversation.gameObject);
            MMConversation.mmConversation = null;
            MMConversation.CURRENT_CONVERSATION = null;
            MMConversation.Position = 0;
            AudioManager.Reset();
        }
    }

    /// <summary>The small skeleton every follower has: a body, eyes and a mouth slot, the
    /// "Conversations/talk-nice1" clip (mouth and eyes keys, jaw and head timelines) and the "Emotions/emotion-*" faces.</summary>
    public static class FollowerSkeleton
    {
        public static readonly string[] Faces = { "normal", "happy", "unhappy", "angry", "scared", "dissenter" };
        private static SkeletonData data;

        /// <summary>Adds a SkeletonAnimation with the follower skeleton to the object and poses it.</summary>
        public static SkeletonAnimation Create(GameObject owner)
        {
            SkeletonAnimation spine = owner.AddComponent<SkeletonAnimation>();
            spine.Initialize(data ??= Build());
            spine.AnimationState.Apply(spine.Skeleton);
            return spine;
        }

        /// <summary>e.g. "face Emotions/emotion-angry, mouth track FollowerTalk/mouth at 0.13, mouth slot Mouth/talk-open".</summary>
        public static string Describe(SkeletonAnimation spine)
        {
            if (spine == null || spine.AnimationState == null) return "no skeleton";
            string Track(int index)
            {
                TrackEntry entry = spine.AnimationState.GetCurrent(index);
                return entry == null ? "none" : entry.Animation.Name + " at " + entry.TrackTime.ToString("0.00", CultureInfo.InvariantCulture);
            }
            return "face " + (spine.AnimationState.GetCurrent(0)?.Animation.Name ?? "none") + ", mouth track " + Track(3)
                + ", mouth slot " + (spine.Skeleton.FindSlot("Mouth")?.AttachmentName ?? "none");
        }

        private static SkeletonData Build()
        {
            var skeleton = new SkeletonData { Name = "Follower" };
            Bone(skeleton, "root");
            BoneData body = Bone(skeleton, "Body"), head = Bone(skeleton, "Head"), jaw = Bone(skeleton, "Jaw");
            Slot(skeleton, "Body", body, "Body/robe");
            Slot(skeleton, "Eyes", head, "Eyes/normal");
            Slot(skeleton, "Mouth", jaw, "Mouth/closed");
            int eyes = skeleton.FindSlot("Eyes").Index, mouth = skeleton.FindSlot("Mouth").Index;

            var talk = new ExposedList<Timeline>();
            var mouthKeys = new AttachmentTimeline(4) { SlotIndex = mouth };
            mouthKeys.SetFrame(0, 0f, "Mouth/talk-open");
            mouthKeys.SetFrame(1, 0.15f, "Mouth/talk-half");
            mouthKeys.SetFrame(2, 0.3f, "Mouth/talk-open");
            mouthKeys.SetFrame(3, 0.45f, "Mouth/talk-half");
            talk.Add(mouthKeys);
            talk.Add(new RotateTimeline { BoneIndex = jaw.Index });
            talk.Add(new RotateTimeline { BoneIndex = head.Index });
            var eyeKeys = new AttachmentTimeline(1) { SlotIndex = eyes };
            eyeKeys.SetFrame(0, 0f, "Eyes/happy");
            talk.Add(eyeKeys);
            skeleton.Animations.Add(new Spine.Animation("Conversations/talk-nice1", talk, 0.6f));

            foreach (string face in Faces)
            {
                var keys = new ExposedList<Timeline>();
                var eyeFace = new AttachmentTimeline(1) { SlotIndex = eyes };
                eyeFace.SetFrame(0, 0f, "Eyes/" + face);
                keys.Add(eyeFace);
                var mouthFace = new AttachmentTimeline(1) { SlotIndex = mouth };
                mouthFace.SetFrame(0, 0f, "Mouth/" + face);
                keys.Add(mouthFace);
                skeleton.Animations.Add(new Spine.Animation("Emotions/emotion-" + face, keys, 1f));
            }
            return skeleton;
        }

        private static BoneData Bone(SkeletonData skeleton, string name)
        {
            var bone = new BoneData(skeleton.Bones.Count, name);
            skeleton.Bones.Add(bone);
            return bone;
        }

        private static void Slot(SkeletonData skeleton, string name, BoneData bone, string attachment) =>
            skeleton.Slots.Add(new SlotData(skeleton.Slots.Count, name, bone, attachment));
    }
}
