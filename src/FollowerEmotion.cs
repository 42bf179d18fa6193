/*
 * Controls follower faces and a mouth animation around conversations, plus a small faith
 * adjustment. Day moods work in two steps: RememberDayMood stores one of four emotions in
 * FollowerMemory and in a local cache. UpdateDayMoods is polled; it rescans followers every 10
 * seconds and refreshes faces every half second, hiding the mood while the follower talks or has a
 * protected task. Apply and Restore work as a pair: Apply takes over the face and remembers the
 * earlier override flag and face for each follower ID, and Restore puts them back. The mouth
 * methods run in order: Start, Advance, Stop, then Release, all on their own Spine track.
 * FollowerFaith raises faith at most once a day from a conversation.
 */
using System;
using System.Collections.Generic;
using Spine;
using Spine.Unity;
using UnityEngine;

namespace FollowerTalk
{
    internal static class FollowerEmotion
    {
        /// <summary>
        /// The track where the game's face animation runs; CurrentFace reads it.
        /// </summary>
        private const int NativeFaceTrack = 0;
        /// <summary>
        /// A separate track, so the mouth layers over the face track instead of replacing it.
        /// </summary>
        private const int DialogueMouthTrack = 3;
        private const string SpeakingMouthAnimation = "FollowerTalk/mouth";
        private const string ClosedMouthAnimation = "FollowerTalk/mouth-closed";
        /// <summary>
        /// Keyed by brain info ID. The follower reference lets UpdateDayMoods drop entries for
        /// followers that are gone.
        /// </summary>
        private static readonly Dictionary<int, (Follower follower, string emotion)> DayMoods = new Dictionary<int, (Follower follower, string emotion)>();
        /// <summary>
        /// Per ID, holds the face applied now, plus the OverridingEmotions flag and the face that
        /// were showing before the first Apply.
        /// </summary>
        private static readonly Dictionary<int, (Follower follower, string face, bool overriding, string previousFace)> DialogueEmotions = new Dictionary<int, (Follower follower, string face, bool overriding, string previousFace)>();
        /// <summary>
        /// The save whose moods are cached. When the save ID changes, the cache is cleared.
        /// </summary>
        private static string currentSave = "";
        /// <summary>
        /// Timers run on unscaled time, so they keep advancing while Time.timeScale is zero.
        /// </summary>
        private static float nextScan, nextRefresh;
        private static bool mouthTimelinesLogged;
        private static bool closedMouthLogged;

        public static void RememberDayMood(Follower follower, string emotion, FollowerMemory memory)
        {
            // Only these four emotions are accepted. Any other value changes neither memory nor
            // the cache.
            if (follower == null || follower.Brain == null || (emotion != "angry" && emotion != "sad" && emotion != "worried" && emotion != "amused")) return;
            memory.SetDayMood(follower, emotion);
            DayMoods[follower.Brain.Info.ID] = (follower, emotion);
        }

        public static void UpdateDayMoods(FollowerMemory memory)
        {
            if (DataManager.Instance == null) return;
            string save = DataManager.Instance.SaveUniqueID ?? "";
            // Switching to another save drops the cached moods and forces an immediate rescan.
            if (save != currentSave)
            {
                DayMoods.Clear();
                currentSave = save;
                nextScan = 0f;
            }
            float now = Time.unscaledTime;
            if (now >= nextScan)
            {
                nextScan = now + 10f;
                // The rescan picks up moods held in memory for followers that are not cached yet.
                // An empty string from memory means there is no mood.
                foreach (Follower follower in UnityEngine.Object.FindObjectsOfType<Follower>())
                {
                    if (follower == null || follower.Brain == null) continue;
                    string remembered = memory.DayMood(follower);
                    if (remembered.Length > 0) DayMoods[follower.Brain.Info.ID] = (follower, remembered);
                }
            }
            if (now < nextRefresh) return;
            nextRefresh = now + 0.5f;
            // Loops over a copy of the keys because the loop removes entries.
            foreach (int id in new List<int>(DayMoods.Keys))
            {
                (Follower follower, string emotion) = DayMoods[id];
                if (follower == null || follower.Brain == null) { DayMoods.Remove(id); continue; }
                // If the stored mood has changed or been cleared, the old face is removed when
                // still shown and the entry is dropped. A new mood is picked up at the next scan.
                if (memory.DayMood(follower) != emotion) { ClearDayMood(follower, emotion); DayMoods.Remove(id); continue; }
                // While the follower talks or has a protected task, the face is cleared but the
                // entry is kept, so the mood returns afterwards.
                if (NativeDialogue.IsTalkingTo(follower) || HasProtectedTask(follower)) ClearDayMood(follower, emotion);
                else ShowDayMood(follower, emotion);
            }
        }

