// Stand-in for the game's sound: the audio library's event instances (FMOD, FMOD.Studio) and the
// game's AudioManager that starts and stops looping sounds. No sound is played; each instance keeps
// its state (playing, volume, released) so the talk voice can be followed. Written from what src/
// calls (NativeDialogue) and what the conversation box needs.
using System.Collections.Generic;

namespace FMOD
{
    public enum RESULT
    {
        OK = 0,
        ERR_INVALID_HANDLE = 30,
    }
}

namespace FMOD.Studio
{
    public enum STOP_MODE
    {
        ALLOWFADEOUT,
        IMMEDIATE,
    }

    /// <summary>The state behind an event instance handle.</summary>
    internal sealed class SoundState
    {
        internal string Path;
        internal float Volume = 1f;
        internal bool Playing;
        internal bool Released;
    }

    /// <summary>A handle to a playing sound event. The default handle is not valid.</summary>
    public struct EventInstance
    {
        internal SoundState state;

        internal EventInstance(SoundState state) { this.state = state; }

        public bool isValid() => state != null && !state.Released;

        public RESULT start()
        {
            if (!isValid()) return RESULT.ERR_INVALID_HANDLE;
            state.Playing = true;
            return RESULT.OK;
        }

        public RESULT stop(STOP_MODE mode)
        {
            if (!isValid()) return RESULT.ERR_INVALID_HANDLE;
            state.Playing = false;
            return RESULT.OK;
        }

        public RESULT release()
        {
            if (!isValid()) return RESULT.ERR_INVALID_HANDLE;
            state.Released = true;
            return RESULT.OK;
        }

        public RESULT setVolume(float volume)
        {
            if (!isValid()) return RESULT.ERR_INVALID_HANDLE;
            state.Volume = volume;
            return RESULT.OK;
        }

        public RESULT getVolume(out float volume)
        {
            volume = 0f;
            if (!isValid()) return RESULT.ERR_INVALID_HANDLE;
            volume = state.Volume;
            return RESULT.OK;
        }
    }
}

/// <summary>Starts and stops the game's looping sounds.</summary>
public class AudioManager
{
    private static AudioManager instance;
    public static AudioManager Instance => instance ??= new AudioManager();

    /// <summary>Instances started and not yet released, oldest first.</summary>
    internal readonly List<FMOD.Studio.EventInstance> Loops = new List<FMOD.Studio.EventInstance>();

    /// <summary>Creates the sound event and, when playLoop is set, starts it.</summary>
    public FMOD.Studio.EventInstance CreateLoop(string soundPath, UnityEngine.GameObject dialogue, bool playLoop = false)
    {
        var loop = new FMOD.Studio.EventInstance(new FMOD.Studio.SoundState { Path = soundPath });
        if (playLoop) loop.start();
        Loops.Add(loop);
        return loop;
    }

    /// <summary>Stops the loop and releases it, so its handle is no longer valid.</summary>
    public void StopLoop(FMOD.Studio.EventInstance loop, FMOD.Studio.STOP_MODE stopMode = FMOD.Studio.STOP_MODE.ALLOWFADEOUT)
    {
        if (!loop.isValid()) return;
        loop.stop(stopMode);
        loop.release();
        Loops.Remove(loop);
    }

    internal static void Reset() { instance = null; }
}
