// Stand-in for the game's skeletal animation runtime (Spine, Spine.Unity): skeleton data with bones,
// slots and animations, a skeleton posed from them, animation tracks, and the component that plays
// them every frame. Written from what src/ calls (FollowerEmotion) and what the follower faces need.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Spine
{
    /// <summary>A growable list whose backing array is open to callers (Items may be longer than Count).</summary>
    public class ExposedList<T> : IEnumerable<T>
    {
        public T[] Items;
        public int Count;

        public ExposedList() : this(4) { }
        public ExposedList(int capacity) { Items = new T[Math.Max(1, capacity)]; }

        public void Add(T item)
        {
            if (Count == Items.Length) Array.Resize(ref Items, Items.Length * 2);
            Items[Count++] = item;
        }

        public T this[int index] => Items[index];

        public IEnumerator<T> GetEnumerator() { for (int i = 0; i < Count; i++) yield return Items[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BoneData
    {
        public BoneData(int index, string name) { Index = index; Name = name; }
        public int Index { get; }
        public string Name { get; }
    }

    public class SlotData
    {
        public SlotData(int index, string name, BoneData boneData, string attachmentName)
        {
            Index = index; Name = name; BoneData = boneData; AttachmentName = attachmentName;
        }
        public int Index { get; }
        public string Name { get; }
        public BoneData BoneData { get; }
        /// <summary>The attachment the slot shows in the setup pose.</summary>
        public string AttachmentName { get; set; }
    }

    public class SkeletonData
    {
        public string Name { get; set; } = "";
        public ExposedList<BoneData> Bones { get; } = new ExposedList<BoneData>();
        public ExposedList<SlotData> Slots { get; } = new ExposedList<SlotData>();
        public ExposedList<Animation> Animations { get; } = new ExposedList<Animation>();

        public Animation FindAnimation(string animationName)
        {
            if (animationName == null) throw new ArgumentNullException(nameof(animationName));
            foreach (Animation animation in Animations) if (animation.Name == animationName) return animation;
            return null;
        }

        public SlotData FindSlot(string slotName)
        {
            foreach (SlotData slot in Slots) if (slot.Name == slotName) return slot;
            return null;
        }
    }

    public class Bone
    {
        public Bone(BoneData data) { Data = data; }
        public BoneData Data { get; }
        /// <summary>The stand-in keeps no bone pose, so there is nothing to reset.</summary>
        public void SetToSetupPose() { }
    }

    public class Slot
    {
        public Slot(SlotData data) { Data = data; AttachmentName = data.AttachmentName; }
        public SlotData Data { get; }
        /// <summary>The attachment the slot shows now.</summary>
        public string AttachmentName { get; set; }
        public void SetToSetupPose() { AttachmentName = Data.AttachmentName; }
    }

    public class Skeleton
    {
        public Skeleton(SkeletonData data)
        {
            Data = data ?? throw new ArgumentNullException(nameof(data));
            foreach (BoneData bone in data.Bones) Bones.Add(new Bone(bone));
            foreach (SlotData slot in data.Slots) Slots.Add(new Slot(slot));
        }

        public SkeletonData Data { get; }
        public ExposedList<Bone> Bones { get; } = new ExposedList<Bone>();
        public ExposedList<Slot> Slots { get; } = new ExposedList<Slot>();

        public void SetToSetupPose() { foreach (Slot slot in Slots) slot.SetToSetupPose(); }

        public Slot FindSlot(string slotName)
        {
            foreach (Slot slot in Slots) if (slot.Data.Name == slotName) return slot;
            return null;
        }
    }

    public abstract class Timeline
    {
        /// <summary>Poses the skeleton as this timeline has it at the given time.</summary>
        public abstract void Apply(Skeleton skeleton, float time);

        /// <summary>The last frame whose time is not after the given time, or -1 before the first.</summary>
        protected static int FrameAt(float[] frames, float time)
        {
            int found = -1;
            for (int i = 0; i < frames.Length; i++) if (frames[i] <= time) found = i;
            return found;
        }
    }

    public interface ISlotTimeline { int SlotIndex { get; set; } }

    public interface IBoneTimeline { int BoneIndex { get; set; } }

    /// <summary>Switches a slot's attachment at its keys.</summary>
    public class AttachmentTimeline : Timeline, ISlotTimeline
    {
        public AttachmentTimeline(int frameCount)
        {
            Frames = new float[frameCount];
            AttachmentNames = new string[frameCount];
        }

        public int SlotIndex { get; set; }
        public float[] Frames { get; }
        public string[] AttachmentNames { get; }

        public void SetFrame(int frame, float time, string attachmentName)
        {
            Frames[frame] = time;
            AttachmentNames[frame] = attachmentName;
        }

        public override void Apply(Skeleton skeleton, float time)
        {
            if (SlotIndex < 0 || SlotIndex >= skeleton.Slots.Count) return;
            int frame = FrameAt(Frames, time);
            if (frame >= 0) skeleton.Slots.Items[SlotIndex].AttachmentName = AttachmentNames[frame];
        }
    }

    /// <summary>Turns a bone. The stand-in shows no bone rotation, so it keeps no keys and poses nothing.</summary>
    public class RotateTimeline : Timeline, IBoneTimeline
    {
        public int BoneIndex { get; set; }
        public override void Apply(Skeleton skeleton, float time) { }
    }

    public class Animation
    {
        public Animation(string name, ExposedList<Timeline> timelines, float duration)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Timelines = timelines ?? throw new ArgumentNullException(nameof(timelines));
            Duration = duration;
        }

        public string Name { get; }
        public ExposedList<Timeline> Timelines { get; set; }
        public float Duration { get; set; }

        public void Apply(Skeleton skeleton, float time, bool loop)
        {
            if (loop && Duration > 0f) time %= Duration;
            else if (time > Duration) time = Duration;
            foreach (Timeline timeline in Timelines) timeline.Apply(skeleton, time);
        }

        public override string ToString() => Name;
    }

    public class AnimationStateData
    {
        public AnimationStateData(SkeletonData skeletonData) { SkeletonData = skeletonData; }
        public SkeletonData SkeletonData { get; }
    }

    /// <summary>An animation playing on one track.</summary>
    public class TrackEntry
    {
        public Animation Animation { get; internal set; }
        public bool Loop { get; set; }
        public float TrackTime { get; set; }
        public float TimeScale { get; set; } = 1f;
        public float MixDuration { get; set; }
        public float Alpha { get; set; } = 1f;

        public override string ToString() => Animation?.Name ?? "<none>";
    }

    /// <summary>Tracks of animations applied in ascending order, so a higher track's keys win.</summary>
    public class AnimationState
    {
        private readonly List<TrackEntry> tracks = new List<TrackEntry>();

        public AnimationState(AnimationStateData data) { Data = data ?? throw new ArgumentNullException(nameof(data)); }

        public AnimationStateData Data { get; }
        public float TimeScale { get; set; } = 1f;

        public TrackEntry GetCurrent(int trackIndex) => trackIndex >= 0 && trackIndex < tracks.Count ? tracks[trackIndex] : null;

        public TrackEntry SetAnimation(int trackIndex, string animationName, bool loop)
        {
            Animation animation = Data.SkeletonData.FindAnimation(animationName);
            if (animation == null) throw new ArgumentException("Animation not found: " + animationName, nameof(animationName));
            return SetAnimation(trackIndex, animation, loop);
        }

        public TrackEntry SetAnimation(int trackIndex, Animation animation, bool loop)
        {
            if (animation == null) throw new ArgumentNullException(nameof(animation));
            var entry = new TrackEntry { Animation = animation, Loop = loop };
            while (tracks.Count <= trackIndex) tracks.Add(null);
            tracks[trackIndex] = entry;
            return entry;
        }

        public void ClearTrack(int trackIndex)
        {
            if (trackIndex >= 0 && trackIndex < tracks.Count) tracks[trackIndex] = null;
        }

        /// <summary>Advances every track by delta seconds (times each entry's time scale).</summary>
        public void Update(float delta)
        {
            delta *= TimeScale;
            foreach (TrackEntry entry in tracks)
                if (entry != null) entry.TrackTime += delta * entry.TimeScale;
        }

        /// <summary>Poses the skeleton: the setup pose first, then each track in order.</summary>
        public bool Apply(Skeleton skeleton)
        {
            skeleton.SetToSetupPose();
            bool applied = false;
            foreach (TrackEntry entry in tracks)
            {
                if (entry == null || entry.Alpha <= 0f) continue;
                entry.Animation.Apply(skeleton, entry.TrackTime, entry.Loop);
                applied = true;
            }
            return applied;
        }
    }
}

namespace Spine.Unity
{
    /// <summary>Plays a skeleton's animation tracks each frame (game time) and poses the skeleton.</summary>
    public class SkeletonAnimation : UnityEngine.MonoBehaviour
    {
        public AnimationState AnimationState { get; private set; }
        public Skeleton Skeleton { get; private set; }
        public SkeletonData SkeletonData => Skeleton?.Data;
        public float timeScale = 1f;

        internal void Initialize(SkeletonData data)
        {
            Skeleton = new Skeleton(data);
            AnimationState = new AnimationState(new AnimationStateData(data));
        }

        private void Update()
        {
            AnimationState?.Update(UnityEngine.Time.deltaTime * timeScale);
        }

        /// <summary>Poses the skeleton after every Update of the frame, so changes made this frame show.</summary>
        private void LateUpdate()
        {
            AnimationState?.Apply(Skeleton);
        }
    }
}