        /// <summary>
        /// Tasks during which the day-mood face is cleared instead of shown.
        /// </summary>
        private static bool HasProtectedTask(Follower follower)
        {
            FollowerTaskType task = follower.Brain.CurrentTaskType;
            return task == FollowerTaskType.Sleep
                || task == FollowerTaskType.SleepBedRest
                || task == FollowerTaskType.Sit
                || task == FollowerTaskType.AI_Preach
                || task == FollowerTaskType.Dissenter
                || task == FollowerTaskType.FALL
                || task == FollowerTaskType.Ship_Captain
                || task == FollowerTaskType.HermitAsleep;
        }

        private static void ShowDayMood(Follower follower, string emotion)
        {
            try
            {
                // Skipped while emotions are overridden (for example by Apply), while the follower
                // is cursed, or when it has the BadBacker trait.
                if (follower.OverridingEmotions || follower.Brain.Info.CursedState != Thought.None || follower.Brain.Info.HasTrait(FollowerTrait.TraitType.BadBacker)) return;
                // Only ordinary faces are replaced. All faces FaceFor returns are in that set, so
                // one mood face can replace another.
                if (!IsOrdinaryFace(CurrentFace(follower))) return;
                follower.SetFaceAnimation(FaceFor(emotion), true);
            }
            catch (Exception ex) { Plugin.Instance.LogActionError("day mood", ex); }
        }

        private static void ClearDayMood(Follower follower, string emotion)
        {
            try
            {
                // Resets only if the face shown is still this mood's face, so a face set by
                // something else in the meantime is left alone.
                if (!follower.OverridingEmotions && CurrentFace(follower) == FaceFor(emotion)) follower.SetEmotionAnimation();
            }
            catch (Exception ex) { Plugin.Instance.LogActionError("clear day mood", ex); }
        }

        private static bool IsOrdinaryFace(string name) => name == "Emotions/emotion-normal" || name == "Emotions/emotion-happy" ||
            name == "Emotions/emotion-unhappy" || name == "Emotions/emotion-angry" || name == "Emotions/emotion-scared";
        /// <summary>
        /// Returns an empty string if any link in the chain is missing.
        /// </summary>
        private static string CurrentFace(Follower follower) => follower.Spine?.AnimationState?.GetCurrent(NativeFaceTrack)?.Animation?.Name ?? "";

        /// <summary>
        /// Returns true only when the mouth track was started.
        /// </summary>
        public static bool StartSpeakingMouth(Follower follower)
        {
            if (follower == null || follower.Brain == null || follower.Spine == null) return false;
            try
            {
                AnimationState state = follower.Spine.AnimationState;
                if (state == null) return false;
                SkeletonData data = state.Data.SkeletonData;
                global::Spine.Animation speech = data.FindAnimation("Conversations/talk-nice1");
                if (speech == null) return false;
                // Keeps only timelines whose slot or bone name FollowerAnimationParts.IsMouth
                // accepts, so the talking animation drives only the mouth.
                ExposedList<Timeline> mouthTimelines = new ExposedList<Timeline>();
                foreach (Timeline timeline in speech.Timelines)
                    if (FollowerAnimationParts.IsMouth(TimelineTarget(timeline, data))) mouthTimelines.Add(timeline);
                if (!mouthTimelinesLogged) { Plugin.Instance.LogMouthSetup(speech.Timelines.Count, mouthTimelines.Count); mouthTimelinesLogged = true; }
                if (mouthTimelines.Count == 0) return false;

                // A mix duration of 0 snaps the mouth into place, and a time scale of 0 freezes it
                // so AdvanceSpeakingMouth sets time by hand. The start time is a quarter of the
                // duration, capped at 0.08: duration 0.2 gives 0.05 and duration 1 gives 0.08.
                TrackEntry entry = state.SetAnimation(DialogueMouthTrack, new global::Spine.Animation(SpeakingMouthAnimation, mouthTimelines, speech.Duration), false);
                entry.MixDuration = 0f;
                entry.Alpha = 1f;
                entry.TimeScale = 0f;
                if (speech.Duration > 0f) entry.TrackTime = Mathf.Min(speech.Duration / 4f, 0.08f);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Instance.LogActionError("mouth animation", ex);
                return false;
            }
        }

        /// <summary>
        /// Steps the frozen mouth by a fixed interval and wraps around. With duration 1, the
        /// interval is clamp(0.25, 0.02, 0.08) = 0.08, so time 0.96 becomes 1.04 % 1 = 0.04. With
        /// duration 0.05, the quarter (0.0125) is raised to 0.02.
        /// </summary>
        public static void AdvanceSpeakingMouth(Follower follower)
        {
            try
            {
                TrackEntry entry = follower?.Spine?.AnimationState?.GetCurrent(DialogueMouthTrack);
                if (entry?.Animation?.Name != SpeakingMouthAnimation) return;
                float duration = entry.Animation.Duration;
                if (duration <= 0f) return;
                float interval = Mathf.Clamp(duration / 4f, 0.02f, 0.08f);
                entry.TrackTime = (entry.TrackTime + interval) % duration;
            }
            catch (Exception ex) { Plugin.Instance.LogActionError("mouth animation", ex); }
        }

        /// <summary>
        /// Resets bones touched by the speech animation to their setup pose. It then holds each
        /// affected slot on its setup attachment with a frozen looping animation until
        /// ReleaseSpeakingMouth is called.
        /// </summary>
        public static void StopSpeakingMouth(Follower follower)
        {
            try
            {
                AnimationState state = follower?.Spine?.AnimationState;
                TrackEntry current = state?.GetCurrent(DialogueMouthTrack);
                if (current?.Animation?.Name != SpeakingMouthAnimation) return;
                ExposedList<Timeline> speechTimelines = current.Animation.Timelines;
                Skeleton skeleton = follower.Spine.Skeleton;
                ExposedList<Timeline> timelines = new ExposedList<Timeline>();
                HashSet<int> slots = new HashSet<int>();
                foreach (Timeline timeline in speechTimelines)
                {
                    if (timeline is ISlotTimeline slotTimeline && slotTimeline.SlotIndex >= 0 && slotTimeline.SlotIndex < skeleton.Slots.Count)
                        slots.Add(slotTimeline.SlotIndex);
                    if (timeline is IBoneTimeline boneTimeline && boneTimeline.BoneIndex >= 0 && boneTimeline.BoneIndex < skeleton.Bones.Count)
                        skeleton.Bones.Items[boneTimeline.BoneIndex].SetToSetupPose();
                }
                // If the speech animation had no slot timelines, this falls back to every slot
                // whose name IsMouth accepts.
                if (slots.Count == 0)
                {
                    for (int i = 0; i < skeleton.Data.Slots.Count; i++)
                        if (FollowerAnimationParts.IsMouth(skeleton.Data.Slots.Items[i].Name)) slots.Add(i);
                }
                foreach (int slot in slots)
                {
                    // A one-frame timeline at time 0 that shows the slot's setup attachment.
                    AttachmentTimeline pose = new AttachmentTimeline(1) { SlotIndex = slot };
                    pose.SetFrame(0, 0f, skeleton.Data.Slots.Items[slot].AttachmentName);
                    timelines.Add(pose);
                }
                if (!closedMouthLogged) { Plugin.Instance.LogMouthClosed(slots.Count); closedMouthLogged = true; }
                // With no slots to pose, the mouth track is simply cleared.
                if (timelines.Count == 0) { state.ClearTrack(DialogueMouthTrack); return; }

                TrackEntry entry = state.SetAnimation(DialogueMouthTrack, new global::Spine.Animation(ClosedMouthAnimation, timelines, 1f), true);
                entry.MixDuration = 0f;
                entry.TimeScale = 0f;
            }
            catch (Exception ex) { Plugin.Instance.LogActionError("reset mouth pose", ex); }
        }

        /// <summary>
        /// Clears the track only when it holds one of this class's two animations, leaving any
        /// other animation there untouched.
        /// </summary>
        public static void ReleaseSpeakingMouth(Follower follower)
        {
            try
            {
                AnimationState state = follower?.Spine?.AnimationState;
                string name = state?.GetCurrent(DialogueMouthTrack)?.Animation?.Name;
                if (name == SpeakingMouthAnimation || name == ClosedMouthAnimation)
                    state.ClearTrack(DialogueMouthTrack);
            }
            catch (Exception ex) { Plugin.Instance.LogActionError("release mouth pose", ex); }
        }

        /// <summary>
        /// The value "neutral" goes straight to Restore. If the face animation is missing, the
        /// error is logged and nothing changes.
        /// </summary>
        public static void Apply(Follower follower, string emotion)
        {
            if (follower == null || follower.Brain == null) return;
            if (emotion == "neutral") { Plugin.Instance.LogEmotion(emotion, "game default"); Restore(follower); return; }
            string face = FaceFor(emotion);
            try
            {
                Spine.Unity.SkeletonAnimation spine = follower.Spine;
                if (spine == null || spine.AnimationState == null || spine.AnimationState.Data.SkeletonData.FindAnimation(face) == null)
                {
                    Plugin.Instance.LogActionError("emotion", new InvalidOperationException("Follower animation unavailable: " + face));
                    return;
                }
                int id = follower.Brain.Info.ID;
                // A new record is made only on the first Apply for this follower object, or when a
                // different object holds the ID. Later calls update just the face, so Restore
                // still returns to the state from before the dialogue.
                if (!DialogueEmotions.TryGetValue(id, out (Follower follower, string face, bool overriding, string previousFace) record) || record.follower != follower)
                    DialogueEmotions[id] = (follower, face, follower.OverridingEmotions, CurrentFace(follower));
                else
                    DialogueEmotions[id] = (follower, face, record.overriding, record.previousFace);
                // Setting this also makes ShowDayMood skip the follower while the dialogue face is
                // shown.
                follower.OverridingEmotions = true;
                follower.SetFaceAnimation(face, true);
                Plugin.Instance.LogEmotion(emotion, face);
            }
            catch (Exception ex)
            {
                // On failure, the record is dropped and the earlier override flag is put back.
                if (follower.Brain != null && DialogueEmotions.TryGetValue(follower.Brain.Info.ID, out (Follower follower, string face, bool overriding, string previousFace) record))
                {
                    DialogueEmotions.Remove(follower.Brain.Info.ID);
                    follower.OverridingEmotions = record.overriding;
                }
                Plugin.Instance.LogActionError("emotion", ex);
            }
        }

        /// <summary>
        /// Unknown values, including "neutral", map to the normal face. "agree" and "amused" share
        /// happy, and "sad" and "uncertain" share unhappy.
        /// </summary>
        private static string FaceFor(string emotion)
        {
            switch (emotion)
            {
                case "agree":
                case "amused": return "Emotions/emotion-happy";
                case "angry": return "Emotions/emotion-angry";
                case "sad":
                case "uncertain": return "Emotions/emotion-unhappy";
                case "worried": return "Emotions/emotion-scared";
                default: return "Emotions/emotion-normal";
            }
        }

        /// <summary>
        /// Returns the slot or bone name a timeline animates, or an empty string if it has neither
        /// or the index is out of range.
        /// </summary>
        private static string TimelineTarget(Timeline timeline, SkeletonData data)
        {
            if (timeline is ISlotTimeline slotTimeline && slotTimeline.SlotIndex >= 0 && slotTimeline.SlotIndex < data.Slots.Count)
                return data.Slots.Items[slotTimeline.SlotIndex].Name;
            if (timeline is IBoneTimeline boneTimeline && boneTimeline.BoneIndex >= 0 && boneTimeline.BoneIndex < data.Bones.Count)
                return data.Bones.Items[boneTimeline.BoneIndex].Name;
            return "";
        }

        /// <summary>
        /// Does nothing unless a record exists for this same follower object. If the follower was
        /// overriding before, its saved face is shown again when one was recorded; otherwise
        /// SetEmotionAnimation is called.
        /// </summary>
        public static void Restore(Follower follower)
        {
            if (follower == null || follower.Brain == null) return;
            try
            {
                int id = follower.Brain.Info.ID;
                if (!DialogueEmotions.TryGetValue(id, out (Follower follower, string face, bool overriding, string previousFace) record) || record.follower != follower) return;
                DialogueEmotions.Remove(id);
                follower.OverridingEmotions = record.overriding;
                if (record.overriding)
                {
                    if (record.previousFace.Length > 0) follower.SetFaceAnimation(record.previousFace, true);
                }
                else follower.SetEmotionAnimation();
            }
            catch (Exception ex) { Plugin.Instance.LogActionError("restore emotion", ex); }
        }
    }

    internal sealed class FollowerFaith
    {
        /// <summary>
        /// Maps a follower ID to the day index of its last faith increase from a conversation.
        /// </summary>
        private readonly Dictionary<int, int> conversationDay = new Dictionary<int, int>();

        /// <summary>
        /// Only the "up" effect counts, giving at most one point per follower per day. The day is
        /// recorded only when Change actually moved faith, so a follower already at 100 does not
        /// use up that day.
        /// </summary>
        public void FromConversation(Follower follower, string effect)
        {
            if (effect != "up") return;

            int id = follower.Brain.Info.ID;
            int day = DataManager.Instance.CurrentDayIndex;
            if (conversationDay.TryGetValue(id, out int lastDay) && lastDay == day) return;
            if (Change(follower, 1)) conversationDay[id] = day;
        }

        public bool Change(Follower follower, int amount)
        {
            if (follower == null || follower.Brain == null) return false;

            FollowerInfo info = FollowerInfo.GetInfoByID(follower.Brain.Info.ID, false);
            if (info == null) return false;

            float old = info.Faith;
            // Faith is clamped to 0 to 100. For example, 99.5 + 1 gives 100 and returns true,
            // while 100 + 1 stays 100 and returns false.
            info.Faith = Math.Max(0f, Math.Min(100f, old + amount));
            Plugin.Instance.LogFaith(follower.Brain.Info.Name, old, info.Faith);
            return info.Faith != old;
        }
    }
}
